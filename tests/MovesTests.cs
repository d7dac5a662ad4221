/*
 * Checks kart moves, trail slipstream and computer-kart choices by starting races through
 * TestGame, placing karts by hand and tapping number keys. Player and Other are the first two
 * karts of the shared Simulator, and Count tallies its thing list by Type string, so a move is
 * judged by the thing it leaves behind. Karma is set directly to make a move affordable or not.
 */
using System;
using System.Linq;
using KartRacing;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Tests
{
    public class MovesTests
    {
        /// <summary>
        /// Index 0 is the kart for the first name given to StartRace, so in the computer-kart tests
        /// it is the computer.
        /// </summary>
        static Kart Player { get { return Simulator.Get().KartList[0]; } }
        static Kart Other { get { return Simulator.Get().KartList[1]; } }

        static int Count(string type)
        {
            // Type strings must match exactly and differ in form, such as "Fireball" and
            // "KartRacing.ShieldThing".
            return Simulator.Get().ThingList.Count(t => t.Type == type);
        }

        /// <summary>
        /// Player 1 drives; player 2, a second human with no pad, stands still where it is put.
        /// </summary>
        static TestGame Duel(Vector2 otherOffset)
        {
            TestGame game = TestGame.StartRace("oval.xml", true, "Human", "Human");
            // The offsets used below are: (0, 20) keeps Other clear, (4, 0) puts it in a
            // fireball's path, and (0, 1.5) puts it beside the player.
            Other.Position = Player.Position + otherOffset;
            Other.InitPositionBuffer();
            return game;
        }

        [Fact]
        public void MovesCostKarmaAndAreRefusedWithoutIt()
        {
            TestGame game = Duel(new Vector2(0, 20));
            Player.Karma = 0;
            game.Press(Keys.D1);
            game.Press(Keys.D2);
            Assert.Equal(0, Count("Fireball") + Count("KartRacing.ShieldThing"));

            // 2.5 karma pays for the fireball and the shield and leaves 0.5 to 0.6, so the pair
            // costs about 2.
            Player.Karma = 2.5f;
            game.Press(Keys.D1);
            Assert.Equal(1, Count("Fireball"));
            game.Press(Keys.D2);
            Assert.Equal(1, Count("KartRacing.ShieldThing"));
            Assert.InRange(Player.Karma, 0.5f, 0.6f);
            // A second shield press while one is up adds no shield and takes no karma.
            game.Press(Keys.D2);
            Assert.Equal(1, Count("KartRacing.ShieldThing"));
            Assert.InRange(Player.Karma, 0.5f, 0.6f);

            Player.Karma = 2.5f;
            game.Press(Keys.D3);
            game.Press(Keys.D4);
            Assert.Equal(1, Count("BumpLeft"));
            Assert.Equal(1, Count("BumpRight"));
            Assert.InRange(Player.Karma, 0.5f, 0.6f);
        }

        [Fact]
        public void AFireballWipesOutTheKartItHitsUnlessItIsShielded()
        {
            TestGame game = Duel(new Vector2(4, 0));
            Player.Karma = 1;
            game.Press(Keys.D1);
            game.Frames(10);
            Assert.True(Other.IsWiping);
            Assert.Equal(0, Count("Fireball"));
            Assert.Equal(1, Count("Poof"));

            game = Duel(new Vector2(4, 0));
            Other.Karma = 1;
            // Other has no keys, so its first move is activated directly; the asserts expect it to
            // shield Other while the fireball is still used up.
            Other.MoveList[0].Activate();
            Player.Karma = 1;
            game.Press(Keys.D1);
            game.Frames(10);
            Assert.False(Other.IsWiping);
            Assert.Equal(0, Count("Fireball"));
        }

        [Fact]
        public void ASideSwipeWipesOutAKartBesideIt()
        {
            TestGame game = Duel(new Vector2(0, 1.5f));
            Player.Karma = 1;
            // The check follows the tap's two frames: the kart 1.5 away is wiped and the swiping
            // kart is not.
            game.Press(Keys.D4);
            Assert.True(Other.IsWiping);
            Assert.False(Player.IsWiping);
        }

        [Fact]
        public void TheTrailOfAKartRankedNoWorseGivesGripAndAGlow()
        {
            TestGame game = Duel(new Vector2(0, 20));
            Vector2 start = Player.Position;
            game.Hold(Keys.Up, true);
            game.Frames(60);
            game.Hold(Keys.Up, false);

            // Six units past the start lies on the trail the player laid over 60 frames, while
            // Other is still ranked behind.
            Other.Position = start + new Vector2(6, 0);
            Other.InitPositionBuffer();
            game.Frame();
            Assert.Equal(2, Other.Rank);
            Assert.Equal(Kart.TrailBoost, Other.CurrentTrailBoost);
            // Traction is the track's friction at Other plus FrictionBoost × TrailBoost, compared
            // to three decimal places.
            Assert.Equal(Simulator.Get().CurrentTrack.Friction(Other.Position) + Kart.FrictionBoost * Kart.TrailBoost, Other.ProvidedTraction, 3);
            Assert.Equal("Glow", Other.GlowEffect.Type);

            // An extra lap makes Other the leader; two frames on, the lower-ranked player's trail
            // gives no boost.
            Other.Lap = Player.Lap + 1;
            game.Frames(2);
            Assert.Equal(1, Other.Rank);
            Assert.Equal(0, Other.CurrentTrailBoost);
        }

        [Fact]
        public void OnlyTheTrailStillLaidGivesSlipstreamAfterItWrapsAround()
        {
            TestGame.StartRace("oval.xml", true, "Human", "None");
            Trail trail = Player.Trailer;
            // Maps arc length onto a circle of radius 40 about (64, 64), so a lap is 2π·40 ≈ 251
            // and each 2.5 step turns about 3.6 degrees.
            Func<float, Vector2> onCircle = arc => new Vector2(64 + 40 * (float)Math.Cos(arc / 40), 64 + 40 * (float)Math.Sin(arc / 40));
            trail.Reset();
            Player.Position = onCircle(0);
            trail.SetStartingPos(Player);
            int laid = Trail.NumberOfChunks * Trail.SegmentsPerChunk + 5;
            for (int i = 1; i <= laid; i++)
            {
                Player.Position = onCircle(i * 2.5f);
                trail.Update(Player);
            }

            // One lap is about 251 long; the trail behind the kart reaches back to arc 25 of the
            // first lap, so the kart's first 25 are gone.
            Vector2 behind = onCircle(laid * 2.5f - 10);
            Vector2 gone = onCircle(20);
            // Both probes use twice the kart's radius; behind is four steps (10 of arc) back from
            // the kart, and gone is at arc 20 of the first lap.
            Assert.True(trail.Pick(ref behind, Player.Radius * 2));
            Assert.False(trail.Pick(ref gone, Player.Radius * 2));
        }

        [Fact]
        public void AComputerKartFarBehindTheLeaderSavesItsKarma()
        {
            TestGame game = TestGame.StartRace("oval.xml", true, "Computer", "Human", "Human");
            Kart computer = Player;
            Track track = Simulator.Get().CurrentTrack;
            // Finds the first drivable cell, scanning by columns, whose distance to finish is
            // within 3 of the one asked for.
            Func<float, Vector2> cellAt = distance => RaceTests.CellBeside(c => Math.Abs(track.DistanceToFinish[(int)c.X, (int)c.Y] - distance) < 3, Vector2.Zero);
            computer.Position = cellAt(140);
            computer.InitPositionBuffer();
            Other.Position = cellAt(40);
            Other.InitPositionBuffer();
            Kart ahead = Simulator.Get().KartList[2];
            // At 140 from the finish against Other's 40, the computer is far behind the leader,
            // yet a kart sits 5 ahead of it, the range at which the next test's computer fires.
            ahead.Position = computer.Position + computer.Direction * 5;
            ahead.InitPositionBuffer();
            game.Frame();
            Assert.Equal(1, Other.Rank);

            computer.Karma = 1;
            game.Frame();
            Assert.Equal(0, Count("Fireball"));
        }

        [Fact]
        public void AComputerKartBacksOutWhenStuckAndFiresAtAKartAhead()
        {
            TestGame game = TestGame.StartRace("oval.xml", true, "Computer", "Human");
            Kart computer = Player;
            Vector2 stuckAt = computer.Position;
            bool backedOut = false;
            for (int i = 0; i < 120; i++)
            {
                computer.Position = stuckAt;
                computer.Velocity = Vector2.Zero;
                game.Frame();
                // Records whether any of the 120 pinned frames had full brake and no gas.
                backedOut |= computer.Brake == 1 && computer.Gas == 0;
            }
            Assert.True(backedOut);

            computer.Karma = 1;
            Other.Position = computer.Position + computer.Direction * 5;
            game.Frame();
            Assert.Equal(1, Count("Fireball"));
            // One frame with karma 1 and Other 5 ahead is enough for the computer to fire, and the
            // fireball names it as owner.
            Assert.Same(computer, Simulator.Get().ThingList.First(t => t.Type == "Fireball").Owner);
        }
    }
}
