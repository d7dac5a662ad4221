/*
 * Checks SoundManager's music and repeating sounds through the real MediaPlayer, with the
 * SoundEnabled setting in the shared DataCollector deciding whether anything plays. Before each
 * test the constructor clears the save file, stops any music and reloads the music list.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Media;
using TalmeLix;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test repeats its own sound, since a sound started by another test may still play.
    /// </summary>
    public class SoundTests
    {
        private readonly SoundManager sound = SoundManager.Get();

        public SoundTests()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            File.Delete(TestGame.SaveFile);
            DataCollector.Get().LoadContent();
            // Stopping first lets a Stopped state be checked even if an earlier test left music
            // on.
            MediaPlayer.Stop();
            sound.LoadMusic("Content/Audio/MusicData.xml", new ContentManager(null) { RootDirectory = "Content" });
        }

        [Fact]
        public void MusicAndRepeatingSoundsStartOnlyWhileSoundEnabled()
        {
            DataCollector.Get().SetValue("SoundEnabled", false);
            sound.PlayMusic("Opus24");
            sound.RepeatSound("bounce1");
            Assert.Equal(MediaState.Stopped, MediaPlayer.State);
            Assert.False(sound.IsRepeatingSoundPlaying("bounce1"));

            DataCollector.Get().SetValue("SoundEnabled", true);
            sound.PlayMusic("Opus24");
            sound.RepeatSound("bounce1");
            Assert.Equal(MediaState.Playing, MediaPlayer.State);
            Assert.True(sound.IsRepeatingSoundPlaying("bounce1"));
        }

        [Fact]
        public void RepeatSoundDoesNotRestartSoundStillPlaying()
        {
            DataCollector.Get().SetValue("SoundEnabled", true);

            sound.RepeatSound("skid");
            // With two 300 ms waits, the sound must be over 600 ms after the first call; a restart
            // by the second call would keep it playing past then.
            Thread.Sleep(300);
            sound.RepeatSound("skid");
            Assert.True(sound.IsRepeatingSoundPlaying("skid"));
            Thread.Sleep(300);

            Assert.False(sound.IsRepeatingSoundPlaying("skid"));
        }

        [Fact]
        public void UpdateStopsMusicAndRepeatingSoundsOnceSoundDisabled()
        {
            DataCollector.Get().SetValue("SoundEnabled", true);
            sound.PlayMusic("Opus22");
            sound.RepeatSound("crash1");

            // Update, passed null, stops nothing while sound is still enabled.
            sound.Update(null);
            Assert.Equal(MediaState.Playing, MediaPlayer.State);
            Assert.True(sound.IsRepeatingSoundPlaying("crash1"));

            DataCollector.Get().SetValue("SoundEnabled", false);
            // Turning the setting off stops nothing by itself; the next Update stops both the
            // music and the repeating sound.
            sound.Update(null);
            Assert.Equal(MediaState.Stopped, MediaPlayer.State);
            Assert.False(sound.IsRepeatingSoundPlaying("crash1"));
        }
    }
}
