/*
 * Drives the main, player select, map and options menus by tapping keys and checks the settings
 * and state each choice leaves. Entries are reached by counting Down or Up presses, so the tests
 * depend on each menu's item order.
 */
using System.IO;
using System.Linq;
using KartRacing;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using TalmeLix;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        static Menu Current { get { return StateManager.Get().CurrentMenu; } }

        /// <summary>
        /// Each tap runs two frames.
        /// </summary>
        static void Press(TestGame game, Keys key, int times)
        {
            for (int i = 0; i < times; i++)
            {
                game.Press(key);
            }
        }

        [Fact]
        public void QuitSavesTheSettingsThatTheNextStartLoads()
        {
            TestGame game = TestGame.Start();
            Assert.Equal(StateManager.States.MAIN_MENU, StateManager.Get().State);
            Assert.Equal("MainMenu", Current.Name);
            Assert.Equal(MediaState.Playing, MediaPlayer.State);

            DataCollector.Get().SetValue("CurrentMap", "lake.xml");
            // The fourth entry below the top quits and writes the save file; the next start keeps
            // that file and must load the map set here.
            Press(game, Keys.Down, 4);
            game.Press(Keys.Enter);
            Assert.True(File.Exists(TestGame.SaveFile));

            TestGame.Start(true);
            Assert.Equal("lake.xml", DataCollector.Get().GetString("CurrentMap"));
            Assert.True(DataCollector.Get().GetBool("SoundEnabled"));
        }

        [Fact]
        public void PlayerSelectCyclesSlotsAndTheNextRaceHasThosePlayers()
        {
            TestGame game = TestGame.Start();
            Press(game, Keys.Down, 2);
            game.Press(Keys.Enter);
            Assert.Equal("PlayerSelectMenu", Current.Name);
            Assert.Same(MenuManager.Get().GetMenu("MainMenu"), Current.PreviousMenu);

            // Enter on the first slot cycles its text from Human to Computer to None and back to
            // Human.
            game.Press(Keys.Enter);
            Assert.Equal("Computer", Current.GetItem(2).Text);
            game.Press(Keys.Enter);
            Assert.Equal("None", Current.GetItem(2).Text);
            game.Press(Keys.Enter);
            Assert.Equal("Human", Current.GetItem(2).Text);
            // Four Downs move to the fifth slot, whose text is item 10, two items on per slot from
            // item 2.
            Press(game, Keys.Down, 4);
            Press(game, Keys.Enter, 2);
            Assert.Equal("Computer", Current.GetItem(10).Text);
            Press(game, Keys.Down, 4);
            game.Press(Keys.Enter);
            Assert.Equal("MainMenu", Current.Name);
            // Leaving for the main menu stores the player count and one name per slot.
            Assert.Equal(5, DataCollector.Get().GetInt("NumberOfPlayers"));
            Assert.Equal(new[] { "Human", "Computer", "Computer", "Computer", "Computer" },
                Enumerable.Range(1, 5).Select(i => DataCollector.Get().GetString("Player" + i)));

            // The main menu keeps its place on player select, two entries below the map entry at
            // the top.
            game.Press(Keys.Up);
            game.Press(Keys.Up);
            game.Press(Keys.Enter);
            Assert.Equal("MapMenu", Current.Name);
            Assert.Equal(Simulator.Get().TrackNames, Enumerable.Range(0, 2).Select(i => Current.GetItem(i).Text));
            game.Press(Keys.Enter);
            // A Human slot becomes a plain Kart and a Computer slot becomes an AIKart, in slot
            // order.
            Assert.Equal(new[] { typeof(Kart), typeof(AIKart), typeof(AIKart), typeof(AIKart), typeof(AIKart) },
                Simulator.Get().KartList.Select(k => k.GetType()));
        }

        [Fact]
        public void OptionsSetSettingsAndALockedItemIsRefusedUntilUnlocked()
        {
            TestGame game = TestGame.Start();
            Press(game, Keys.Down, 3);
            game.Press(Keys.Enter);
            Assert.Equal("OptionsMenu", Current.Name);

            Press(game, Keys.Down, 7);
            // TurnRate stays at 25 after this first Enter; only after Enter on the entry above
            // does this entry set 40.
            game.Press(Keys.Enter);
            Assert.Equal(25, Kart.TurnRate);
            game.Press(Keys.Up);
            game.Press(Keys.Enter);
            game.Press(Keys.Down);
            game.Press(Keys.Enter);
            Assert.Equal(40, Kart.TurnRate);

            Press(game, Keys.Up, 4);
            game.Press(Keys.Enter);
            Assert.Equal(8, DataCollector.Get().GetInt("NumberOfPlayers"));
            Press(game, Keys.Down, 2);
            game.Press(Keys.Enter);
            Assert.Equal(20, Kart.AccelRate);
            // TurnRate and AccelRate are static on Kart, so they are put back for later tests.
            Kart.TurnRate = 25;
            Kart.AccelRate = 15;

            Press(game, Keys.Up, 4);
            game.Press(Keys.Enter);
            // Four Ups reach an entry that turns the music off, and the entry above it turns the
            // music back on.
            Assert.Equal(MediaState.Stopped, MediaPlayer.State);
            game.Press(Keys.Up);
            game.Press(Keys.Enter);
            Assert.Equal(MediaState.Playing, MediaPlayer.State);

            game.Press(Keys.Escape);
            Assert.Equal("MainMenu", Current.Name);
        }
    }
}
