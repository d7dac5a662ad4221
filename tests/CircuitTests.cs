/*
 * Drives the whole game through TestGame's key and frame calls, then checks the outcome in the
 * shared singletons StateManager, Simulator, DataCollector, SoundManager and MediaPlayer. It
 * covers circuit scoring and the award ceremony, pausing, sound switching and track-type XML.
 */
using System.IO;
using System.Linq;
using KartRacing;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using TalmeLix;
using Xunit;

namespace Tests
{
    public class CircuitTests
    {
        [Fact]
        public void ACircuitRunsItsTracksInOrderAddsUpPointsAndEndsInTheAwardCeremony()
        {
            TestGame game = TestGame.Start();
            for (int i = 1; i <= 4; i++)
            {
                // All four seats are set to Computer and the count to 4 before any key is pressed;
                // the four-entry points and podium arithmetic below rely on that.
                DataCollector.Get().SetValue("Player" + i, "Computer");
            }
            DataCollector.Get().SetValue("NumberOfPlayers", 4);
            game.Press(Keys.Down);
            game.Press(Keys.Enter);
            Assert.Equal("CircuitMenu", StateManager.Get().CurrentMenu.Name);
            Assert.Equal("Grand Tour", StateManager.Get().CurrentMenu.GetItem(0).Text);
            game.Press(Keys.Enter);

            game.RunToLeaderboard();
            Assert.Equal("Oval Speedway", Simulator.Get().CurrentTrack.TrackName);
            // Race points are 4 - Rank for each kart, so Rank 1 scores 3 and Rank 4 scores 0.
            int[] firstPoints = Simulator.Get().KartList.Select(k => 4 - k.Rank).ToArray();
            game.Press(Keys.Enter);
            game.RunToLeaderboard();
            Assert.Equal("Lakeside", Simulator.Get().CurrentTrack.TrackName);
            // Second-race points are added to the first by list index, so the check assumes
            // KartList keeps the same kart order across both races; ranks 2 then 1 give 2 + 3 = 5
            // CircuitPoints.
            int[] points = Simulator.Get().KartList.Select((k, i) => firstPoints[i] + 4 - k.Rank).ToArray();
            Assert.Equal(points, Simulator.Get().KartList.Select(k => k.CircuitPoints));

            game.Press(Keys.Enter);
            Assert.Equal(StateManager.States.AWARDCEREMONY, StateManager.Get().State);
            // The podium is the kart indices sorted by total points, highest first, with ties
            // going to the lower index, cut to three. For example, points {5, 5, 2, 3} give 0, 1,
            // 3, expected as Player 1, Player 2 and Player 4 in award items 2, 4 and 6.
            int[] podium = Enumerable.Range(0, 4).OrderByDescending(i => points[i]).ThenBy(i => i).Take(3).ToArray();
            Menu awards = StateManager.Get().CurrentMenu;
            Assert.Equal(podium.Select(i => "Player " + (i + 1)), new[] { 2, 4, 6 }.Select(i => awards.GetItem(i).Text));

            // Holding Enter must not leave the ceremony within 30 frames, but must have left it by
            // 70.
            game.Hold(Keys.Enter, true);
            game.Frames(30);
            Assert.Equal(StateManager.States.AWARDCEREMONY, StateManager.Get().State);
            game.Frames(40);
            game.Hold(Keys.Enter, false);
            Assert.Equal(StateManager.States.MAIN_MENU, StateManager.Get().State);
        }

        [Fact]
        public void EscapePausesTheRaceWhichResumesOrGoesToTheMainMenu()
        {
            TestGame game = TestGame.StartRace("lake.xml", true, "Computer", "Computer");
            game.Press(Keys.Escape);
            Assert.Equal(StateManager.States.PAUSED, StateManager.Get().State);
            Assert.Equal("PauseMenu", StateManager.Get().CurrentMenu.Name);
            // Kart 0 must stay put through 30 paused frames and move within 5 frames of resuming.
            var position = Simulator.Get().KartList[0].Position;
            game.Frames(30);
            Assert.Equal(position, Simulator.Get().KartList[0].Position);

            game.Press(Keys.Enter);
            Assert.Equal(StateManager.States.PLAYING, StateManager.Get().State);
            game.Frames(5);
            Assert.NotEqual(position, Simulator.Get().KartList[0].Position);

            // Down moves off the pause menu's first entry, which resumes as the Enter above shows,
            // to the one that quits to MainMenu.
            game.Press(Keys.Escape);
            game.Press(Keys.Down);
            game.Press(Keys.Enter);
            Assert.Equal(StateManager.States.MAIN_MENU, StateManager.Get().State);
            Assert.Equal("MainMenu", StateManager.Get().CurrentMenu.Name);
        }

        [Fact]
        public void RaceSoundsPlayOnlyWhileSoundIsEnabled()
        {
            TestGame game = TestGame.StartRace("oval.xml", false, "Human", "Computer");
            game.Frame(true);
            Assert.True(SoundManager.Get().IsRepeatingSoundPlaying("countdown"));
            // Up is held only after 300 frames, and the sounds are checked after 60 frames of it;
            // the engine check uses whichever sound name the kart last asked for.
            game.Frames(300);
            game.Hold(Keys.Up, true);
            game.Frames(60);
            Kart player = Simulator.Get().KartList[0];
            Assert.True(SoundManager.Get().IsRepeatingSoundPlaying("road"));
            Assert.True(SoundManager.Get().IsRepeatingSoundPlaying(player.LastRequestedEngineSound));
            Assert.Equal(MediaState.Playing, MediaPlayer.State);

            // Turning SoundEnabled off mid-race must stop the music and the road loop within one
            // frame; the engine loop is checked after 60 more frames and the key release.
            DataCollector.Get().SetValue("SoundEnabled", false);
            game.Frame();
            Assert.Equal(MediaState.Stopped, MediaPlayer.State);
            Assert.False(SoundManager.Get().IsRepeatingSoundPlaying("road"));
            game.Frames(60);
            game.Hold(Keys.Up, false);
            Assert.False(SoundManager.Get().IsRepeatingSoundPlaying(player.LastRequestedEngineSound));
        }

        [Fact]
        public void TrackTypesAreSavedAndReadAndAnUnknownTypeFallsBackToTarmac()
        {
            TestGame.Start();
            // Deleting the file first means ReadXML sees only what SaveXML writes here: one road
            // named testtrack with white as its paint colour.
            File.Delete("Content/TrackTypes/test.xml");
            new TrackType().SaveXML("test");
            TrackType saved = TrackType.ReadXML("test");
            Road road = Assert.Single(saved.RoadTypes);
            Assert.Equal("testtrack", road.Name);
            Assert.Equal(Color.White, road.mspaint_color);

            // An unknown name keeps that name but takes tarmac's road names, including one flagged
            // as a hole.
            TrackType fallback = TrackType.ReadXML("nosuchtype");
            Assert.Equal("nosuchtype", fallback.Name);
            Assert.Equal(TrackType.ReadXML("tarmac").RoadTypes.Select(r => r.Name), fallback.RoadTypes.Select(r => r.Name));
            Assert.Contains(fallback.RoadTypes, r => r.Hole);
        }
    }
}
