/*
 * Draws a bordered panel with lines of text, using a texture split into a 3 × 3 grid as a
 * stretchable frame. Initialize stores the sprite batch, texture and font, takes the border size
 * from a third of the texture and the line height from a fixed sample string, and then calls the
 * virtual Reset hook. It must run before Draw. Draw paints the frame through DrawMenuBackground
 * and then each line of DisplayText inside the border, with both methods using DestPos and
 * SourceRect as shared scratch fields.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace TalmeLix
{
    public class GUIFrame
    {
        public string Name;
        public string DisplayText;
        protected SpriteBatch Sprites;
        protected Texture2D MenuTex;
        protected SpriteFont Font;
        protected Rectangle SourceRect;
        protected Rectangle DestRect;
        public Rectangle MenuRect;
        protected Vector2 DestPos;
        protected Vector2 LineOffset; //Border an each side
        protected Vector2 LineSize; //Size for each line of text
        public Rectangle Rect { get { return MenuRect; } set { MenuRect = value; } }
        public int LineHeight { get { return (int)LineSize.Y; } }
        public int BorderWidth { get { return (int)LineOffset.X; } }
        public int BorderHeight { get { return (int)LineOffset.Y; } }

        /// <summary>
        /// Only the height measured from this string is used here, as the spacing between lines.
        /// </summary>
        protected string LongestString = "This is longest string allowed";
        /// <summary>
        /// A line starting with this marker is drawn gray with the marker removed, and any other
        /// line is dark blue.
        /// </summary>
        protected string DarkString = "<Dark>";

        public virtual void Initialize(SpriteBatch sprites, Texture2D tex, SpriteFont font, Rectangle rect)
        {
            Sprites = sprites;
            MenuTex = tex;
            Font = font;
            MenuRect = rect;
            // A 48 × 48 texture gives a 16-pixel border, matching the corner slices
            // DrawMenuBackground draws.
            LineOffset.X = MenuTex.Width / 3f;
            LineOffset.Y = MenuTex.Height / 3f;
            LineSize = font.MeasureString(LongestString);
            // Runs after every field above is set, so an override can use them.
            Reset();
        }

        public virtual void Reset() { }

        //Use \n to start a new line
        private char[] Splitters = { '\n' };
        public virtual void Draw(GameTime gameTime)
        {
            // SaveState makes End restore the device render state that drawing changed.
            Sprites.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.BackToFront, SaveStateMode.SaveState);
            DrawMenuBackground(MenuRect, Color.White);
            // DisplayText must be non-null here, and text without '\n' draws as a single line.
            string[] lines = DisplayText.Split(Splitters);
            // Must be set after DrawMenuBackground, which leaves DestPos at its last corner. Lines
            // start one border inside MenuRect, each LineSize.Y below the previous one.
            DestPos.X = (int)(MenuRect.X + LineOffset.X);
            for (int i = 0; i < lines.GetLength(0); i++)
            {
                Color color = Color.DarkBlue;
                string line = lines[i];
                if(line.StartsWith(DarkString)){
                    line = line.Substring(DarkString.Length);
                    color = Color.Gray;
                }
                DestPos.Y = (int)(MenuRect.Y + LineOffset.Y) + LineSize.Y * i;
                Sprites.DrawString(Font, line, DestPos, color);
            }
            Sprites.End();
        }

        /// <summary>
        /// Nine-slice drawing: corners at texture size, top and bottom edges stretched across,
        /// sides stretched down, and the centre stretched both ways. Example with a 48 × 48 texture
        /// and rect (100, 50, 200, 120): slices are 16 × 16, the top-right corner lands at (284,
        /// 50), the bottom-left at (100, 154), the top edge fills (116, 50, 168, 16) and the centre
        /// (116, 66, 168, 88).
        /// </summary>
        protected void DrawMenuBackground(Rectangle rect, Color color)
        {
            SourceRect.Width = MenuTex.Width / 3;
            SourceRect.Height = MenuTex.Height / 3;
            SourceRect.X = 0;
            SourceRect.Y = 0;
            DestPos.X = rect.X;
            DestPos.Y = rect.Y;
            Sprites.Draw(MenuTex, DestPos, SourceRect, color);
            SourceRect.X = MenuTex.Width * 2 / 3;
            SourceRect.Y = 0;
            DestPos.X = rect.Right - SourceRect.Width;
            DestPos.Y = rect.Y;
            Sprites.Draw(MenuTex, DestPos, SourceRect, color);
            SourceRect.X = 0;
            SourceRect.Y = MenuTex.Height * 2 / 3;
            DestPos.X = rect.X;
            DestPos.Y = rect.Bottom - SourceRect.Height;
            Sprites.Draw(MenuTex, DestPos, SourceRect, color);
            SourceRect.X = MenuTex.Width * 2 / 3;
            SourceRect.Y = MenuTex.Height * 2 / 3;
            DestPos.X = rect.Right - SourceRect.Width;
            DestPos.Y = rect.Bottom - SourceRect.Height;
            Sprites.Draw(MenuTex, DestPos, SourceRect, color);
            SourceRect.X = MenuTex.Width / 3;
            SourceRect.Y = 0;
            DestRect.X = rect.X + SourceRect.Width;
            DestRect.Y = rect.Y;
            DestRect.Width = rect.Width - 2 * SourceRect.Width;
            DestRect.Height = SourceRect.Height;
            Sprites.Draw(MenuTex, DestRect, SourceRect, color);
            SourceRect.X = 0;
            SourceRect.Y = MenuTex.Height / 3;
            DestRect.X = rect.X;
            DestRect.Y = rect.Y + SourceRect.Height;
            DestRect.Width = SourceRect.Width;
            DestRect.Height = rect.Height - 2 * SourceRect.Height;
            Sprites.Draw(MenuTex, DestRect, SourceRect, color);
            SourceRect.X = MenuTex.Width * 2 / 3;
            SourceRect.Y = MenuTex.Height / 3;
            DestRect.X = rect.Right - SourceRect.Width;
            DestRect.Y = rect.Y + SourceRect.Height;
            DestRect.Width = SourceRect.Width;
            DestRect.Height = rect.Height - 2 * SourceRect.Height;
            Sprites.Draw(MenuTex, DestRect, SourceRect, color);
            // The bottom edge is stretched across like the top one, with its slice taken from the
            // texture's lower third.
            SourceRect.X = MenuTex.Width / 3;
            SourceRect.Y = MenuTex.Height * 2 / 3;
            DestRect.X = rect.X + SourceRect.Width;
            DestRect.Y = rect.Bottom - SourceRect.Height;
            DestRect.Width = rect.Width - 2 * SourceRect.Width;
            DestRect.Height = SourceRect.Height;
            Sprites.Draw(MenuTex, DestRect, SourceRect, color);
            SourceRect.X = MenuTex.Width / 3;
            SourceRect.Y = MenuTex.Height / 3;
            DestRect.X = rect.X + SourceRect.Width;
            DestRect.Y = rect.Y + SourceRect.Height;
            DestRect.Width = rect.Width - 2 * SourceRect.Width;
            DestRect.Height = rect.Height - 2 * SourceRect.Height;
            Sprites.Draw(MenuTex, DestRect, SourceRect, color);
        }
    }
}
