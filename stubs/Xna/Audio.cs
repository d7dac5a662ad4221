// Stand-in for XNA 3.1's audio (Microsoft.Xna.Framework.Audio and .Media), written from the
// game's calls. There is no sound device: playing only changes state, and a sound or song that
// plays stops after its WAV's length.
using System;
using System.Diagnostics;
using System.IO;

namespace Microsoft.Xna.Framework.Audio
{
    /// <summary>
    /// XNA 3.1 also has a Paused state; this stub has only Playing and Stopped.
    /// </summary>
    public enum SoundState { Playing, Stopped }

    public class SoundEffect
    {
        internal readonly TimeSpan Duration;

        internal SoundEffect(string file) { Duration = WaveLength(file); }

        public bool Play()
        {
            CreateInstance().Play();
            return true;
        }

        public SoundEffectInstance CreateInstance() { return new SoundEffectInstance(Duration); }

        /// <summary>
        /// The length of a RIFF WAVE file: its data chunk's size over the fmt chunk's byte rate.
        /// </summary>
        internal static TimeSpan WaveLength(string file)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
            {
                reader.ReadBytes(12);
                int byteRate = 1;
                while (true)
                {
                    string chunk = new string(reader.ReadChars(4));
                    int size = reader.ReadInt32();
                    if (chunk == "data")
                    {
                        return TimeSpan.FromSeconds((double)size / byteRate);
                    }
                    byte[] body = reader.ReadBytes(size + size % 2);
                    if (chunk == "fmt ")
                    {
                        byteRate = BitConverter.ToInt32(body, 8);
                    }
                }
            }
        }
    }

    public class SoundEffectInstance
    {
        private readonly TimeSpan duration;
        private Stopwatch clock;

        internal SoundEffectInstance(TimeSpan length) { duration = length; }

        public void Play() { clock = Stopwatch.StartNew(); }
        public void Stop() { clock = null; }

        public SoundState State
        {
            get { return clock != null && clock.Elapsed < duration ? SoundState.Playing : SoundState.Stopped; }
        }
    }
}

namespace Microsoft.Xna.Framework.Media
{
    using Microsoft.Xna.Framework.Audio;

    /// <summary>
    /// XNA 3.1 also has Paused here; a song in this stub is only ever Stopped or Playing.
    /// </summary>
    public enum MediaState { Stopped, Playing }

    public class Song
    {
        internal readonly TimeSpan Duration;

        internal Song(string file) { Duration = SoundEffect.WaveLength(file); }
    }

    public static class MediaPlayer
    {
        private static Song current;
        private static Stopwatch clock;

        public static bool IsRepeating { get; set; }

        public static void Play(Song song)
        {
            current = song;
            clock = Stopwatch.StartNew();
        }

        public static void Stop() { current = null; }

        public static MediaState State
        {
            get { return current != null && (IsRepeating || clock.Elapsed < current.Duration) ? MediaState.Playing : MediaState.Stopped; }
        }
    }
}
