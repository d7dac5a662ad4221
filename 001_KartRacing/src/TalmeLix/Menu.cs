using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace TalmeLix
{
    /// <summary>
    /// A frame holding items in the order added, one of them selected. The selection moves over
    /// the items' Select places, SelectY rows and SelectX columns; SelectY -1 is not selectable.
    /// </summary>
    public class Menu : GUIFrame
    {
        public string DefaultAction = "";
        public Menu PreviousMenu;

        private List<MenuItem> Items = new List<MenuItem>();
        private int Selected = -1;
        private Utilities.PadState PrevState;

        /// <summary>
        /// An item from XML with no Select attribute (-2) takes the row after the last one.
        /// </summary>
        public void AddItem(MenuItem item)
        {
            if (item.SelectY == -2)
            {
                item.SelectX = 0;
                item.SelectY = 0;
                foreach (MenuItem other in Items)
                {
                    item.SelectY = Math.Max(item.SelectY, other.SelectY + 1);
                }
            }
            Items.Add(item);
            if (Selected == -1 && item.SelectY >= 0)
            {
                Selected = Items.Count - 1;
            }
        }

        public MenuItem GetItem(int index)
        {
            return Items[index];
        }

        public void Clear()
        {
            Items.Clear();
            Selected = -1;
        }

        /// <summary>
        /// Selects the first selectable item. Buttons count as held, so a press still down from
        /// the menu before does not fire here.
        /// </summary>
        public override void Reset()
        {
            Selected = Items.FindIndex(item => item.SelectY >= 0);
            PrevState.Reset();
        }

        /// <summary>
        /// A width or height of -1 grows to fit the items and borders; an X or Y of -2 centres the
        /// menu in MenuManager's preferred viewport.
        /// </summary>
        public void AutoSize()
        {
            List<Rectangle> places = PlaceItems();
            if (MenuRect.Width == -1)
            {
                int width = 0;
                for (int i = 0; i < Items.Count; i++)
                {
                    width = Math.Max(width, Items[i].X == -2 ? places[i].Width : places[i].Right);
                }
                MenuRect.Width = width + 2 * BorderWidth;
            }
            if (MenuRect.Height == -1)
            {
                int height = 0;
                for (int i = 0; i < Items.Count; i++)
                {
                    height = Math.Max(height, Items[i].Y == -2 ? places[i].Height : places[i].Bottom);
                }
                MenuRect.Height = height + 2 * BorderHeight;
            }

            int viewportWidth, viewportHeight;
            MenuManager.Get().GetPreferredViewport(out viewportWidth, out viewportHeight);
            if (MenuRect.X == -2)
            {
                MenuRect.X = (viewportWidth - MenuRect.Width) / 2;
            }
            if (MenuRect.Y == -2)
            {
                MenuRect.Y = (viewportHeight - MenuRect.Height) / 2;
            }
        }

        /// <summary>
        /// Each item's place inside the borders. An X or Y of -1 takes the left edge and the next
        /// line below the items before it; -2 centres the item in the menu.
        /// </summary>
        private List<Rectangle> PlaceItems()
        {
            List<Rectangle> places = new List<Rectangle>();
            int nextLine = 0;
            foreach (MenuItem item in Items)
            {
                Rectangle size = item.GetSize(Font);
                Rectangle place = new Rectangle(item.X, item.Y, size.Width, size.Height);
                if (item.X == -1)
                {
                    place.X = 0;
                }
                else if (item.X == -2)
                {
                    place.X = (MenuRect.Width - 2 * BorderWidth - size.Width) / 2;
                }
                if (item.Y == -1)
                {
                    place.Y = nextLine;
                }
                else if (item.Y == -2)
                {
                    place.Y = (MenuRect.Height - 2 * BorderHeight - size.Height) / 2;
                }
                nextLine = Math.Max(nextLine, place.Bottom);
                places.Add(place);
            }
            return places;
        }

        /// <summary>
        /// Moves the selection, then gives the chosen item on A or Enter unless it is locked, or on
        /// B or Escape an item carrying the DefaultAction when the menu has one; otherwise null.
        /// </summary>
        public MenuItem Update(GameTime gameTime)
        {
            bool left, right, up, down, a, b, x, y, start, back, leftBumper, rightBumper;
            Utilities.CheckDirections(0, out left, out right, out up, out down, ref PrevState);
            Utilities.CheckButtons(0, out a, out b, out x, out y, ref PrevState);
            Utilities.CheckExtraButtons(0, out start, out back, out leftBumper, out rightBumper, ref PrevState);

            if (up || down)
            {
                MoveSelection(0, up ? -1 : 1);
            }
            if (left || right)
            {
                MoveSelection(left ? -1 : 1, 0);
            }

            if ((a || start) && Selected != -1)
            {
                MenuItem item = Items[Selected];
                if (item.Lock != "" && !DataCollector.Get().GetBool(item.Lock))
                {
                    return null;
                }
                return item;
            }
            if ((b || back) && DefaultAction != "")
            {
                return new MenuItem("", DefaultAction, "");
            }
            return null;
        }

        /// <summary>
        /// Up and down go to the nearest row that way, taking the closest column in it; left and
        /// right go to the nearest column that way in the same row. A column below 0 counts as 0.
        /// </summary>
        private void MoveSelection(int columns, int rows)
        {
            if (Selected == -1)
            {
                return;
            }
            MenuItem current = Items[Selected];
            int best = Selected;
            int bestDistance = int.MaxValue;
            for (int i = 0; i < Items.Count; i++)
            {
                int rowStep = Items[i].SelectY - current.SelectY;
                int columnStep = Math.Max(Items[i].SelectX, 0) - Math.Max(current.SelectX, 0);
                bool ahead = rows != 0 ? rowStep * rows > 0 : rowStep == 0 && columnStep * columns > 0;
                int distance = Math.Abs(rowStep) * 1000 + Math.Abs(columnStep);
                if (Items[i].SelectY >= 0 && ahead && distance < bestDistance)
                {
                    best = i;
                    bestDistance = distance;
                }
            }
            Selected = best;
        }

        /// <summary>
        /// Draws the frame, the items with the selected one highlighted, and the selected item's
        /// Description below the frame.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            Sprites.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.BackToFront, SaveStateMode.SaveState);
            DrawMenuBackground(MenuRect, Color.White);
            List<Rectangle> places = PlaceItems();
            for (int i = 0; i < Items.Count; i++)
            {
                DestPos.X = MenuRect.X + BorderWidth + places[i].X;
                DestPos.Y = MenuRect.Y + BorderHeight + places[i].Y;
                Items[i].Draw(Sprites, Font, DestPos, i == Selected ? Color.Red : Color.DarkBlue);
            }
            if (Selected != -1 && Items[Selected].Description != "")
            {
                DestPos.X = MenuRect.X;
                DestPos.Y = MenuRect.Bottom;
                Sprites.DrawString(Font, Items[Selected].Description, DestPos, Color.White);
            }
            Sprites.End();
        }
    }
}
