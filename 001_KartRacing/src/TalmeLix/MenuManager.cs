/*
 * A singleton that builds menus and frames from an XML layout and hands them out by name.
 * LoadContent must run first, because it creates the lists, the shared sprite batch and the
 * default font and border, and records the device's viewport size. LoadMenus walks the file once.
 * Each Menu element starts a new menu that later Item and Image elements join, ActionElement
 * extends the last item read, and Frame elements stand alone. GetMenu and GetFrame then search the
 * loaded lists.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using System.Xml;

namespace TalmeLix
{
    public class MenuManager
    {
        private static MenuManager Self;

        /// <summary>
        /// Menus are kept in file order, and lookups return the first one whose name matches.
        /// </summary>
        private List<Menu> LoadedMenus;
        private List<GUIFrame> LoadedFrames;

        /// <summary>
        /// One sprite batch is shared by every menu and frame loaded here.
        /// </summary>
        private SpriteBatch Sprites;
        private Texture2D MenuTex;
        private SpriteFont Font;
        private ContentManager Content;

        /// <summary>
        /// These are taken from the device in LoadContent and can be replaced through
        /// SetPreferredViewport. In this class, only GetPreferredViewport reads them.
        /// </summary>
        private int ViewportWidth;
        private int ViewportHeight;

        private MenuManager() { }

        /// <summary>
        /// Created on the first call; the instance keeps its loaded menus for the rest of the run.
        /// </summary>
        public static MenuManager Get()
        {
            if (Self == null)
            {
                Self = new MenuManager();
            }
            return Self;
        }

        /// <summary>
        /// Calling this again discards all menus and frames loaded so far.
        /// </summary>
        public void LoadContent(ContentManager content, GraphicsDevice device)
        {
            Content = content;
            LoadedMenus = new List<Menu>();
            LoadedFrames = new List<GUIFrame>();

            Sprites = new SpriteBatch(device);
            // These two assets are the defaults used by any menu or frame without a Font or Border
            // attribute.
            Font = content.Load<SpriteFont>("Tahoma8BorderFont");
            MenuTex = content.Load<Texture2D>("Menu\\WhiteMenu2");

            ViewportWidth = device.Viewport.Width;
            ViewportHeight = device.Viewport.Height;
        }

        public void SetPreferredViewport(int width, int height) { ViewportWidth = width; ViewportHeight = height; }
        public void GetPreferredViewport(out int width, out int height) { width = ViewportWidth; height = ViewportHeight; }

        /// <summary>
        /// Calling LoadMenus more than once appends to the existing lists. Element and attribute
        /// names must match exactly, and unknown ones are ignored.
        /// </summary>
        public void LoadMenus(string filename)
        {
            // Opens the path as given, not through the content manager.
            XmlTextReader reader = new XmlTextReader(filename);
            reader.XmlResolver = null;

            Menu aMenu = null;
            MenuItem aMenuItem = null;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {   // This is a valid element.
                    // A new Menu element closes the previous menu by auto-sizing it, so each menu
                    // is sized only after all its items are in.
                    if (reader.Name == "Menu")
                    {
                        if (aMenu != null)
                            aMenu.AutoSize();
                        aMenu = new Menu();

                        // Any of X, Y, Width or Height that is left out stays 0.
                        Rectangle rect = new Rectangle();
                        SpriteFont aFont = Font;
                        Texture2D aBorder = MenuTex;

                        // Walks this element's attributes once, in document order.
                        while (reader.MoveToNextAttribute())
                        {
                            if (reader.Name == "X")
                            {
                                if (reader.Value == "Center")
                                {
                                    // -2 marks centering for X and Y.
                                    rect.X = -2;
                                }
                                else
                                {
                                    // Convert.ToInt32 throws FormatException on any text other
                                    // than an integer or the keywords handled here.
                                    rect.X = Convert.ToInt32(reader.Value);
                                }
                            }
                            else if (reader.Name == "Y")
                            {
                                if (reader.Value == "Center")
                                {
                                    rect.Y = -2;
                                }
                                else
                                {
                                    rect.Y = Convert.ToInt32(reader.Value);
                                }
                            }
                            else if (reader.Name == "Width")
                            {
                                if (reader.Value == "Auto")
                                {
                                    // -1 marks automatic sizing, as in Width="Auto".
                                    rect.Width = -1;
                                }
                                else
                                {
                                    rect.Width = Convert.ToInt32(reader.Value);
                                }
                            }
                            else if (reader.Name == "Height")
                            {
                                if (reader.Value == "Auto")
                                {
                                    rect.Height = -1;
                                }
                                else
                                {
                                    rect.Height = Convert.ToInt32(reader.Value);
                                }
                            }
                            else if (reader.Name == "Font")
                            {
                                // The attribute value is used as a content asset name, like the
                                // default "Tahoma8BorderFont".
                                aFont =
                                    Content.Load<SpriteFont>(reader.Value);
                            }
                            else if (reader.Name == "Border")
                            {
                                aBorder =
                                    Content.Load<Texture2D>(reader.Value);
                            }
                            else if (reader.Name == "DefaultAction")
                            {
                                aMenu.DefaultAction = reader.Value;
                            }
                            else if (reader.Name == "Name")
                            {
                                aMenu.Name = reader.Value;
                            }
                        }
                        // Runs once after every attribute is read, so Font and Border overrides
                        // apply whatever their order in the element.
                        aMenu.Initialize(Sprites, aBorder, aFont, rect);
                        LoadedMenus.Add(aMenu);

                    }
                    else if (reader.Name == "Item")
                    {
                        // These defaults apply when an item omits an attribute: the text "Default"
                        // and empty strings for action, data, description and lock.
                        string txt = "Default";
                        string action = "";
                        string data = "";
                        string desc = "";
                        string lockName = "";
                        // -1 means not set for x and y, -2 means center. In Select, selectX and
                        // selectY both -1 means "None"; one number sets only selectY; "a,b" sets
                        // both.
                        int x = -1, y = -1, selectX = -2, selectY = -2;
                        while (reader.MoveToNextAttribute())
                        {
                            if (reader.Name == "Text")
                            {
                                txt = reader.Value;
                            }
                            else if (reader.Name == "Action")
                            {
                                action = reader.Value;
                            }
                            else if (reader.Name == "Data")
                            {
                                data = reader.Value;
                            }
                            else if (reader.Name == "X")
                            {
                                if (reader.Value == "Center")
                                {
                                    x = -2;
                                }
                                else
                                {
                                    x = Convert.ToInt32(reader.Value);
                                }
                            }
                            else if (reader.Name == "Y")
                            {
                                if (reader.Value == "Center")
                                {
                                    y = -2;
                                }
                                else
                                {
                                    y = Convert.ToInt32(reader.Value);
                                }
                            }
                            else if (reader.Name == "Select")
                            {
                                if (reader.Value == "None")
                                {
                                    selectX = -1;
                                    selectY = -1;
                                }
                                else
                                {
                                    // "2,5" sets selectX to 2 and selectY to 5, while "4" sets
                                    // only selectY to 4 and leaves selectX at -2.
                                    int comma = reader.Value.IndexOf(',');
                                    if (comma >= 1)
                                    {
                                        selectX = Convert.ToInt32(reader.Value.Substring(0, comma));
                                        selectY = Convert.ToInt32(reader.Value.Substring(comma + 1));
                                    }
                                    else
                                    {
                                        selectY = Convert.ToInt32(reader.Value);
                                    }
                                }
                            }
                            else if (reader.Name == "Description")
                            {
                                desc = reader.Value;
                            }
                            else if (reader.Name == "Lock")
                            {
                                lockName = reader.Value;
                            }
                        }
                        // The item joins the most recent menu and stays in aMenuItem so that
                        // following ActionElement elements can extend it.
                        aMenuItem = new MenuItem(txt, action, data, desc, lockName, x, y, selectX, selectY);
                        aMenu.AddItem(aMenuItem);
                    }
                    else if (reader.Name == "ActionElement" && aMenu != null)
                    {
                        // Each ActionElement may add an action, a data string or both, appended to
                        // the item's two separate lists in file order.
                        while (reader.MoveToNextAttribute())
                        {
                            if (reader.Name == "Action")
                            {
                                aMenuItem.Actions.Add(reader.Value);
                            }
                            if (reader.Name == "Data")
                            {
                                aMenuItem.Datas.Add(reader.Value);
                            }
                        }
                    }
                    else if (reader.Name == "Frame")
                    {
                        // Frames belong to no menu and are reachable only through GetFrame.
                        GUIFrame aFrame = new GUIFrame();

                        Rectangle rect = new Rectangle();
                        SpriteFont aFont = Font;
                        Texture2D aBorder = MenuTex;

                        while (reader.MoveToNextAttribute())
                        {
                            // Frame coordinates take plain integers only; there is no "Center" or
                            // "Auto" handling here.
                            if (reader.Name == "X")
                            {
                                rect.X = Convert.ToInt32(reader.Value);
                            }
                            else if (reader.Name == "Y")
                            {
                                rect.Y = Convert.ToInt32(reader.Value);
                            }
                            else if (reader.Name == "Width")
                            {
                                rect.Width = Convert.ToInt32(reader.Value);
                            }
                            else if (reader.Name == "Height")
                            {
                                rect.Height = Convert.ToInt32(reader.Value);
                            }
                            else if (reader.Name == "Name")
                            {
                                aFrame.Name = reader.Value;
                            }
                            else if (reader.Name == "Text")
                            {
                                aFrame.DisplayText = reader.Value;
                            }
                            else if (reader.Name == "Font")
                            {
                                aFont =
                                    Content.Load<SpriteFont>(reader.Value);
                            }
                            else if (reader.Name == "Border")
                            {
                                aBorder =
                                    Content.Load<Texture2D>(reader.Value);
                            }
                        }
                        // Set up and added once, after all its attributes are read.
                        aFrame.Initialize(Sprites, aBorder, aFont, rect);
                        LoadedFrames.Add(aFrame);
                    }
                    else if (reader.Name == "Image")
                    {
                        // Image positions default to 0, unlike items, which default to -1;
                        // "Center" still gives -2.
                        int x = 0, y = 0;
                        string imageFilename = "";
                        Texture2D aTexture = null;
                        while (reader.MoveToNextAttribute())
                        {
                            if (reader.Name == "X")
                            {
                                if (reader.Value == "Center")
                                {
                                    x = -2;
                                }
                                else
                                {
                                    x = Convert.ToInt32(reader.Value);
                                }
                            }
                            else if (reader.Name == "Y")
                            {
                                if (reader.Value == "Center")
                                {
                                    y = -2;
                                }
                                else
                                {
                                    y = Convert.ToInt32(reader.Value);
                                }
                            }
                            else if (reader.Name == "Asset")
                            {
                                // The asset name is kept alongside the loaded texture. Without an
                                // Asset attribute, the image gets a null texture and an empty
                                // name.
                                imageFilename = reader.Value;
                                aTexture =
                                Content.Load<Texture2D>(reader.Value);
                            }
                        }
                        // Images go into the current menu's item list, mixed with text items in
                        // file order.
                        ImageItem aImageItem = new ImageItem(aTexture, imageFilename, x, y);
                        aMenu.AddItem(aImageItem);
                    }
                }
            }

            reader.Close();

            // No later Menu element triggers sizing for the last menu, so it is auto-sized here.
            if (aMenu != null)
                aMenu.AutoSize();
        }

        /// <summary>
        /// A linear search by exact name that returns null when nothing matches; with duplicate
        /// names, the first menu loaded wins.
        /// </summary>
        public Menu GetMenu(string name)
        {
            foreach (Menu m in LoadedMenus)
            {
                if (m.Name == name)
                {
                    return m;
                }
            }
            return null;
        }

        /// <summary>
        /// The same lookup for frames, returning null when no frame matches.
        /// </summary>
        public GUIFrame GetFrame(string name)
        {
            foreach (GUIFrame frame in LoadedFrames)
            {
                if (frame.Name == name)
                {
                    return frame;
                }
            }
            return null;
        }

    }

}
