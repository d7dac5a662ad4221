using System;
using System.IO;
using System.Linq;
using KartRacing;
using Microsoft.Xna.Framework.Input;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The game started as its Main starts it, but stepped frame by frame by the test, with keys
    /// pressed through the stand-in keyboard. The game's singletons are shared, so each start
    /// loads everything again from a clean save.
    /// </summary>
    class TestGame : KartRacingGame
    {
        public static string SaveFile { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Savegame.xml"); } }

        public static TestGame Start(bool keepSave = false)
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Keyboard.ReleaseAll();
            if (!keepSave)
            {
                File.Delete(SaveFile);
            }
            TestGame game = new TestGame();
            game.Initialize();
            game.Frame();
            return game;
        }

        /// <summary>
        /// Chooses players as player select stores them, then a single race on the track file from
        /// the main menu, and waits out the countdown when asked.
        /// </summary>
        public static TestGame StartRace(string track, bool skipCountdown, params string[] players)
        {
            TestGame game = Start();
            for (int i = 0; i < players.Length; i++)
            {
                TalmeLix.DataCollector.Get().SetValue("Player" + (i + 1), players[i]);
            }
            TalmeLix.DataCollector.Get().SetValue("NumberOfPlayers", players.Length);
            game.Press(Keys.Enter);
            for (int i = 0; i < Array.IndexOf(Simulator.Get().TrackList, track); i++)
            {
                game.Press(Keys.Down);
            }
            game.Press(Keys.Enter);
            while (skipCountdown && StateManager.Get().State != StateManager.States.PLAYING)
            {
                game.Frame();
            }
            return game;
        }

        /// <summary>
        /// Runs, drawing every third frame, until every kart has finished and the leaderboard
        /// shows, then one frame more, as a player looks before pressing on. While the race runs,
        /// the karts hold ranks 1 to N.
        /// </summary>
        public void RunToLeaderboard()
        {
            for (int i = 0; i < 60 * 240 && StateManager.Get().State != StateManager.States.LEADERBOARD; i++)
            {
                bool racing = StateManager.Get().State == StateManager.States.PLAYING;
                Frame(i % 3 == 0);
                if (racing)
                {
                    Assert.Equal(Enumerable.Range(1, Simulator.Get().KartList.Count), Simulator.Get().KartList.Select(k => k.Rank).OrderBy(r => r));
                }
            }
            Assert.Equal(StateManager.States.LEADERBOARD, StateManager.Get().State);
            Frame();
        }

        public void Frame(bool draw = false)
        {
            Tick(draw);
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Frame();
            }
        }

        /// <summary>
        /// A key tap: down for one frame, then up for one.
        /// </summary>
        public void Press(Keys key)
        {
            Keyboard.SetKey((int)key, true);
            Frame(true);
            Keyboard.SetKey((int)key, false);
            Frame(true);
        }

        public void Hold(Keys key, bool down)
        {
            Keyboard.SetKey((int)key, down);
        }
    }
}
