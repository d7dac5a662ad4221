/*
 * Plays whole races and single-kart manoeuvres on the track files through TestGame, then checks
 * the state machine, leaderboard text, cached AI map and kart physics. CellBeside searches the
 * track grid for a drivable cell with a wanted neighbour, so tests can place a kart by a wall,
 * water or low grip without fixed coordinates; MovesTests uses it too. Track and karts come from
 * the shared Simulator singleton, which each race start reloads.
 */
using System;
using System.IO;
using System.Linq;
using KartRacing;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using TalmeLix;
using Xunit;

namespace Tests
{
    public class RaceTests
    {
        static Kart Player { get { return Simulator.Get().KartList[0]; } }
        static Track Track { get { return Simulator.Get().CurrentTrack; } }

        /// <summary>
        /// The centre of a drivable cell with a neighbour of the given kind one step along step.
        /// </summary>
        internal static Vector2 CellBeside(Func<Vector2, bool> kind, Vector2 step)
        {
            // Scans columns left to right, each top to bottom, keeping two cells from every edge,
            // so the first match in that order wins and a cell plus a unit step stays inside the
            // grid.
            for (int x = 2; x < Track.Width - 2; x++)
            {
                for (int y = 2; y < Track.Height - 2; y++)
                {
                    Vector2 cell = new Vector2(x + 0.5f, y + 0.5f);
                    if (Track.isDrivable(cell) && kind(cell + step))
                    {
                        return cell;
                    }
                }
            }
            throw new InvalidOperationException("no such cell");
        }

        [Theory]
        [InlineData("oval.xml", "Oval Speedway")]
        [InlineData("lake.xml", "Lakeside")]
        public void ComputerKartsRaceATrackToTheLeaderboard(string file, string name)
        {
            TestGame game = TestGame.StartRace(file, false, "Computer", "Computer", "Computer", "Computer");
            Assert.Equal(name, Track.TrackName);
            Assert.Equal(StateManager.States.RACE_BEGINNING, StateManager.Get().State);
            int countdown = 0;
            // Counts frames spent in RACE_BEGINNING; the window of 299 to 302 allows a frame or
            // two either side of 300.
            for (; StateManager.Get().State == StateManager.States.RACE_BEGINNING; countdown++)
            {
                game.Frame();
            }
            Assert.InRange(countdown, 299, 302);
            Assert.Equal(StateManager.States.PLAYING, StateManager.Get().State);

            game.RunToLeaderboard();

            // A finished kart's lap counter stands one past the track's lap count.
            Assert.All(Simulator.Get().KartList, k => Assert.True(k.IsFinishedRacing && k.Lap == Track.NumLaps + 1));
            Menu board = StateManager.Get().CurrentMenu;
            Assert.Equal("LeaderboardMenu", board.Name);
            for (int i = 0; i < 4; i++)
            {
                Kart kart = Simulator.Get().KartList[i];
                float time = kart.LapTimes[Track.NumLaps];
                // Each kart fills three items from item 1 (name, time, points), so Player 2 uses
                // items 4, 5 and 6.
                Assert.Equal("Player " + (i + 1), board.GetItem(1 + i * 3).Text);
                // Time reads minutes:seconds:milliseconds, each floored: 83.4567 becomes
                // "01:23:456".
                Assert.Equal(string.Format("{0:00}:{1:00}:{2:000}", Math.Floor(time / 60), Math.Floor(time % 60), Math.Floor((time % 60 - Math.Floor(time % 60)) * 1000)), board.GetItem(2 + i * 3).Text);
                // Points are 4 minus rank, never below 0: rank 1 scores 3 and rank 4 scores 0.
                Assert.Equal(Math.Max(0, 4 - kart.Rank).ToString(), board.GetItem(3 + i * 3).Text);
            }

            game.Press(Keys.Enter);
            Assert.Equal(StateManager.States.MAIN_MENU, StateManager.Get().State);
            Assert.Equal("MainMenu", StateManager.Get().CurrentMenu.Name);
        }

        [Fact]
        public void TheAIMapIsCachedBesideTheTrackAndAMismatchedCacheIsRebuilt()
        {
            TestGame.StartRace("oval.xml", false, "Computer");
            string cache = Path.Combine("Content", "Tracks", "oval.kartai");
            Assert.True(File.Exists(cache));
            Vector2[,] built = Track.BestDirectionArray;

            // Loading the map again reads the cache and must give the same directions.
            Simulator.Get().LoadMap("Content/Tracks/oval.xml");
            Assert.Equal(built.Cast<Vector2>(), Track.BestDirectionArray.Cast<Vector2>());

            using (BinaryWriter writer = new BinaryWriter(File.Open(cache, FileMode.Open)))
            {
                // Bytes 8 to 11 hold the header's third int, which is 0 in a valid cache as read
                // below; writing 5 makes the cache mismatch, so the load must rebuild the map and
                // rewrite a header of width, height, 0, 0.
                writer.Seek(8, SeekOrigin.Begin);
                writer.Write(5);
            }
            Simulator.Get().LoadMap("Content/Tracks/oval.xml");
            Assert.Equal(built.Cast<Vector2>(), Track.BestDirectionArray.Cast<Vector2>());
            using (BinaryReader reader = new BinaryReader(File.OpenRead(cache)))
            {
                Assert.Equal(new[] { Track.Width, Track.Height, 0, 0 }, new[] { reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32() });
            }
        }

        [Fact]
        public void TheHumanKartDrivesSteersBrakesReversesAndCountsLapsBothWays()
        {
            TestGame game = TestGame.StartRace("oval.xml", true, "Human", "None");
            Vector2 start = Player.Position;
            game.Hold(Keys.Up, true);
            game.Frames(30);
            // After 30 frames of gas the speed along the heading passes 3, and the kart has moved
            // more than 1 in X.
            Assert.True(Vector2.Dot(Player.Velocity, Player.Direction) > 3);
            Assert.True(Player.Position.X > start.X + 1);
            game.Frames(30);
            // Sixty frames of gas bring lap 1; reversing drops it to 0, and driving on restores
            // it. Each loop gives up after 600 frames.
            Assert.Equal(1, Player.Lap);

            game.Hold(Keys.Up, false);
            game.Hold(Keys.Down, true);
            for (int i = 0; i < 600 && Player.Lap == 1; i++)
            {
                game.Frame();
            }
            Assert.True(Player.InReverse);
            Assert.Equal(0, Player.Lap);

            game.Hold(Keys.Down, false);
            game.Hold(Keys.Up, true);
            for (int i = 0; i < 600 && Player.Lap == 0; i++)
            {
                game.Frame();
            }
            Assert.Equal(1, Player.Lap);
            // Only one lap time is kept although the kart crossed the line forward twice.
            Assert.Single(Player.LapTimes);

            float heading = Player.Rotation;
            game.Hold(Keys.Left, true);
            game.Frames(10);
            game.Hold(Keys.Left, false);
            game.Hold(Keys.Up, false);
            Assert.True(Player.Rotation < heading);
        }

        [Fact]
        public void LowGripMakesAKartSkid()
        {
            TestGame game = TestGame.StartRace("oval.xml", true, "Human", "None");
            // Enters the first drivable cell with friction under 1 at speed 15 along the heading;
            // 12 frames with gas and Left held must start a left skid.
            Player.Position = CellBeside(cell => Track.Friction(cell) < 1, Vector2.Zero);
            Player.InitPositionBuffer();
            Player.Velocity = Player.Direction * 15;
            game.Hold(Keys.Up, true);
            game.Hold(Keys.Left, true);
            game.Frames(12);
            game.Hold(Keys.Up, false);
            game.Hold(Keys.Left, false);
            Assert.True(Player.Sliding);
            Assert.Equal("fx_skiddingLeft", Player.TireEffect.Type);
        }

        [Fact]
        public void AKartBouncesOffAWall()
        {
            TestGame game = TestGame.StartRace("oval.xml", true, "Human", "None");
            // A drivable cell whose neighbour one step in negative Y is impassable; at 40 towards
            // it, two frames must send the kart back onto passable ground.
            Vector2 cell = CellBeside(c => !Track.isPassable(c), -Vector2.UnitY);
            Player.Position = cell;
            Player.Velocity = new Vector2(0, -40);
            game.Frames(2);
            Assert.True(Player.Velocity.Y > 0);
            Assert.True(Track.isPassable(Player.Position));
        }

        [Fact]
        public void AKartFallsIntoWaterAndRespawnsAsAGhost()
        {
            TestGame game = TestGame.StartRace("oval.xml", true, "Human", "None");
            // A shore cell with a hole one step in positive X; at 20 towards it the kart falls in
            // within 3 frames and leaves a Splash.
            Vector2 shore = CellBeside(Track.isHole, Vector2.UnitX);
            Player.Position = shore;
            Player.InitPositionBuffer();
            Player.Velocity = new Vector2(20, 0);
            game.Frames(3);
            Assert.True(Player.OutOfBounds);
            Assert.Contains(Simulator.Get().ThingList, t => t.Type == "Splash");

            // 93 frames after the fall began, the kart is back on the shore cell, still and a
            // massless ghost; 121 more frames end the ghost time.
            game.Frames(90);
            Assert.True(Player.Ghost);
            Assert.Equal(0, Player.Mass);
            Assert.Equal(shore, Player.Position);
            Assert.Equal(Vector2.Zero, Player.Velocity);

            game.Frames(121);
            Assert.False(Player.Ghost);
            Assert.Equal(1, Player.Mass);

            // The reset between circuit races brings a ghost or fallen kart back whole.
            Player.Position = shore;
            Player.Velocity = new Vector2(20, 0);
            // Repeating the 93 frames makes a ghost for Reset to restore, and after that 3 frames
            // give a fallen kart for it.
            game.Frames(93);
            Assert.True(Player.Ghost);
            Player.Reset();
            Assert.Equal(1, Player.Mass);
            Player.Position = shore;
            Player.Velocity = new Vector2(20, 0);
            game.Frames(3);
            Assert.True(Player.OutOfBounds);
            Player.Reset();
            Assert.False(Player.OutOfBounds);
        }
    }
}
