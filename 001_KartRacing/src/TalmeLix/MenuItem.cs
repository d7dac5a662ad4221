/*
 * Holds one menu entry: its text, position hints, and an ordered list of action names paired by
 * index with data strings, which menu code runs when the entry is chosen. A subclass shows an
 * image in place of text. GetSize and Draw are virtual so menus can measure and draw both kinds
 * the same way.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace TalmeLix
{
    public class MenuItem
    {
        public string Text;
        /// <summary>
        /// Actions and Datas are parallel lists. Each constructor adds one pair, and callers append
        /// further pairs to both so the indexes stay matched.
        /// </summary>
        public List<string> Actions;
        public List<string> Datas;
        public string Description;
        /// <summary>
        /// Names a boolean DataCollector setting; when it is empty the item never shows as locked.
        /// </summary>
        public string Lock;

        /// <summary>
        /// -1 and -2 are sentinels for no fixed coordinate.
        /// </summary>
        public int X = -1, Y = -1;
        public int SelectX = -1, SelectY = -1;


        public MenuItem(string text, string action, string data)
        {
            Text = text;
            Actions = new List<string>();
            Actions.Add(action);
            Datas  = new List<string>();
            Datas.Add(data);
            Description = "";
            Lock = "";
        }
        public MenuItem(string text, string action, string data,int x,int y)
        {
            Text = text;
            Actions = new List<string>();
            Actions.Add(action);
            Datas = new List<string>();
            Datas.Add(data);
            Description = "";
            Lock = "";
            X = x;
            Y = y;
        }
        public MenuItem(string text, string action, string data, int x, int y, int selectX, int selectY)
        {
            Text = text;
            Actions = new List<string>();
            Actions.Add(action);
            Datas = new List<string>();
            Datas.Add(data);
            Description = "";
            Lock = "";
            X = x;
            Y = y;
            SelectX = selectX;
            SelectY = selectY;
        }
        public MenuItem(string text, string action, string data, string description, string lockName, int x, int y, int selectX, int selectY)
        {
            Text = text;
            Actions = new List<string>();
            Actions.Add(action);
            Datas = new List<string>();
            Datas.Add(data);
            Description = description;
            Lock = lockName;
            X = x;
            Y = y;
            SelectX = selectX;
            SelectY = selectY;
        }


        /// <summary>
        /// Measures Text with the font and uses X and Y only when they aren't sentinels. For
        /// example, X=-2 and Y=40 with text measuring 50×12 gives (0, 40, 50, 12).
        /// </summary>
        public virtual Rectangle GetSize(SpriteFont font)
        {
            int x, y;
            x = y = 0;
            Vector2 size = font.MeasureString(Text);
            if (X != -2 && X != -1)
            {
                x = X;
            }
            if (Y != -2 && Y != -1)
            {
                y = Y;
            }
            return new Rectangle(x, y, (int)size.X, (int)size.Y);
        }
        public virtual void Draw(SpriteBatch Sprites, SpriteFont font, Vector2 destPos, Color color)
        {
            string s = Text;
            // A locked item is still drawn, with " (Locked)" appended, whenever its Lock setting
            // isn't true.
            if (Lock != "" && !DataCollector.Get().GetBool(Lock))
            {
                
                s = Text + " (Locked)";
            }
            Sprites.DrawString(font, s, destPos, color);
        }
    }

    class ImageItem : MenuItem
    {
        Texture2D Image;
        /// <summary>
        /// imageName becomes Text and the single action is empty.
        /// </summary>
        public ImageItem(Texture2D image, string imageName, int x,int y) : base(imageName,"","",x,y)
        {
            Image = image;
        }
        /// <summary>
        /// Uses the image size and raw X/Y, with no sentinel check.
        /// </summary>
        public override Rectangle GetSize(SpriteFont font)
        {
            return new Microsoft.Xna.Framework.Rectangle(X, Y, Image.Width, Image.Height);
        }
        public override void Draw(SpriteBatch Sprites, SpriteFont font, Vector2 destPos, Color color)
        {
            // Drawn only while the ImagesEnabled setting is true; the font isn't used.
            if (DataCollector.Get().GetBool("ImagesEnabled"))
            {
                Sprites.Draw(Image, destPos, color);
            }
        }
    }
}
