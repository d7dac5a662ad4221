using System;
using System.Linq;
using KartRacing;
using Microsoft.Xna.Framework.Input;
using TalmeLix;
using Xunit;
using Xunit.Abstractions;

namespace Tests
{
    public class RaceTests
    {
        private readonly ITestOutputHelper output;
        public RaceTests(ITestOutputHelper output) { this.output = output; }

        /// <summary>
        /// Starts a single race on the track file from the main menu, as a player does.
        /// </summary>
        static TestGame StartRace(string track, params string[] players)
        {
            TestGame game = TestGame.Start();
            for (int i = 0; i < players.Length; i++)
            {
                DataCollector.Get().SetValue("Player" + (i + 1), players[i]);
            }
            DataCollector.Get().SetValue("NumberOfPlayers", players.Length);
            game.Press(Keys.Enter);
            int index = Array.IndexOf(Simulator.Get().TrackList, track);
            for (int i = 0; i < index; i++)
            {
                game.Press(Keys.Down);
            }
            game.Press(Keys.Enter);
            return game;
        }

        [Theory]
        [InlineData("oval.xml")]
        [InlineData("lake.xml")]
        public void ComputerKartsFinishARace(string track)
        {
            DateTime t0 = DateTime.Now;
            TestGame game = StartRace(track, "Computer", "Computer", "Computer", "Computer");
            output.WriteLine("load " + (DateTime.Now - t0));
            int frames = 0;
            while (StateManager.Get().State != StateManager.States.LEADERBOARD && frames < 60 * 240)
            {
                game.Frame();
                frames++;
                if (frames % 600 == 0)
                {
                    output.WriteLine(frames + " " + string.Join(" | ", Simulator.Get().KartList.Select(k => $"L{k.Lap} R{k.Rank} ({k.Position.X:0.0},{k.Position.Y:0.0}) d{k.GetDistanceToFinish():0}")));
                }
            }
            output.WriteLine("frames " + frames + " " + (DateTime.Now - t0));
            Assert.Equal(StateManager.States.LEADERBOARD, StateManager.Get().State);
        }
    }
}
