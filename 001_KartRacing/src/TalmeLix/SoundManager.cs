using System.Collections.Generic;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Media;

namespace TalmeLix
{
    /// <summary>
    /// Plays music by the names in the music data file and sounds from the Audio folder by file
    /// name. While the setting SoundEnabled is false nothing plays.
    /// </summary>
    public class SoundManager
    {
        private static SoundManager Self;

        private ContentManager Content;
        private Dictionary<string, string> MusicAssets = new Dictionary<string, string>();
        private Dictionary<string, SoundEffectInstance> RepeatingSounds = new Dictionary<string, SoundEffectInstance>();

        private SoundManager() { }

        public static SoundManager Get()
        {
            if (Self == null)
            {
                Self = new SoundManager();
            }
            return Self;
        }

        private bool Enabled { get { return DataCollector.Get().GetBool("SoundEnabled"); } }

        /// <summary>
        /// Reads Music elements, each naming a piece of music and its content asset.
        /// </summary>
        public void LoadMusic(string filename, ContentManager content)
        {
            Content = content;
            XmlTextReader reader = new XmlTextReader(filename);
            reader.XmlResolver = null;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "Music")
                {
                    MusicAssets[reader.GetAttribute("Name")] = reader.GetAttribute("Asset");
                }
            }
            reader.Close();
        }

        /// <summary>
        /// Replaces the music playing, and repeats it.
        /// </summary>
        public void PlayMusic(string name)
        {
            if (!Enabled)
            {
                return;
            }
            MediaPlayer.IsRepeating = true;
            MediaPlayer.Play(Content.Load<Song>(MusicAssets[name]));
        }

        public void PlaySound(string name)
        {
            if (!Enabled)
            {
                return;
            }
            Content.Load<SoundEffect>("Audio\\" + name).Play();
        }

        /// <summary>
        /// Starts the sound unless it is still playing from an earlier call.
        /// </summary>
        public void RepeatSound(string name)
        {
            if (!Enabled || IsRepeatingSoundPlaying(name))
            {
                return;
            }
            SoundEffectInstance instance = Content.Load<SoundEffect>("Audio\\" + name).CreateInstance();
            instance.Play();
            RepeatingSounds[name] = instance;
        }

        public bool IsRepeatingSoundPlaying(string name)
        {
            SoundEffectInstance instance;
            return RepeatingSounds.TryGetValue(name, out instance) && instance.State == SoundState.Playing;
        }

        /// <summary>
        /// Once SoundEnabled is false, stops the music and every repeating sound.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            if (Enabled)
            {
                return;
            }
            MediaPlayer.Stop();
            foreach (SoundEffectInstance instance in RepeatingSounds.Values)
            {
                instance.Stop();
            }
        }
    }
}
