// Stand-in for XNA 3.1's ContentManager (Microsoft.Xna.Framework.Content) and StorageContainer
// (Microsoft.Xna.Framework.Storage), written from the game's calls. Assets are read from
// RootDirectory/asset: textures from .png, fonts from XNA's .spritefont descriptions drawn with a
// System.Drawing font, sounds and songs from .wav. Effects are holders of named parameters and
// read no file.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;

namespace Microsoft.Xna.Framework.Content
{
    public class ContentManager
    {
        private readonly Dictionary<string, object> loaded = new Dictionary<string, object>();

        public string RootDirectory { get; set; }

        public ContentManager(IServiceProvider serviceProvider)
        {
            RootDirectory = "";
        }

        /// <summary>
        /// Each asset is read once and the same object is handed out afterwards.
        /// </summary>
        public T Load<T>(string assetName)
        {
            string path = Path.Combine(RootDirectory, assetName.Replace('\\', '/'));
            object asset;
            if (!loaded.TryGetValue(path, out asset))
            {
                asset = Read(typeof(T), path);
                loaded[path] = asset;
            }
            return (T)asset;
        }

        private static object Read(Type type, string path)
        {
            if (type == typeof(Effect))
            {
                return new Effect();
            }
            string file = path + (type == typeof(Texture2D) ? ".png" : type == typeof(SpriteFont) ? ".spritefont" : ".wav");
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("Content file not found: " + file, file);
            }
            if (type == typeof(Texture2D))
            {
                using (Bitmap bitmap = new Bitmap(file))
                {
                    return new Texture2D(bitmap.Clone(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), PixelFormat.Format32bppArgb));
                }
            }
            if (type == typeof(SpriteFont))
            {
                return ReadFont(file);
            }
            if (type == typeof(SoundEffect))
            {
                return new SoundEffect(file);
            }
            return new Song(file);
        }

        private static SpriteFont ReadFont(string file)
        {
            string name = "";
            float size = 12;
            XmlTextReader reader = new XmlTextReader(file);
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "FontName")
                {
                    name = reader.ReadElementContentAsString();
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == "Size")
                {
                    size = reader.ReadElementContentAsFloat();
                }
            }
            reader.Close();
            return new SpriteFont(new Font(name, size));
        }
    }
}

namespace Microsoft.Xna.Framework.Storage
{
    public static class StorageContainer
    {
        /// <summary>
        /// The folder the game's exe runs from.
        /// </summary>
        public static string TitleLocation { get { return AppDomain.CurrentDomain.BaseDirectory; } }
    }
}
