/*
 * Tests menu loading, layout, keyboard navigation, locking and drawing directly against
 * MenuManager and Menu, without a game loop. Each test writes menu XML through Load, opens a menu
 * with Open and steps it with Tap. Tap pairs a key-down update with a key-up update on the stub
 * Keyboard and clears its pressed set after each update. Keyboard and the managers are static
 * singletons, so the constructor resets them before every test.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TalmeLix;
using Xunit;

namespace Tests
{
    public class MenuTests
    {
        private readonly GraphicsDevice device;
        private readonly SpriteFont font;

        public MenuTests()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // Both sets are cleared: ReleaseAll alone would leave a key pressed in an earlier test
            // showing as down in the next GetState.
            Keyboard.ReleaseAll();
            Keyboard.EndFrame();
            File.Delete(TestGame.SaveFile);
            DataCollector.Get().LoadContent();
            device = new GraphicsDeviceManager(new Game()).GraphicsDevice;
            ContentManager content = new ContentManager(null) { RootDirectory = "Content" };
            font = content.Load<SpriteFont>("Tahoma8BorderFont");
            MenuManager.Get().LoadContent(content, device);
            MenuManager.Get().SetPreferredViewport(640, 360);
        }

        private static void Load(string xml)
        {
            string file = Path.GetTempFileName();
            // The fragment is wrapped in a single Menus root so that LoadMenus gets a complete
            // document.
            File.WriteAllText(file, "<Menus>" + xml + "</Menus>");
            MenuManager.Get().LoadMenus(file);
            File.Delete(file);
        }

        /// <summary>
        /// Opens the menu as the game does: Reset, then one frame with no key down.
        /// </summary>
        private static Menu Open(string name)
        {
            Menu menu = MenuManager.Get().GetMenu(name);
            menu.Reset();
            // Clearing the pressed set after this update keeps any earlier tap from reaching the
            // first Tap, since GetState reports pressed keys as down until EndFrame.
            menu.Update(null);
            Keyboard.EndFrame();
            return menu;
        }

        /// <summary>
        /// One frame with the key down, then one with it up; gives what the first frame chose.
        /// </summary>
        private static MenuItem Tap(Menu menu, Keys key)
        {
            Keyboard.SetKey((int)key, true);
            // Only this key-down update can choose. EndFrame then drops the key from the pressed
            // set, so the following update reads it as released and must return null; a single tap
            // therefore never chooses twice.
            MenuItem chosen = menu.Update(null);
            Keyboard.EndFrame();
            Keyboard.SetKey((int)key, false);
            Assert.Null(menu.Update(null));
            Keyboard.EndFrame();
            return chosen;
        }

        [Fact]
        public void LoadMenusReadsMenusItemsActionElementsImagesAndFrames()
        {
            Load("<Menu Name='Main' X='5' Y='6' Width='200' Height='100' DefaultAction='Break'>"
                + "<Item Text='Race' Action='SetBool' Data='Circuit:false' Description='Go' />"
                + "<ActionElement Action='MapSelect' Data='Lake' />"
                + "<Image X='3' Y='4' Asset='Menu\\WhiteMenu2' /></Menu>"
                + "<Frame Name='Box' X='10' Y='20' Width='100' Height='50' Text='Hello' />"
                + "<Menu Name='Other' />");

            Menu menu = MenuManager.Get().GetMenu("Main");
            Assert.Equal(new Rectangle(5, 6, 200, 100), menu.Rect);
            Assert.Equal("Break", menu.DefaultAction);
            MenuItem race = menu.GetItem(0);
            Assert.Equal("Race", race.Text);
            Assert.Equal("Go", race.Description);
            // An ActionElement adds its Action and Data to the item before it, so Race ends with
            // two actions and two datas in document order.
            Assert.Equal(new[] { "SetBool", "MapSelect" }, race.Actions);
            Assert.Equal(new[] { "Circuit:false", "Lake" }, race.Datas);
            // The Image element becomes item 1, and its GetSize rectangle is placed at the image's
            // X and Y.
            Assert.Equal(new Rectangle(3, 4, 48, 48), menu.GetItem(1).GetSize(font));
            Assert.Equal("Other", MenuManager.Get().GetMenu("Other").Name);
            Assert.Null(MenuManager.Get().GetMenu("Missing"));

            GUIFrame frame = MenuManager.Get().GetFrame("Box");
            Assert.Equal(new Rectangle(10, 20, 100, 50), frame.Rect);
            Assert.Equal("Hello", frame.DisplayText);
            Assert.Null(MenuManager.Get().GetFrame("Missing"));
        }

        [Fact]
        public void AutoSizeFitsItemsAndBordersAndCentresInPreferredViewport()
        {
            Load("<Menu Name='Auto' X='Center' Y='Center' Width='Auto' Height='Auto'>"
                + "<Image X='10' Y='5' Asset='Menu\\WhiteMenu2' />"
                + "<Item Text='A rather long line of text' /></Menu>");

            Menu menu = MenuManager.Get().GetMenu("Auto");
            Vector2 text = font.MeasureString("A rather long line of text");
            // Width is the widest child (the image ending at 10 + 48, or the text) plus a border
            // on each side. Height stacks the image bottom, 5 + 48, and one text line plus both
            // borders. The rect is centred with integer division, so a width of 201 gives X = (640
            // - 201) / 2 = 219.
            int width = Math.Max(10 + 48, (int)text.X) + 2 * menu.BorderWidth;
            int height = 5 + 48 + (int)text.Y + 2 * menu.BorderHeight;
            Assert.Equal(new Rectangle((640 - width) / 2, (360 - height) / 2, width, height), menu.Rect);
        }

        [Fact]
        public void ArrowsMoveOnlyOverSelectableItemsAndEnterOrAChoosesSelected()
        {
            Load("<Menu Name='Nav'>"
                + "<Item Text='Title' Select='None' />"
                + "<Item Text='One' />"
                + "<Item Text='Gap' Select='None' />"
                + "<Item Text='Two' />"
                + "<Item Text='Far' Select='5' />"
                + "<Item Text='Last' /></Menu>");
            // Open puts the cursor on One, the first item not marked Select='None', and Up from
            // there returns null and stays on One. Down then goes One, skipping Gap, to Two, then
            // Far, then Last, and stays on Last. Far's Select='5' still counts as selectable, and
            // Enter and A both return the selected item.
            Menu menu = Open("Nav");

            Assert.Equal("One", Tap(menu, Keys.Enter).Text);
            Assert.Null(Tap(menu, Keys.Up));
            Assert.Equal("One", Tap(menu, Keys.A).Text);
            Tap(menu, Keys.Down);
            Assert.Equal("Two", Tap(menu, Keys.Enter).Text);
            Tap(menu, Keys.Down);
            Assert.Equal("Far", Tap(menu, Keys.Enter).Text);
            Tap(menu, Keys.Down);
            Assert.Equal("Last", Tap(menu, Keys.Enter).Text);
            Tap(menu, Keys.Down);
            Assert.Equal("Last", Tap(menu, Keys.A).Text);
        }

        [Fact]
        public void LockedItemIsRefusedUntilItsFlagIsTrue()
        {
            Load("<Menu Name='Lock'><Item Text='Turbo' Action='Go' Lock='Expert' /></Menu>");
            Menu menu = Open("Lock");

            Assert.Null(Tap(menu, Keys.Enter));
            DataCollector.Get().SetValue("Expert", true);
            Assert.Equal("Go", Tap(menu, Keys.Enter).Actions[0]);
        }

        [Fact]
        public void LockedItemIsDrawnWithLockedSuffixWhileItsFlagIsFalse()
        {
            Load("<Menu Name='Lock'><Item Text='Turbo' Lock='Expert' /></Menu>");
            MenuItem item = MenuManager.Get().GetMenu("Lock").GetItem(0);

            // The same item is drawn before and after setting the flag. Text stays Turbo, yet the
            // locked drawing reaches over 20 pixels further right, so the lock marker is added
            // only when drawing.
            int locked = DrawnWidth(item);
            DataCollector.Get().SetValue("Expert", true);
            int unlocked = DrawnWidth(item);

            Assert.Equal("Turbo", item.Text);
            Assert.True(unlocked > 0);
            Assert.True(locked > unlocked + 20, "locked " + locked + ", unlocked " + unlocked);
        }

        /// <summary>
        /// The rightmost column the item's drawing reaches, drawn white on black.
        /// </summary>
        private int DrawnWidth(MenuItem item)
        {
            // Clearing a 300 by 30 target to black makes every non-black pixel part of the item's
            // drawing; anything past column 300 is clipped, so 300 is the largest width this can
            // report.
            RenderTarget2D target = new RenderTarget2D(device, 300, 30, 1, SurfaceFormat.Color);
            device.SetRenderTarget(0, target);
            device.Clear(Color.Black);
            SpriteBatch sprites = new SpriteBatch(device);
            sprites.Begin();
            item.Draw(sprites, font, Vector2.Zero, Color.White);
            sprites.End();
            device.SetRenderTarget(0, null);

            Color[] pixels = new Color[300 * 30];
            target.GetTexture().GetData(pixels);
            int right = 0;
            for (int i = 0; i < pixels.Length; i++)
            {
                if (!pixels[i].Equals(Color.Black))
                {
                    // Pixels are row-major, so i % 300 is the column, and adding 1 turns it into a
                    // width. A lit pixel at index 305 (row 1, column 5) gives at least 6, and an
                    // empty drawing gives 0.
                    right = Math.Max(right, i % 300 + 1);
                }
            }
            return right;
        }

        [Fact]
        public void EscapeOrBGivesDefaultActionOnlyWhenMenuHasOne()
        {
            Load("<Menu Name='Back' DefaultAction='Break'><Item Text='Stay' Action='Stay' /></Menu>"
                + "<Menu Name='NoBack'><Item Text='Stay' Action='Stay' /></Menu>");
            Menu back = Open("Back");
            Menu noBack = Open("NoBack");

            Assert.Equal("Break", Tap(back, Keys.Escape).Actions[0]);
            Assert.Equal("Break", Tap(back, Keys.B).Actions[0]);
            Assert.Null(Tap(noBack, Keys.Escape));
            Assert.Null(Tap(noBack, Keys.B));
        }

        [Fact]
        public void ResetSelectsFirstSelectableItemAndIgnoresKeyStillHeld()
        {
            Load("<Menu Name='Reset'><Item Text='Title' Select='None' />"
                + "<Item Text='One' /><Item Text='Two' /></Menu>");
            Menu menu = Open("Reset");
            Tap(menu, Keys.Down);

            // Enter is down across Reset, so the update right after Reset must ignore it. Once
            // Enter is released, the next Enter chooses One again, showing that Reset moved the
            // cursor back from Two.
            Keyboard.SetKey((int)Keys.Enter, true);
            menu.Reset();
            Assert.Null(menu.Update(null));
            Keyboard.EndFrame();
            Keyboard.SetKey((int)Keys.Enter, false);
            menu.Update(null);
            Keyboard.EndFrame();

            Assert.Equal("One", Tap(menu, Keys.Enter).Text);
        }
    }
}
