/*
 * Tests Utilities with xUnit: pad buttons and directions polled from a simulated Keyboard, a PNG
 * loaded into a texture, a texture palettized into an index grid, and conversions between colours
 * and vectors. Each input test keeps one Utilities.PadState across frames. Each helper call reads
 * the pad and then calls Keyboard.EndFrame, so back-to-back helper calls are back-to-back frames.
 * Texture tests create and read textures on the device made for the test instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TalmeLix;
using Xunit;
using Color = Microsoft.Xna.Framework.Graphics.Color;

namespace Tests
{
    public class UtilitiesTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own Game and device for
        /// creating and reading textures.
        /// </summary>
        private readonly GraphicsDevice device = new GraphicsDeviceManager(new Game()).GraphicsDevice;

        public UtilitiesTests()
        {
            // Runs before every test and releases all keys, so no key left down by an earlier test
            // counts as held or just pressed.
            Keyboard.ReleaseAll();
            Keyboard.EndFrame();
        }

        /// <summary>
        /// One frame of both button checks: A, B, X, Y, Start, Back, LB, RB.
        /// </summary>
        private static bool[] Buttons(ref Utilities.PadState state)
        {
            bool[] pressed = new bool[8];
            // Array elements can be passed as out arguments: slots 0 to 3 take A, B, X and Y, and
            // slots 4 to 7 take Start, Back, LB and RB.
            Utilities.CheckButtons(0, out pressed[0], out pressed[1], out pressed[2], out pressed[3], ref state);
            Utilities.CheckExtraButtons(0, out pressed[4], out pressed[5], out pressed[6], out pressed[7], ref state);
            // Ends the frame, so the next call counts as the following frame.
            Keyboard.EndFrame();
            return pressed;
        }

        /// <summary>
        /// One frame of CheckDirections: Left, Right, Up, Down.
        /// </summary>
        private static bool[] Directions(ref Utilities.PadState state)
        {
            bool[] step = new bool[4];
            Utilities.CheckDirections(0, out step[0], out step[1], out step[2], out step[3], ref state);
            Keyboard.EndFrame();
            return step;
        }

        [Fact]
        public void ButtonsReportPressOnlyOnFrameKeyGoesDown()
        {
            // Enter, Escape and the two Control keys drive Start, Back, LB and RB, and index i of
            // keys matches slot i of the result.
            Keys[] keys = { Keys.A, Keys.B, Keys.X, Keys.Y, Keys.Enter, Keys.Escape, Keys.LeftControl, Keys.RightControl };
            Utilities.PadState state = new Utilities.PadState();
            bool[] none = new bool[8];
            for (int i = 0; i < keys.Length; i++)
            {
                bool[] only = new bool[8];
                only[i] = true;
                Keyboard.SetKey((int)keys[i], true);
                // A press is reported only on the first frame the key is down, and both the second
                // held frame and the release frame report nothing.
                Assert.Equal(only, Buttons(ref state));
                Assert.Equal(none, Buttons(ref state));
                Keyboard.SetKey((int)keys[i], false);
                Assert.Equal(none, Buttons(ref state));
            }
        }

        [Fact]
        public void DirectionsStepOnFirstFrameRepeatWhileHeldAndClearOnRelease()
        {
            Keys[] keys = { Keys.Left, Keys.Right, Keys.Up, Keys.Down };
            Utilities.PadState state = new Utilities.PadState();
            state.Reset();
            for (int i = 0; i < keys.Length; i++)
            {
                bool[] only = new bool[4];
                only[i] = true;
                Keyboard.SetKey((int)keys[i], true);
                // A held direction steps on its first frame only, and the second frame does not
                // repeat yet.
                Assert.Equal(only, Directions(ref state));
                Assert.Equal(new bool[4], Directions(ref state));
                Keyboard.SetKey((int)keys[i], false);
                Assert.Equal(new bool[4], Directions(ref state));
            }

            // Holding Down for 25 frames steps at frames 0, 10 and 20, so after the first step it
            // repeats every 10 frames. The next 15-frame hold starts again at 0, which shows that
            // releasing the key resets the repeat count.
            Assert.Equal(new[] { 0, 10, 20 }, HeldSteps(Keys.Down, 25, ref state));
            Assert.Equal(new[] { 0, 10 }, HeldSteps(Keys.Down, 15, ref state));
        }

        /// <summary>
        /// Holds the key for the frames given, then releases it for one frame that must not step;
        /// gives the frames that stepped.
        /// </summary>
        private static List<int> HeldSteps(Keys key, int frames, ref Utilities.PadState state)
        {
            List<int> steps = new List<int>();
            Keyboard.SetKey((int)key, true);
            for (int frame = 0; frame < frames; frame++)
            {
                // Index 3 is Down, the only slot this helper watches.
                if (Directions(ref state)[3])
                {
                    steps.Add(frame);
                }
            }
            Keyboard.SetKey((int)key, false);
            // The release frame must report no direction at all.
            Assert.Equal(new bool[4], Directions(ref state));
            return steps;
        }

        [Fact]
        public void BitmapToTex2DKeepsEachPixelsColour()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "image.png");
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(2, 2))
            {
                bitmap.SetPixel(0, 0, System.Drawing.Color.FromArgb(255, 255, 0, 0));
                bitmap.SetPixel(1, 0, System.Drawing.Color.FromArgb(255, 0, 255, 0));
                bitmap.SetPixel(0, 1, System.Drawing.Color.FromArgb(255, 0, 0, 255));
                bitmap.SetPixel(1, 1, System.Drawing.Color.FromArgb(128, 10, 20, 30));
                bitmap.Save(file, System.Drawing.Imaging.ImageFormat.Png);
            }

            // Slashes become backslashes before the call. The folder is deleted before the pixels
            // are read, so the texture must already hold its data.
            Texture2D texture = Utilities.BitmapToTex2D(file.Replace('/', '\\'), device);
            Directory.Delete(folder, true);

            Color[] pixels = new Color[4];
            texture.GetData(pixels);
            // PackedValue is ARGB and pixels come back row by row, so the half-transparent pixel
            // (128, 10, 20, 30) packs to 0x80 0x0A 0x14 0x1E.
            Assert.Equal(new uint[] { 0xFFFF0000, 0xFF00FF00, 0xFF0000FF, 0x800A141E },
                Array.ConvertAll(pixels, pixel => pixel.PackedValue));
        }

        [Fact]
        public void PalettizeBitmapKeepsPaletteIndicesAndAddsNewColoursInRowMajorOrder()
        {
            Color a = Color.Red, b = Color.White, c = Color.DarkBlue, d = Color.Gray, unused = Color.Black;
            Texture2D image = new Texture2D(device, 3, 2);
            // The width is 3, so the rows are a, b, a and then d, b, c.
            image.SetData(new[] { a, b, a, d, b, c });
            int[,] grid = null;
            Color[] palette = { c, unused };

            Utilities.PalettizeBitmap(image, ref grid, ref palette);

            // c was already at index 0 and keeps it. a, b and d are appended in order of first
            // appearance, and the unused entry stays.
            Assert.Equal(new[] { c, unused, a, b, d }, palette);
            // grid is indexed [x, y]: grid[0,1] is 4 (d at column 0, row 1) and grid[2,1] is 0
            // (c).
            Assert.Equal(new[,] { { 2, 4 }, { 3, 3 }, { 2, 0 } }, grid);

            Texture2D small = new Texture2D(device, 1, 1);
            small.SetData(new[] { Color.DarkGray });
            // Calling again with the same palette replaces grid with a 1 by 1 array and appends
            // the new colour at index 5.
            Utilities.PalettizeBitmap(small, ref grid, ref palette);
            Assert.Equal(new[] { c, unused, a, b, d, Color.DarkGray }, palette);
            Assert.Equal(new[,] { { 5 } }, grid);
        }

        [Fact]
        public void ColoursPackAsArgbAndConvertToAndFromClampedVectors()
        {
            Color built = new Color();
            // The arguments are red, green, blue and alpha: 0.6 × 255 = 153 = 0x99 for alpha and
            // 0.2 × 255 = 51 = 0x33 for green.
            Utilities.BuildColor(1f, 0.2f, 0f, 0.6f, ref built);
            Assert.Equal(0x99FF3300u, built.PackedValue);

            // Alpha is dropped and each channel is scaled back to 0 to 1, so 51 becomes 0.2 again.
            Vector3 vector = Utilities.ColorToVec3(built);
            Assert.Equal(1f, vector.X, 5);
            Assert.Equal(0.2f, vector.Y, 5);
            Assert.Equal(0f, vector.Z, 5);

            // Out-of-range components clamp, so 1.5 becomes 255 and -0.5 becomes 0, and alpha
            // comes out fully opaque.
            Assert.Equal(0xFFFF3300u, Utilities.Vec3ToColor(new Vector3(1.5f, 0.2f, -0.5f)).PackedValue);
        }
    }
}
