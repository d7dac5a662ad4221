/*
 * Runs the TrackToTiles tool's non-public static Main by reflection against copies of one track
 * and its track type in a temporary folder, and captures what it prints. The first test compares
 * the written high-res image with the one in Content; the others check the messages for missing or
 * edited inputs. Each run deletes and rebuilds the folder, lets prepare alter the copies, and
 * restores the console and working directory even if Main throws.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using Xunit;

namespace Tests
{
    public class TrackToTilesTests
    {
        /// <summary>
        /// Runs TrackToTiles's Main in a copy of the tracks and track types folders, from the tracks
        /// folder with the BitmapToTiles stand-in in its bin folder, and gives what it printed.
        /// </summary>
        static string Run(Action<string> prepare, params string[] args)
        {
            string home = AppDomain.CurrentDomain.BaseDirectory;
            string root = Path.Combine(Path.GetTempPath(), "TrackToTilesTest");
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
            string tracks = Path.Combine(root, "Tracks");
            Directory.CreateDirectory(Path.Combine(tracks, "bin"));
            Directory.CreateDirectory(Path.Combine(root, "TrackTypes"));
            foreach (string file in new[] { "Tracks/lake.xml", "Tracks/lake.png", "TrackTypes/tarmac.xml", "TrackTypes/tarmac_tiles.png" })
            {
                File.Copy(Path.Combine(home, "Content", file), Path.Combine(root, file));
            }
            File.Copy(Path.Combine(home, "BitmapToTiles.exe"), Path.Combine(tracks, "bin", "BitmapToTiles.exe"));
            prepare(root);

            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Directory.SetCurrentDirectory(tracks);
            Console.SetOut(output);
            try
            {
                // Wrapping args in a new object array passes the string array as Main's single
                // argument instead of spreading it as the parameter list.
                typeof(TrackToTiles.TrackToTiles).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
                Directory.SetCurrentDirectory(home);
            }
            return output.ToString();
        }

        static void Edit(string file, string from, string to)
        {
            // Replaces every occurrence, so turning "tarmac" into "gravel" changes each mention in
            // the layout.
            File.WriteAllText(file, File.ReadAllText(file).Replace(from, to));
        }

        [Fact]
        public void ALayoutBecomesTheHighResImageThatTheGameShips()
        {
            string root = null;
            // The closure keeps the temporary root, whose output stays until the next Run deletes
            // it.
            string printed = Run(dir => root = dir, "lake.xml");
            Assert.StartsWith("Wrote lake_highres.png: 72x52 tiles of 16 pixels, 6 colours", printed);
            // The Content paths are relative to the test's own folder, which Run has restored as
            // the working directory.
            using (Bitmap written = new Bitmap(Path.Combine(root, "Tracks", "lake_highres.png")))
            using (Bitmap shipped = new Bitmap(Path.Combine("Content", "Tracks", "lake_highres.png")))
            using (Bitmap tiles = new Bitmap(Path.Combine("Content", "TrackTypes", "tarmac_tiles.png")))
            {
                // 72 × 52 tiles of 16 pixels is 1152 × 832.
                Assert.Equal(new Size(72 * 16, 52 * 16), written.Size);
                Assert.Equal(written.Size, shipped.Size);
                Assert.Equal(tiles.GetPixel(0, 0), written.GetPixel(15, 15));
                // Every seventh pixel in each direction is compared, not every pixel.
                for (int x = 0; x < written.Width; x += 7)
                {
                    for (int y = 0; y < written.Height; y += 7)
                    {
                        Assert.Equal(written.GetPixel(x, y), shipped.GetPixel(x, y));
                    }
                }
            }

            // Without the highresimage element, the tool prints a notice and writes no image.
            Assert.Equal("No high-res image named for lake.png: nothing written.\n",
                Run(dir => Edit(Path.Combine(dir, "Tracks", "lake.xml"), "<highresimage filename=\"lake_highres.png\" />", ""), "lake.xml"));
        }

        [Fact]
        public void AWrongArgumentCountOrAMissingFilePrintsTheUsage()
        {
            Assert.Contains("TrackToTiles [level]", Run(dir => { }));
            Assert.Contains("TrackToTiles [level]", Run(dir => { }, "lake.xml", "lake.xml"));
            Assert.Contains("TrackToTiles [level]", Run(dir => { }, "nosuch.xml"));
        }

        [Fact]
        public void AMissingTrackImageTrackTypeOrTilesetIsAnError()
        {
            Assert.Equal("ERROR: invalid trackimage provided\n",
                Run(dir => File.Delete(Path.Combine(dir, "Tracks", "lake.png")), "lake.xml"));
            // Renaming every tarmac to gravel points the layout at a type that was not copied.
            Assert.Equal("ERROR: invalid tracktype provided\n",
                Run(dir => Edit(Path.Combine(dir, "Tracks", "lake.xml"), "tarmac", "gravel"), "lake.xml"));
            Assert.Equal("ERROR: invalid tileset provided\n",
                Run(dir => File.Delete(Path.Combine(dir, "TrackTypes", "tarmac_tiles.png")), "lake.xml"));
        }
    }
}
