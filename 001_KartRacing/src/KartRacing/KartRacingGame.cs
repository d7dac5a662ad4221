using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using TalmeLix;




namespace KartRacing
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class KartRacingGame : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// Static fields give the whole game global access to these singletons.
        /// </summary>
        public static KartRacingGame Me;

        public static GraphicsDeviceManager Graphics;
        public static ContentManager ContentMan;
        /// <summary>
        /// Set at the start of every Update, so code that reads it before the first Update sees
        /// null.
        /// </summary>
        public static GameTime Time; //just stored in game for convenience
        public static Random Rand;

        public KartRacingGame()
        {
            Me = this;
            Graphics = new GraphicsDeviceManager(this);
           
            // RenderBridge is initialized here, after the graphics device manager exists but
            // before Initialize and LoadContent run.
            RenderBridge.Get().Initialize();

            Content.RootDirectory = "Content";


            Rand = new Random();
        }

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize()
        {
            // Content is only published for static use here. Code that reads ContentMan before
            // this point sees null.
            ContentMan = Content;
           
            base.Initialize();
        }

        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent()
        {
            DataCollector data = DataCollector.Get();
            data.LoadContent();
            // Sound is switched on at every launch, overriding whatever the data collector loaded.
            data.SetValue("SoundEnabled", true);
            
            

            // Kart and render data are loaded from the collector before the simulator and states
            // initialize, which may depend on them.
            Kart.InitData(data);
            RenderBridge.InitData(data);

            TalmeLix.SoundManager.Get().LoadMusic("Content\\Audio\\MusicData.xml", Content);

            Simulator.Get().Initialize();
            StateManager.Get().Initialize();
            Renderer.Get().Initialize();

            // Runs after the Renderer is initialized.
            RenderBridge.Get().LoadContent();

            SoundManager.Get().PlayMusic("Opus24");
        }

        /// <summary>
        /// UnloadContent will be called once per game and is the place to unload
        /// all content.
        /// </summary>
        protected override void UnloadContent()
        {
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime)
        {
            Time = gameTime;
            
            // All game logic runs through the state manager.
            StateManager.Get().Update();
            
           

            base.Update(gameTime);
        }

        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Draw(GameTime gameTime)
        {
            StateManager.Get().Draw();
            base.Draw(gameTime);
        }
    }
}
