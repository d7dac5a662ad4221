// Stand-in for XNA 3.1's Game, GameTime and GraphicsDeviceManager (Microsoft.Xna.Framework),
// written from the game's calls. Run opens one Windows Forms window of the preferred back buffer
// size and steps Update and Draw on a 60 Hz timer with a fixed-step GameTime.
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework
{
    public enum PlayerIndex { One, Two, Three, Four }

    public class GameTime
    {
        public TimeSpan ElapsedGameTime { get; private set; }
        public TimeSpan TotalGameTime { get; private set; }

        public GameTime(TimeSpan elapsedGameTime, TimeSpan totalGameTime)
        {
            ElapsedGameTime = elapsedGameTime;
            TotalGameTime = totalGameTime;
        }
    }

    public class GraphicsDeviceManager
    {
        public int PreferredBackBufferWidth = 800;
        public int PreferredBackBufferHeight = 600;
        private GraphicsDevice device;

        public GraphicsDeviceManager(Game game)
        {
            game.GraphicsManager = this;
        }

        /// <summary>
        /// Made on first use with the preferred size; it draws into memory, so it needs no window.
        /// </summary>
        public GraphicsDevice GraphicsDevice
        {
            get
            {
                if (device == null)
                {
                    device = new GraphicsDevice(PreferredBackBufferWidth, PreferredBackBufferHeight);
                }
                return device;
            }
        }
    }

    public class Game
    {
        public static readonly TimeSpan Step = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 60);

        internal GraphicsDeviceManager GraphicsManager;
        private Form window;
        private Timer timer;
        private TimeSpan total = TimeSpan.Zero;

        public ContentManager Content { get; private set; }

        public Game()
        {
            Content = new ContentManager(null);
        }

        protected virtual void Initialize() { LoadContent(); }
        protected virtual void LoadContent() { }
        protected virtual void UnloadContent() { }
        protected virtual void Update(GameTime gameTime) { }
        protected virtual void Draw(GameTime gameTime) { }

        public void Run()
        {
            GraphicsDevice device = GraphicsManager.GraphicsDevice;
            Initialize();

            window = new GameWindow();
            window.Text = GetType().Name;
            window.ClientSize = new Size(device.BackBuffer.Width, device.BackBuffer.Height);
            window.Paint += (sender, e) => e.Graphics.DrawImageUnscaled(device.BackBuffer, 0, 0);
            window.KeyDown += (sender, e) => Keyboard.SetKey(e.KeyValue, true);
            window.KeyUp += (sender, e) => Keyboard.SetKey(e.KeyValue, false);
            window.Deactivate += (sender, e) => Keyboard.ReleaseAll();

            timer = new Timer();
            timer.Interval = 16;
            timer.Tick += (sender, e) => Tick(true);
            timer.Start();
            Application.Run(window);
            timer.Stop();
            UnloadContent();
        }

        /// <summary>
        /// One fixed step: Update, then Draw when asked and the window, if any, is still open.
        /// </summary>
        internal void Tick(bool draw)
        {
            total += Step;
            GameTime gameTime = new GameTime(Step, total);
            Update(gameTime);
            Keyboard.EndFrame();
            if (draw && (window == null || !window.IsDisposed))
            {
                Draw(gameTime);
                window?.Invalidate();
            }
        }

        public void Exit()
        {
            if (window != null)
            {
                timer.Stop();
                window.Close();
            }
        }

        private class GameWindow : Form
        {
            public GameWindow()
            {
                DoubleBuffered = true;
                FormBorderStyle = FormBorderStyle.FixedSingle;
                MaximizeBox = false;
            }

            // Arrow keys and Enter reach KeyDown instead of moving focus between controls.
            protected override bool IsInputKey(System.Windows.Forms.Keys keyData) { return true; }
            protected override bool ProcessDialogKey(System.Windows.Forms.Keys keyData) { return false; }
        }
    }
}
