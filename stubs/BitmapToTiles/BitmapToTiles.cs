// Stand-in for the BitmapToTiles tool that TrackToTiles launches, written from TrackToTiles's call:
// BitmapToTiles layout tileset [highres]. The tileset is a row of square tiles. Each layout pixel
// becomes the tile whose index is the pixel's colour index, colours numbered in the order they are
// first met row by row (as Utilities.PalettizeBitmap numbers them).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace BitmapToTiles
{
    static class BitmapToTiles
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("BitmapToTiles layout tileset [highres]");
                return 1;
            }
            if (args.Length < 3)
            {
                Console.WriteLine("No high-res image named for " + args[0] + ": nothing written.");
                return 0;
            }
            using (Bitmap layout = new Bitmap(args[0]))
            using (Bitmap tileset = new Bitmap(args[1]))
            {
                int size = tileset.Height;
                List<Color> palette = new List<Color>();
                using (Bitmap output = new Bitmap(layout.Width * size, layout.Height * size, PixelFormat.Format32bppArgb))
                {
                    using (Graphics canvas = Graphics.FromImage(output))
                    {
                        for (int y = 0; y < layout.Height; y++)
                        {
                            for (int x = 0; x < layout.Width; x++)
                            {
                                Color color = layout.GetPixel(x, y);
                                if (!palette.Contains(color))
                                {
                                    palette.Add(color);
                                }
                                Rectangle tile = new Rectangle(palette.IndexOf(color) * size, 0, size, size);
                                canvas.DrawImage(tileset, new Rectangle(x * size, y * size, size, size), tile, GraphicsUnit.Pixel);
                            }
                        }
                    }
                    output.Save(args[2], ImageFormat.Png);
                }
                Console.WriteLine("Wrote " + args[2] + ": " + layout.Width + "x" + layout.Height + " tiles of " + size + " pixels, "
                    + palette.Count + " colours from " + args[1]);
            }
            return 0;
        }
    }
}
