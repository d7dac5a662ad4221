/*
 * Static helpers for packing colours, loading bitmaps into textures, turning textures into
 * palette-index grids, and reading controller and keyboard input. Colours are packed as alpha ×
 * 2^24 + red × 2^16 + green × 2^8 + blue. The Check methods OR together the selected gamepads (0
 * means all four, 1–4 one pad) and the keyboard. They compare the result with the PadState from
 * the previous call, so a button reports true only on the call where it goes down. The caller must
 * keep one PadState per consumer and pass it by ref every frame.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Linq;
using System.Drawing;
using Color = Microsoft.Xna.Framework.Graphics.Color;



namespace TalmeLix
{
    public class Utilities
    {
       public static void BuildColor(float red, float green, float blue, float alpha, ref Color dest)
       {
            // Each channel is scaled to a byte and truncated. Example: red 1, green 0.5, blue 0,
            // alpha 1 give bytes 255, 127, 0, 255, packed as 0xFFFF7F00.
            dest.PackedValue = (uint)((uint)((byte)(red * 255) * 65536) + (byte)(green * 255) * 256 + (byte)(blue * 255) + (byte)(alpha * 255) * 16777216);
       }

        public static void ColorToVec3(Color input, ref Vector3 output)
       {
           // Bytes are scaled back to 0..1 and alpha is dropped.
           output.X = input.R / 255.0f;
           output.Y = input.G / 255.0f;
           output.Z = input.B / 255.0f;
       }

       public static Vector3 ColorToVec3(Color input)
       {
           Vector3 output = Vector3.One;
           ColorToVec3(input, ref output); 
           return output;
       }

       public static void Vec3ToColor(Vector3 input, ref Color output)
       {
           // Clamping keeps each byte cast in range; alpha is always written as fully opaque.
           float x = Math.Max(Math.Min(input.X, 1.0f), 0.0f);
           float y = Math.Max(Math.Min(input.Y, 1.0f), 0.0f);
           float z = Math.Max(Math.Min(input.Z, 1.0f), 0.0f);

           BuildColor(x, y, z, 1, ref output); 
       }

       public static Color Vec3ToColor(Vector3 input)
       {
           Color output = Color.White;
           Vec3ToColor(input, ref output); 
           return output;
       }

       public static Texture2D BitmapToTex2D(string fileName, GraphicsDevice device)
       {
           // Backslashes are turned into forward slashes, and the second argument asks GDI+ to
           // apply embedded colour management while loading.
           Bitmap bitmap = new Bitmap(fileName.Replace('\\', '/'), true);
           Color[] color = new Color[bitmap.Height * bitmap.Width];
           System.Drawing.Color pixelColor;

           // Row-major copy: row i and column j go to index i × width + j, which is the layout
           // SetData expects.
           for (int i = 0; i < bitmap.Height; i++)
           {
               for (int j = 0; j < bitmap.Width; j++)
               {
                   pixelColor = bitmap.GetPixel(j, i);
                   // Same ARGB packing as BuildColor, taken from the bitmap's byte channels.
                   color[i * bitmap.Width + j].PackedValue = (uint)(pixelColor.R * 65536 + pixelColor.G * 256 + pixelColor.B + pixelColor.A * 16777216);
               }
           }

           Texture2D output = new Texture2D(device, bitmap.Width, bitmap.Height);
           output.SetData(color);
           // The pixel data has already been copied into the texture, so the bitmap can be
           // released.
           bitmap.Dispose();

           return output;

       }

       /// <summary>
       /// Maps each pixel to an index into a palette that starts as the one passed in. New colours
       /// are appended in row-by-row order of first appearance. Existing entries keep their
       /// indices, and if the input palette has duplicates the first one wins. The search is
       /// linear, so time grows with pixels × palette size.
       /// </summary>
       public static void PalettizeBitmap(Texture2D image, ref int[,] grid, ref Color[] palette)
       {
           int colorsInUse = 0;
           int width = image.Width;
           int height = image.Height;
           // Sized to the palette passed in plus one new colour per pixel at most.
           Color[] finalPallete = new Color[palette.Length + width * height];
           Color[] newColors = new Color[width * height];

           // Get colors from image
           image.GetData(newColors);

           // The grid is indexed [x, y], not [row, column].
           grid = new int[width, height];

           for (int i = 0; i < palette.Length; i++)
           {
               finalPallete[i] = palette[i];
               colorsInUse++;
           }

           // Loop through and find any new colors
           for (int ii = 0; ii < height; ii++)
           {
               for (int i = 0; i < width; i++)
               {
                   bool found = false;

                   // Example: palette {black} and pixels black, red, red give indices 0, 1, 1, and
                   // the palette grows to {black, red}.
                   for (int j = 0; j < colorsInUse; j++)
                   {
                       if (newColors[i + ii * width].Equals(finalPallete[j]))
                       {
                           grid[i, ii] = j;
                           found = true;
                           break;
                       }
                   }

                   if (!found)
                   {
                       finalPallete[colorsInUse] = newColors[i + ii * width];
                       grid[i, ii] = colorsInUse;
                       colorsInUse++;
                   }
               }
           }

           // The caller's palette reference is replaced with an array trimmed to the colours
           // actually used.
           palette = new Color[colorsInUse];
           for (int k = 0; k < colorsInUse; k++)
               palette[k] = finalPallete[k];

       }


        /// <summary>
        /// Per-consumer input memory: the button and direction flags from the last call, plus
        /// fractional step accumulators for directions.
        /// </summary>
        public struct PadState
        {
            public bool A; 
            public bool B ; 
            public bool X ;
            public bool Y;
            public bool Start ;
            public bool Back ;
            public bool LB ; 
            public bool RB ; 
            public bool Left ;
            public bool Right;
            public bool Up;
            public bool Down; 

            public float fX;
            public float fY;

            public float CursorSpeed;

            /// <summary>
            /// Buttons are set to pressed, so a button held at reset does not fire until it is
            /// released and pressed again. A default struct has CursorSpeed 0, which turns off
            /// held-direction repeats, so Reset is needed to get them.
            /// </summary>
            public void Reset()
            {
                A = true;
                B = true;
                X = true;
                Y = true;
                Start = true;
                Back = true;
                LB = true;
                RB = true;
                Left = false;
                Right = false;
                Up = false;
                Down = false;

                fX = 0;
                fY = 0;

                CursorSpeed = 0.1f;
            }


        }

        
      


        public static void CheckButtons(int Player, out bool A, out bool B, out bool X, out bool Y, ref PadState PreviousState)
        {
            bool a=false, b=false, x=false, y=false;

            // i runs from 1 to 4 and maps to PlayerIndex One to Four; disconnected pads are
            // skipped.
            for (int i = 1; i < 5; ++i)
             {
                 if (Player == i || Player == 0)
                 {
                     GamePadState state = GamePad.GetState((PlayerIndex)(i - 1));
                     if (!state.IsConnected)
                         continue;
                     a |= GamePad.GetState((PlayerIndex)(i - 1)).Buttons.A == ButtonState.Pressed;
                     b |= GamePad.GetState((PlayerIndex)(i - 1)).Buttons.B == ButtonState.Pressed;
                     x |= GamePad.GetState((PlayerIndex)(i - 1)).Buttons.X == ButtonState.Pressed;
                     y |= GamePad.GetState((PlayerIndex)(i - 1)).Buttons.Y == ButtonState.Pressed;
                 }
             }

            // Keyboard keys are merged in for every player number.
            a |= Keyboard.GetState().IsKeyDown(Keys.A);
            b |= Keyboard.GetState().IsKeyDown(Keys.B);
            x |= Keyboard.GetState().IsKeyDown(Keys.X);
            y |= Keyboard.GetState().IsKeyDown(Keys.Y);



            // Edge detection: a button is true only when it is down now and was up on the previous
            // call.
            A = a && !PreviousState.A;
            B= b && !PreviousState.B;
            X= x && !PreviousState.X;
            Y =  y && !PreviousState.Y;
            


            PreviousState.A = a;
            PreviousState.B = b;
            PreviousState.X = x;
            PreviousState.Y = y;


        }

        /// <summary>
        /// Same edge detection as CheckButtons, with Enter, Escape, LeftControl and RightControl
        /// standing in for Start, Back and the shoulder buttons.
        /// </summary>
        public static void CheckExtraButtons(int player, out bool start, out bool back, out bool leftBumper, out bool rightBumper, ref PadState PreviousState)
        {
            bool strt = false, bak = false, lb = false, rb = false; 

            for (int i = 1; i < 5; ++i)
            {
                if (player == i || player == 0)
                {
                    GamePadState state = GamePad.GetState((PlayerIndex)(i - 1));
                    if (!state.IsConnected)
                        continue;
                    strt |= GamePad.GetState((PlayerIndex)(i - 1)).Buttons.Start == ButtonState.Pressed;
                    bak |= GamePad.GetState((PlayerIndex)(i - 1)).Buttons.Back == ButtonState.Pressed;
                    lb |= GamePad.GetState((PlayerIndex)(i - 1)).Buttons.LeftShoulder == ButtonState.Pressed;
                    rb |= GamePad.GetState((PlayerIndex)(i - 1)).Buttons.RightShoulder == ButtonState.Pressed;
                }
            }

            strt |= Keyboard.GetState().IsKeyDown(Keys.Enter);
            bak |= Keyboard.GetState().IsKeyDown(Keys.Escape);
            lb |= Keyboard.GetState().IsKeyDown(Keys.LeftControl);
            rb |= Keyboard.GetState().IsKeyDown(Keys.RightControl);


            start = strt && !PreviousState.Start;
            back = bak && !PreviousState.Back;
            leftBumper = lb && !PreviousState.LB;
            rightBumper = rb && !PreviousState.RB;

            PreviousState.Start = strt;
            PreviousState.Back = bak;
            PreviousState.LB = lb;
            PreviousState.RB = rb ;
            
        }




        /// <summary>
        /// A new press gives one step at once. While the direction is held, each call adds
        /// CursorSpeed × input to fX/fY, and each whole unit gives another step. With CursorSpeed
        /// 0.1 and a held key, the first call sets fX to −1 and reports Left. Later calls add −0.1
        /// each, so Left repeats about every ten calls.
        /// </summary>
        public static void CheckDirections(int Player, out bool Left, out bool Right, out bool Up, out bool Down, ref PadState PreviousState)
        {
            Vector2 Dir = Vector2.Zero;
            for (int i = 1; i < 5; ++i)
            {
                if (Player == i || Player == 0)
                {
                    GamePadState state = GamePad.GetState((PlayerIndex)(i - 1));
                    if (!state.IsConnected)
                        continue;
                    // Thumbstick deflection past 0.1 counts as a press, the same as the D-pad.
                    if (!PreviousState.Left && (GamePad.GetState((PlayerIndex)(i - 1)).ThumbSticks.Left.X < -0.1f || GamePad.GetState((PlayerIndex)(i - 1)).DPad.Left == ButtonState.Pressed))
                    {
                        Dir.X = -1;
                    }
                    else if (!PreviousState.Right && (GamePad.GetState((PlayerIndex)(i - 1)).ThumbSticks.Left.X > 0.1f || GamePad.GetState((PlayerIndex)(i - 1)).DPad.Right == ButtonState.Pressed))
                    {
                        Dir.X = 1;
                    }
                    else
                    {
                        // While held, stick deflection sets the repeat rate, and the D-pad adds a
                        // full CursorSpeed.
                        Dir.X += GamePad.GetState((PlayerIndex)(i - 1)).ThumbSticks.Left.X * PreviousState.CursorSpeed;
                        Dir.X -= (GamePad.GetState((PlayerIndex)(i - 1)).DPad.Left == ButtonState.Pressed ? PreviousState.CursorSpeed : 0);
                        Dir.X += (GamePad.GetState((PlayerIndex)(i - 1)).DPad.Right == ButtonState.Pressed ? PreviousState.CursorSpeed : 0);
                    }

                    if (!PreviousState.Up)
                    {
                        if (GamePad.GetState((PlayerIndex)(i - 1)).ThumbSticks.Left.Y > 0.1f || GamePad.GetState((PlayerIndex)(i - 1)).DPad.Up == ButtonState.Pressed)
                        {
                            // Y grows downward, so up is −1. The continue skips the down check and
                            // the held-input accumulation for this pad.
                            Dir.Y = -1;
                            continue;
                        }
                    }
                    if (!PreviousState.Down)
                    {
                        if (GamePad.GetState((PlayerIndex)(i - 1)).ThumbSticks.Left.Y < -0.1f || GamePad.GetState((PlayerIndex)(i - 1)).DPad.Down == ButtonState.Pressed)
                        {
                            Dir.Y = 1;
                            continue;
                        }
                    }

                    Dir.Y -= GamePad.GetState((PlayerIndex)(i - 1)).ThumbSticks.Left.Y * PreviousState.CursorSpeed;
                    Dir.Y -= (GamePad.GetState((PlayerIndex)(i - 1)).DPad.Up == ButtonState.Pressed ? PreviousState.CursorSpeed : 0);
                    Dir.Y += (GamePad.GetState((PlayerIndex)(i - 1)).DPad.Down == ButtonState.Pressed ? PreviousState.CursorSpeed : 0);
                }
            }




            // Arrow keys are applied after the pads, and a new arrow press overwrites the pad
            // result with ±1.
            if (Keyboard.GetState().IsKeyDown(Keys.Left) && !PreviousState.Left)
                Dir.X = -1;
            else if (Keyboard.GetState().IsKeyDown(Keys.Left))
                Dir.X -= PreviousState.CursorSpeed;
            if (Keyboard.GetState().IsKeyDown(Keys.Right) && !PreviousState.Right)
                Dir.X = 1;
            else if (Keyboard.GetState().IsKeyDown(Keys.Right))
                Dir.X += PreviousState.CursorSpeed;

            if (Keyboard.GetState().IsKeyDown(Keys.Up) && !PreviousState.Up)
                Dir.Y = -1;
            else if (Keyboard.GetState().IsKeyDown(Keys.Up))
                Dir.Y -= PreviousState.CursorSpeed;
            if (Keyboard.GetState().IsKeyDown(Keys.Down) && !PreviousState.Down)
                Dir.Y = 1;
            else if (Keyboard.GetState().IsKeyDown(Keys.Down))
                Dir.Y += PreviousState.CursorSpeed;
            

            PreviousState.fX += Dir.X;
            PreviousState.fY += Dir.Y;

            // With no input on an axis the accumulator is cleared, so a leftover fraction cannot
            // cause a step on the next press.
            if (Dir.X < 0.01f && Dir.X > -0.01f)
                PreviousState.fX = 0;
            if (Dir.Y < 0.01f && Dir.Y > -0.01f)
                PreviousState.fY = 0;

            Left = false;
            Right = false;
            Up = false;
            Down = false;
            

            // Whole units are consumed, but each direction flag is reported at most once per call,
            // even if the accumulator holds 2 or more.
            while (PreviousState.fX >= 1)
            {
                Right = true;
                PreviousState.fX -= 1;
            }
            while (PreviousState.fX <= -1)
            {
                Left = true;
                PreviousState.fX += 1;
            }

            while (PreviousState.fY <= -1)
            {
                Up = true;
                PreviousState.fY += 1;
            }
            while (PreviousState.fY >= 1)
            {
                Down = true;
                PreviousState.fY -= 1;
            }

            

            // These flags record any input at all, not just steps, so the next call treats
            // continued input as a hold rather than a new press.
            PreviousState.Left = Dir.X <= -0.01f;
            PreviousState.Right = Dir.X >= 0.01f;
            PreviousState.Up = Dir.Y <= -0.01f;
            PreviousState.Down = Dir.Y >= 0.01f;
        }
    }   
}
