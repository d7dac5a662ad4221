/*
 * Keeps one lazily created Renderer whose SpriteBatch is built on the game's graphics device when
 * Initialize runs.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace KartRacing
{
    class Renderer
    {
        static Renderer me;
        /// <summary>
        /// Stays null until Initialize is called.
        /// </summary>
        public SpriteBatch Sprites;
        public static Renderer Get()
        {
            // First call creates the shared instance; later calls return that same one.
            if (me == null)
            {
                me = new Renderer();
            }
            
            return me;
        }

        public void Initialize()
        {
            Sprites = new SpriteBatch(KartRacingGame.Graphics.GraphicsDevice);
        }

        public void DrawSprite()
        {
        }
    }
}
