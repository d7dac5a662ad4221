/*
 * Renders the kart game with XNA: each drawable player's view goes into its own 256x180 render
 * target, the targets are tiled into a 640x360 main target, and EndMainTarget stretches that onto
 * the 1280x720 back buffer. A view is built in layers: a ground effect pass, a scrolling sky strip
 * above the horizon, the textured flat track quad and kart trails. Camera-facing sprites for karts
 * and other things are then drawn far to near, followed by HUD gauges and the countdown. Sprite
 * sheets come from an XML list parsed into ThingMap, where sheet rows pick a viewing angle and
 * columns an animation frame. One instance from Get() holds all this state; LoadContent must run
 * before LoadMap, and until LoadMap runs a player's view shows only its lap and rank text. The
 * static Dest and Source rectangles are scratch space that nearly every draw method overwrites.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using TalmeLix;

namespace KartRacing
{
    /// <summary>
    /// Initialize sets the preferred back-buffer size, LoadContent creates device resources,
    /// LoadMap loads one track, and Draw or one of the full-screen Draw methods renders a frame.
    /// </summary>
    class RenderBridge
    {
        /// <summary>
        /// Back-buffer size; EndMainTarget stretches the main target to this, so 640x360 becomes
        /// exactly twice as large.
        /// </summary>
        public static int ViewWidth = 1280;
        public static int ViewHeight = 720;

        /// <summary>
        /// Size of MainRenderTarget, into which all player views and menus are composed.
        /// </summary>
        public static int LowResWidth = 640;
        public static int LowResHeight = 360;

        /// <summary>
        /// Chase camera: 8 units behind the kart and 2 units above the look-at point, which sits 1
        /// unit above the ground, so the eye is 3 units up. Up is negative Z throughout.
        /// </summary>
        public static float CamDistance = 8f;
        public static float CamHeight = 2;
        public static float CamTargetHeight = 1f;
        // Horizontal field of view in radians
        public static float CamFOVX = (float)Math.PI / 4;
        /// <summary>
        /// Vertical field of view, derived from CamFOVX in LoadContent; the projection and
        /// SetBackgroundHeight both depend on it.
        /// </summary>
        public float CamFOVY;

        /// <summary>
        /// Size of each player's render target; TargetScale multiplies it when the targets are
        /// tiled into the main target.
        /// </summary>
        public static int TargetWidth = 256;
        public static int TargetHeight = 180;
        public static float TargetScale = 1;

        public static float ThingAnimRate = 20f;

        /// <summary>
        /// Seconds GO! stays on screen once racing starts; CountDownFadeTimeLeft counts it down,
        /// and Reset restores both countdown fields.
        /// </summary>
        public static float CountDownFadeTime = 2.5f;
        public bool CountDownDraw = true;
        public float CountDownFadeTimeLeft = CountDownFadeTime;

        #region hud constants
        /// <summary>
        /// HUD positions are in render-target pixels; the image origins are pixel pivots inside the
        /// needle and gauge textures.
        /// </summary>
        private Vector2 StaticHUDLocation = new Vector2(0, 116);

        private Vector2 ScreenRadialNeedleOrigin1 = new Vector2(8, 176);
        private Vector2 ScreenRadialNeedleOrigin2 = new Vector2(248, 176);
        private Vector2 ImageRadialNeedleOrigin = new Vector2(3.5f, 61.5f);

        private Vector2 ScreenLinearNeedleOrigin = new Vector2(128, 176);
        private Vector2 ImageLinearNeedleOrigin = new Vector2(3.5f, 17.5f);
        private Vector2 LinearGaugeOrigin = new Vector2(64, 152);

        /// <summary>
        /// Half the travel of each linear needle, in pixels, when ProvidedTraction equals
        /// FrictionDisplayLimit.
        /// </summary>
        private float ScreenLinearNeedleWidth = 64;

        private Vector2 ImageRadialGaugueOrigin = new Vector2(8, 60);
        /// <summary>
        /// Traction value that maps to a full deflection of the linear gauge and its needles.
        /// </summary>
        private float FrictionDisplayLimit = 2f;

        /// <summary>
        /// Rebuilt twice in each DrawHUD call, once for each radial gauge.
        /// </summary>
        private Matrix RadialTransformationMatrix = Matrix.Identity;
        private Vector2 RadialHUDLocation1 = new Vector2(0, 116);
        private Vector2 RadialHUDLocation2 = new Vector2(192, 116);
        #endregion

        /// <summary>
        /// Rows the ground is taken to cover. The sky strip fills the remaining TargetHeight -
        /// BackgroundHeight rows at the top, and sprites whose base lies above that row are culled.
        /// Set by SetBackgroundHeight.
        /// </summary>
        public static int BackgroundHeight = 0;

        #region private members
        /// <summary>
        /// The single instance, created on the first Get call.
        /// </summary>
        private static RenderBridge me;

        /// <summary>
        /// One target per possible player, indexed by kart index.
        /// </summary>
        private RenderTarget2D[] RenderTargets;
        private RenderTarget2D MainRenderTarget;

        private Texture2D TrackTex;
        private Texture2D SkyTex;
        private Texture2D BackgroundTex;
        private Effect BackgroundEffect;
        private Effect GaugeEffect;
        private Texture2D TitleTex;

        private VertexPositionTexture[] TrackVerts;
        private int[] TrackIndices;
        private VertexDeclaration TrackDecl;
        private BasicEffect TrackEffect;

        /// <summary>
        /// Scratch arrays for DetermineDrawOrder: DrawOrder holds ThingList indices from far to
        /// near and DrawDistance holds their camera distances. They grow to ThingList.Count but
        /// never shrink.
        /// </summary>
        private int[] DrawOrder;
        private float[] DrawDistance;

        /// <summary>
        /// Camera of the view being drawn. UpdateViewMatrix rewrites View and CameraWorldPos for
        /// each player, so afterwards they hold the last player's camera.
        /// </summary>
        private Matrix View;
        private Matrix Projection;
        private Vector3 CameraWorldPos;

        private SpriteFont Font;

        /// <summary>
        /// Shared scratch rectangles. Each draw method sets what it needs before use, so nothing
        /// can rely on their values between calls.
        /// </summary>
        static private Rectangle Dest;
        static private Rectangle Source;

        /// <summary>
        /// Sprite sheet layout for each thing type, filled by LoadThings.
        /// </summary>
        private Dictionary<String, ThingParams> ThingMap;

        private Texture2D StaticHUD;
        private Texture2D LinearGauge;
        private Texture2D RadialGauge;
        private Texture2D LinearNeedle;
        private Texture2D RadialNeedle;
        private Effect RadialHUDEffect;
        #endregion

        /// <summary>
        /// Creates the instance lazily on the first call and returns that same instance afterwards.
        /// </summary>
        public static RenderBridge Get()
        {
            if (me == null)
            {
                me = new RenderBridge();
            }
            return me;
        }

        public static void InitData(DataCollector dC)
        {
        }

        /// <summary>
        /// Requests the back-buffer size and clears the scratch rectangles; it creates no GPU
        /// resources.
        /// </summary>
        public void Initialize()
        {
            KartRacingGame.Graphics.PreferredBackBufferWidth = ViewWidth;
            KartRacingGame.Graphics.PreferredBackBufferHeight = ViewHeight;

            Source = Rectangle.Empty;
            Dest = Rectangle.Empty;
        }

        public void LoadContent()
        {
            // CamFOVY is 2·atan(180/256 · tan(CamFOVX/2)), so the vertical angle matches the
            // target's aspect. With π/4: tan(π/8) ≈ 0.4142, times 0.7031 ≈ 0.2912, atan ≈ 0.2834,
            // giving about 0.567 rad. The projection uses that angle, aspect 256/180 and near/far
            // planes 1 and 512.
            Font = KartRacingGame.ContentMan.Load<SpriteFont>("Tunga12BorderFont");

            // Calculate the vertical field of view
            CamFOVY = 2 * (float)Math.Atan(TargetHeight * 1.0f / TargetWidth * Math.Tan(CamFOVX / 2));

            //create the projection matrix.
            Projection = Matrix.CreatePerspectiveFieldOfView(CamFOVY,
                (float)TargetWidth / (float)TargetHeight, 1.0f, 512);

            BackgroundEffect = KartRacingGame.ContentMan.Load<Effect>("Effects\\DistantGround");
            RadialHUDEffect = KartRacingGame.ContentMan.Load<Effect>("Effects\\HUDRadialGauge");
            GaugeEffect = KartRacingGame.ContentMan.Load<Effect>("Effects\\HUDGauge");

            // Loading the sheets here means ThingMap exists before any view or award screen is
            // drawn.
            LoadThings();

            // Four corners and two triangles of the flat track quad; LoadMap fills them in.
            TrackVerts = new VertexPositionTexture[4];
            TrackIndices = new int[6];
            
            TrackDecl = new VertexDeclaration(KartRacingGame.Graphics.GraphicsDevice,
                VertexPositionTexture.VertexElements);
            // Sets up the track effect to show the track texture. World, Projection and Texture
            // are set in LoadMap, and View is set in DrawTrack.
            TrackEffect = new BasicEffect(KartRacingGame.Graphics.GraphicsDevice, null);
            TrackEffect.AmbientLightColor = Vector3.One;
            TrackEffect.DiffuseColor = Vector3.Zero;
            TrackEffect.TextureEnabled = true;
            TrackEffect.EmissiveColor = Vector3.One;

            // One 256x180 target with a single mip level for each possible player, plus the
            // 640x360 main target.
            RenderTargets = new RenderTarget2D[Simulator.MaxPlayers];
            for (int i = 0; i < Simulator.MaxPlayers; i++ )
            {
                RenderTargets[i] = new RenderTarget2D(KartRacingGame.Graphics.GraphicsDevice,
                    TargetWidth, TargetHeight, 1, SurfaceFormat.Color);
            }
            MainRenderTarget = new RenderTarget2D(KartRacingGame.Graphics.GraphicsDevice,
                LowResWidth, LowResHeight, 1, SurfaceFormat.Color);

            StaticHUD = Utilities.BitmapToTex2D("Content\\HUD\\HUDStatic.png",
                KartRacingGame.Graphics.GraphicsDevice);
            LinearGauge = Utilities.BitmapToTex2D("Content\\HUD\\HUDLinear.png",
                KartRacingGame.Graphics.GraphicsDevice);
            RadialGauge = Utilities.BitmapToTex2D("Content\\HUD\\HUDRadial.png",
                KartRacingGame.Graphics.GraphicsDevice);
            LinearNeedle = Utilities.BitmapToTex2D("Content\\HUD\\HUDLinearNeedle.png",
                KartRacingGame.Graphics.GraphicsDevice);
            RadialNeedle = Utilities.BitmapToTex2D("Content\\HUD\\HUDRadialNeedle.png",
                KartRacingGame.Graphics.GraphicsDevice);

            TitleTex = Utilities.BitmapToTex2D("Content\\Title.png",
                KartRacingGame.Graphics.GraphicsDevice);
            // Default sky and ground textures; LoadMap disposes them and loads the track's own.
            SkyTex = Utilities.BitmapToTex2D("Content\\TrackTypes\\BasicSky.png",
                KartRacingGame.Graphics.GraphicsDevice);
            BackgroundTex = Utilities.BitmapToTex2D("Content\\TrackTypes\\grass.bmp",
                KartRacingGame.Graphics.GraphicsDevice);

            // Create new Camera and look at it
            Vector3 target = Vector3.Zero;
            // The initial camera looks along +X at the point (0, 0, -1) from (-8, 0, -3).
            // UpdateViewMatrix replaces it for each player before their view is drawn.
            target.Z = -CamTargetHeight;
            Vector3 camDirection = Vector3.UnitX;
            CameraWorldPos = target - camDirection * CamDistance - Vector3.UnitZ * CamHeight;
            View = Matrix.CreateLookAt(CameraWorldPos, target, -Vector3.UnitZ);

            // Must follow the CamFOVY computation above, which it reads.
            SetBackgroundHeight();

            // Sized to MaxPlayers at first; DetermineDrawOrder enlarges them when ThingList is
            // larger.
            DrawOrder = new int[Simulator.MaxPlayers];
            DrawDistance = new float[Simulator.MaxPlayers];
        }

        /// <summary>
        /// Reads Content\Things\ThingList.xml under the title folder and adds one ThingMap entry
        /// per thing element. An entry is added only when type, image, cellsWide, cellsHigh,
        /// originX and originY are all present; otherwise the element is skipped without error. A
        /// repeated type makes Dictionary.Add throw, and non-numeric cell or origin values make
        /// Convert throw.
        /// </summary>
        public void LoadThings()
        {
            ThingMap = new Dictionary<string, ThingParams>();

            String filename = Path.Combine(StorageContainer.TitleLocation,
                "Content\\Things\\ThingList.xml");
            XmlTextReader reader = new XmlTextReader(filename);
            // With no resolver, the reader does not fetch external DTDs or entities.
            reader.XmlResolver = null;

            // These locals keep the previous element's values, but they are used only after all
            // six attributes of the current element have been read.
            string type = "";
            int cw = 1;
            int ch = 1;
            string img = "";
            float ox = 0, oy = 0;

            while (true)
            {
                if (reader == null)
                {
                    break;
                }
                else if (!reader.Read())
                {
                    break;
                }
                else if(reader.NodeType == XmlNodeType.Element)
                {
                    if(reader.Name == "thing")
                    {
                        if (reader.MoveToAttribute("type"))
                        {
                            type = reader.Value;

                            if (reader.MoveToAttribute("image"))
                            {
                                img = reader.Value;

                                if (reader.MoveToAttribute("cellsWide"))
                                {
                                    cw = Convert.ToInt32(reader.Value);

                                    if (reader.MoveToAttribute("cellsHigh"))
                                    {
                                        ch = Convert.ToInt32(reader.Value);

                                        if (reader.MoveToAttribute("originX"))
                                        {
                                            ox = Convert.ToSingle(reader.Value);

                                            if (reader.MoveToAttribute("originY"))
                                            {
                                                oy = Convert.ToSingle(reader.Value);

                                                // The image path is passed exactly as written in the
                                                // XML.
                                                Texture2D tex = Utilities.BitmapToTex2D(img,
                                                    KartRacingGame.Graphics.GraphicsDevice);
                                                ThingMap.Add(type,
                                                    new ThingParams(tex, cw, ch, ox, oy));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            reader.Close();
        }

        /// <summary>
        /// Renders each drawable player's view into its own target, then tiles the views, centred,
        /// into the main target. The pause menu goes on top, and the whole image is presented by
        /// EndMainTarget.
        /// </summary>
        public void Draw()
        {
            //Draw Each Player's Screen
            for (int i = 0; i < Simulator.Get().NumDrawablePlayers; i++)
            {
                DrawTarget(i);
            }

            BeginMainTarget();

            GraphicsDevice gD = KartRacingGame.Graphics.GraphicsDevice;

            gD.Clear(Color.Black);

            Vector2 start = Vector2.Zero;
            // Example with 3 players at TargetScale 1: 640/256 gives 2 columns, rows = (3+1)/2 =
            // 2, and start = ((640-512)/2, (360-360)/2) = (64, 0), so player 2 lands at (64, 180).
            // With 1 player there is 1 column and 1 row, starting at (192, 90).
            int numDrawableCols = Math.Min(LowResWidth / (int)(TargetWidth * TargetScale),
                Simulator.Get().NumDrawablePlayers);
            int numDrawableRows =  (Simulator.Get().NumDrawablePlayers + 1)
                / (LowResWidth / (int)(TargetWidth * TargetScale));
            start.X = (LowResWidth - numDrawableCols * (int)(TargetWidth * TargetScale)) / 2f;
            start.Y = (LowResHeight - numDrawableRows * (int)(TargetHeight * TargetScale)) / 2f;

            for(int i = 0; i < Simulator.Get().NumDrawablePlayers; i++)
            {
                Dest.Width = (int)(TargetWidth * TargetScale);
                Dest.Height = (int)(TargetHeight * TargetScale);
                Dest.X = (int)start.X + (i % (int)(LowResWidth / Dest.Width)) * Dest.Width;
                Dest.Y = (int)start.Y + (i / (int)(LowResWidth / Dest.Width)) * Dest.Height;

                Renderer.Get().Sprites.Begin(SpriteBlendMode.None,
                    SpriteSortMode.Deferred, SaveStateMode.None);

                // Point magnification keeps the low-resolution pixels hard-edged when they are
                // scaled.
                KartRacingGame.Graphics.GraphicsDevice.SamplerStates[0
                    ].MagFilter = TextureFilter.None;

                Renderer.Get().Sprites.Draw(RenderTargets[i].GetTexture(),
                    Dest, Color.White);

                Renderer.Get().Sprites.End();
            }

            // The pause menu is drawn into the main target over the player views.
            if (StateManager.Get().State == StateManager.States.PAUSED)
            {
                StateManager.Get().CurrentMenu.Draw(KartRacingGame.Time);
            }

            EndMainTarget();

            // Toggled once per frame. DrawTarget draws ghost karts only while the flag is false,
            // so ghosts appear on alternate frames.
            Kart.GhostVisibleLastFrame = !Kart.GhostVisibleLastFrame;
        }

        /// <summary>
        /// Draws one player's view into RenderTargets[player]. With a track loaded, it layers
        /// ground, sky, track and trails, then sprites from far to near with alpha test, then lap
        /// times, HUD and countdown. The lap and rank text is drawn in every case, and the render
        /// target is reset to the back buffer at the end.
        /// </summary>
        private void DrawTarget(int player)
        {
            GraphicsDevice gD = KartRacingGame.Graphics.GraphicsDevice;

            gD.SetRenderTarget(0, RenderTargets[player]);
            gD.Clear(Color.DarkGray);

            Kart viewer = Simulator.Get().KartList[player];

            //if there is a track, draw the view with it.  Otherwise, do something else
            if (TrackTex != null)
            {
                // Must come first: the background, sky, track, trails and sprite placement all
                // read View or CameraWorldPos.
                UpdateViewMatrix(player);
                DrawBackground();
                DrawAboveHorizon(player);
                DrawTrack();
                DrawTrails();

                Renderer.Get().Sprites.Begin(SpriteBlendMode.None,
                    SpriteSortMode.Deferred, SaveStateMode.SaveState);
                gD.SamplerStates[0].MinFilter = TextureFilter.None;
                gD.SamplerStates[0].MagFilter = TextureFilter.None;
                gD.SamplerStates[0].MipFilter = TextureFilter.None;
                // Alpha test discards transparent sprite pixels even though the batch uses
                // SpriteBlendMode.None.
                gD.RenderState.AlphaTestEnable = true;
                #region for each thing
                // Sprites are drawn from far to near, so nearer things cover farther ones.
                DetermineDrawOrder();
                for (int i = 0; i < Simulator.Get().ThingList.Count; i++)
                {
                    BaseThing rendSubject = Simulator.Get().ThingList[DrawOrder[i]];

                    //check if the subject is a kart
                    if (rendSubject.GetType() == typeof(Kart) ||
                        rendSubject.GetType() == typeof(AIKart))
                    {
                        // Karts are looked up in ThingMap directly, while other things are drawn
                        // only when their type has an entry. A sprite whose base lies above the
                        // horizon gets an empty Dest and draws nothing.
                        Kart subject = rendSubject as Kart;
                        Dest = GetDestRect(viewer, subject);
                        Source = GetSourceRect(viewer, subject);

                        // Out-of-bounds karts are not drawn; ghosts draw only on frames where
                        // GhostVisibleLastFrame is false.
                        if (!subject.OutOfBounds)
                        {
                            if ((subject.Ghost && Kart.GhostVisibleLastFrame == false) ||
                                !subject.Ghost)
                            {
                               Renderer.Get().Sprites.Draw(ThingMap[subject.Type].Tex,
                                    Dest, Source, Color.White);
                            }
                        }
                    }
                    else
                    {
                        if (ThingMap.ContainsKey(rendSubject.Type))
                        {
                            Dest = GetDestRect(viewer, rendSubject);
                            Source = GetSourceRect(viewer, viewer.Rotation, rendSubject);

                            Renderer.Get().Sprites.Draw(ThingMap[rendSubject.Type].Tex,
                                                        Dest, Source, Color.White);
                        }
                    }
                }
                #endregion
                // Finished players see their per-lap times, drawn inside the same sprite batch.
                if (Simulator.Get().KartList[player].IsFinishedRacing)
                {
                    DrawLapTimes(player);
                }
                Renderer.Get().Sprites.End();
                // The HUD and countdown open their own batches, so they come after Sprites.End.
                DrawHUD(Simulator.Get().KartList[player]);
                if (CountDownDraw)
                {
                    DrawCountdownLights();
                }
            }

                // Lap and rank are drawn whether or not a track texture exists.
                Renderer.Get().Sprites.Begin();
                string text = "Lap "+Simulator.Get().KartList[player].NormalizedLap+"/"+Simulator.Get().CurrentTrack.NumLaps;
                Renderer.Get().Sprites.DrawString(Font, text, new Vector2(10, 10), Color.White);
                text = "Rank "+Simulator.Get().KartList[player].Rank+"/"+Simulator.Get().KartList.Count;
                Renderer.Get().Sprites.DrawString(Font, text, new Vector2(160, 10), Color.White);
                Renderer.Get().Sprites.End();

            gD.SetRenderTarget(0, null);
        }

        /// <summary>
        /// Prints race time, distance to finish, gas, steering and grid cell. It also points a
        /// half-size needle by turn, the angle from the kart's direction to the track's best
        /// direction at its cell. It calls DrawString and Draw without Begin, so the caller must
        /// have the batch open.
        /// </summary>
        private void DrawDebug(int player)
        {
            if (Simulator.Get().MainAIKart != null)
            {
                Vector2 pos = Simulator.Get().KartList[player].Position;
                Vector2 goal = Simulator.Get().CurrentTrack.BestDirectionArray[(int)pos.X,(int)pos.Y];
                Vector2 dir = Simulator.Get().KartList[player].Direction;
                // Difference of two headings in radians, not wrapped, so it can range over roughly
                // ±2π.
                float turn = (float)Math.Atan2(goal.Y, goal.X) - (float)Math.Atan2(dir.Y, dir.X);

                float t = Simulator.Get().RaceElapsed;
                String text = "Time: " + String.Format("{0:00}:{1:00}:{2:000}", Math.Floor(t / 60f), t % 60f, ((t % 60f) - Math.Floor(t % 60f)) * 1000d);
                Renderer.Get().Sprites.DrawString(Font, text, new Vector2(10, 30), Color.White);
                text = "Dist " + Simulator.Get().CurrentTrack.DistanceToFinish[(int)pos.X, (int)pos.Y];
                Renderer.Get().Sprites.DrawString(Font, text, new Vector2(160, 30), Color.White);
                text = "Gas " +
                    Simulator.Get().KartList[player].Gas;
                Renderer.Get().Sprites.DrawString(Font, text, new Vector2(5, 50), Color.White);
                text = "Turn " +
                    Simulator.Get().KartList[player].Steering;
                Renderer.Get().Sprites.DrawString(Font, text, new Vector2(160, 50), Color.White);
                text = String.Format("({0:0.},{1:0.})",
                    (int)Simulator.Get().KartList[player].Position.X,
                    (int)Simulator.Get().KartList[player].Position.Y);
                Renderer.Get().Sprites.DrawString(Font, text, new Vector2(160, 70), Color.White);

                Renderer.Get().Sprites.Draw(RadialNeedle, new Vector2(128, 90), null,
                    Color.White, turn, ImageRadialNeedleOrigin, .5f,
                    SpriteEffects.None, 0f);
            }
        }

        /// <summary>
        /// LapTimes holds cumulative times with entry 0 as the start, so each lap time is the
        /// difference between neighbouring entries. Lap i prints at y = 25 + 15i. For example,
        /// cumulative times 0, 40.25 and 115.5 give lap 1 = 00:40:250 and lap 2 = 01:15:250.
        /// </summary>
        private void DrawLapTimes(int player)
        {
            String line = null;

            float last = Simulator.Get().KartList[player].LapTimes[0];
            for (int i = 1; i < Simulator.Get().KartList[player].LapTimes.Count; i++)
            {
                float dif = Simulator.Get().KartList[player].LapTimes[i] - last;
                line = "Lap " + i + ": " + String.Format("{0:00}:{1:00}:{2:000}", Math.Floor(dif / 60f), dif % 60, ((dif % 60) - Math.Floor(dif % 60)) * 1000.0);
                Renderer.Get().Sprites.DrawString(Font, line, new Vector2(30, (i * 15) + 25), Color.White);
                last = Simulator.Get().KartList[player].LapTimes[i];
            }

        }

        /// <summary>
        /// Shows the kart with the most CircuitPoints. On a tie the lower index wins because the
        /// comparison is strict, and the printed number is the zero-based index. The winner's
        /// Position.X serves as its screen x: it moves left one pixel per call and wraps to 640
        /// after passing 0, so this changes the kart's simulated position.
        /// </summary>
        public void DrawAwardScreen()
        {
            BeginMainTarget();

            String text = "";

            Kart bestKart = Simulator.Get().KartList[0];
            int bestKartIndex = 0;

            DrawFullScreenBackground();
            DrawFullScreenAboveHorizon();

            for (int i = 1; i < Simulator.Get().KartList.Count; i++)
            {
                if (bestKart.CircuitPoints < Simulator.Get().KartList[i].CircuitPoints)
                {
                    bestKart = Simulator.Get().KartList[i];
                    bestKartIndex = i;
                }
            }
            text = string.Format("Player {0} Wins!!!", bestKartIndex);

            Vector2 start = Font.MeasureString(text);
            start.X = (LowResWidth - start.X) / 2;
            start.Y = (LowResHeight - start.Y) / 2;

            ThingParams kp = ThingMap["Kart"];
            bestKart.Position.X -= 1;
            if (bestKart.Position.X < 0)
            {
                bestKart.Position.X = LowResWidth;
            }
            Dest.X = (int)bestKart.Position.X;
            Dest.Y = LowResHeight * 2 / 3;
            Dest.Height = (int)(kp.CellHeight * TargetScale);
            Dest.Width = (int)(kp.CellWidth * TargetScale);
            // Uses the kart as its own viewer, with viewer rotation π, to choose the sheet row;
            // the column follows the animation clock.
            Source = GetSourceRect(bestKart, (float)Math.PI, bestKart);

            Renderer.Get().Sprites.Begin();

            KartRacingGame.Graphics.GraphicsDevice.SamplerStates[0
                    ].MinFilter = TextureFilter.None;
            KartRacingGame.Graphics.GraphicsDevice.SamplerStates[0
                ].MagFilter = TextureFilter.None;
            KartRacingGame.Graphics.GraphicsDevice.SamplerStates[0
                ].MipFilter = TextureFilter.None;

            Renderer.Get().Sprites.DrawString(Font, text, start, Color.White, 0,
                Vector2.Zero, TargetScale, SpriteEffects.None, 0);

            Renderer.Get().Sprites.Draw(ThingMap["Kart"].Tex, Dest, Source, Color.White);
            Renderer.Get().Sprites.End();

            EndMainTarget();
        }

        /// <summary>
        /// Uses the height of a dash string as the line height. The header sits four lines above
        /// centre, the rule three lines above, and row i at i - 2 lines from centre, with the time
        /// and points columns 150 and 330 pixels to the right.
        /// </summary>
        public void DrawLeaderBoard()
        {
            BeginMainTarget();

            String text = "";

            int lastLap = Simulator.Get().CurrentTrack.NumLaps;
            float time = 0;

            DrawFullScreenBackground();
            DrawFullScreenAboveHorizon();

            Vector2 start = Font.MeasureString("------------------------------------------------");
            start.X = (LowResWidth - start.X) / 2;

            Renderer.Get().Sprites.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.None);

            KartRacingGame.Graphics.GraphicsDevice.SamplerStates[0
                ].MinFilter = TextureFilter.None;
            KartRacingGame.Graphics.GraphicsDevice.SamplerStates[0
                ].MagFilter = TextureFilter.None;
            KartRacingGame.Graphics.GraphicsDevice.SamplerStates[0
                ].MipFilter = TextureFilter.None;

            text = "Player                Time                 Score";
            Renderer.Get().Sprites.DrawString(Font, text, new Vector2(start.X, -start.Y*4 + (LowResHeight / 2)), Color.White, 0,
                Vector2.Zero, TargetScale, SpriteEffects.None, 0);
            text = "---------------------------------------------";
            Renderer.Get().Sprites.DrawString(Font, text, new Vector2(start.X, -start.Y * 3 + (LowResHeight / 2)), Color.White, 0,
                Vector2.Zero, TargetScale, SpriteEffects.None, 0);

            for (int i = 0; i < Simulator.Get().KartList.Count; i++)
            {
                // Row i appears once StateChangeCountdown is below 2.5 + i, so higher rows show
                // while the countdown is still larger. At 3.0, rows 1 and up are shown.
                if (StateManager.Get().StateChangeCountdown - i < 2.5)
                {
                    // Index lastLap is NumLaps, the cumulative time at the finish. This needs
                    // NumLaps+1 entries, which means the kart has finished.
                    time = Simulator.Get().KartList[i].LapTimes[lastLap];
                    text = String.Format("Player {0}", i);
                    Renderer.Get().Sprites.DrawString(Font, text, new Vector2(start.X,
                        (i * start.Y) - start.Y * 2 + (LowResHeight / 2)), Color.White, 0,
                        Vector2.Zero, TargetScale, SpriteEffects.None, 0);
                    text = String.Format("{0:00}:{1:00}:{2:000}", Math.Floor(time / 60f), time % 60f, ((time % 60f) - Math.Floor(time % 60f)) * 1000d);
                    Renderer.Get().Sprites.DrawString(Font, text,
                        new Vector2(start.X + 150, (i * start.Y) - start.Y * 2 + (LowResHeight / 2)), Color.White, 0,
                        Vector2.Zero, TargetScale, SpriteEffects.None, 0);
                    text = String.Format("{0}", Simulator.Get().KartList[i].CircuitPoints);
                    Renderer.Get().Sprites.DrawString(Font, text,
                        new Vector2(start.X + 330, (i * start.Y) - start.Y * 2 + (LowResHeight / 2)), Color.White, 0,
                        Vector2.Zero, TargetScale, SpriteEffects.None, 0);
                }
            }

            Renderer.Get().Sprites.End();

            EndMainTarget();
        }

        /// <summary>
        /// Same menu drawing as DrawLoading, but over the title image.
        /// </summary>
        public void DrawMainMenu()
        {
            Get().BeginMainTarget();
            KartRacingGame.Graphics.GraphicsDevice.Clear(Color.Black);

            DrawFullScreenBackground();
            DrawFullScreenAboveHorizon();
            StateManager.Get().CurrentMenu.Draw(KartRacingGame.Time);

            Get().EndMainTarget();
        }

        public void DrawLoading()
        {
            BeginMainTarget();
            KartRacingGame.Graphics.GraphicsDevice.Clear(Color.Black);

            StateManager.Get().CurrentMenu.Draw(KartRacingGame.Time);

            EndMainTarget();
        }

        #region Private DrawMethods
        /// <summary>
        /// Draws the two-triangle track quad once per effect pass. Only View is set here; LoadMap
        /// sets World, Projection and Texture.
        /// </summary>
        private void DrawTrack()
        {
            TrackEffect.View = View;
            
            KartRacingGame.Graphics.GraphicsDevice.VertexDeclaration = TrackDecl;

            TrackEffect.Begin();
            // Loop over each pass in our effect
            foreach (EffectPass pass in TrackEffect.CurrentTechnique.Passes)
            {
                // Start each pass. Can you guess what this does? =)
                pass.Begin();

                // Point sampling keeps each map cell a hard-edged block.
                KartRacingGame.Graphics.GraphicsDevice.SamplerStates[0
                    ].MagFilter = TextureFilter.None;
                KartRacingGame.Graphics.GraphicsDevice.SamplerStates[0
                    ].MinFilter = TextureFilter.None;
                KartRacingGame.Graphics.GraphicsDevice.SamplerStates[0
                    ].MipFilter = TextureFilter.None;

                KartRacingGame.Graphics.GraphicsDevice.DrawUserIndexedPrimitives(
                    PrimitiveType.TriangleList, TrackVerts, 0,
                    4, TrackIndices, 0, 2);

                // Stop the current pass
                pass.End();
            }

            // Stop using this effect
            TrackEffect.End();
        }

        /// <summary>
        /// Draws each kart's trail chunks with the shared trail effect. The length parameters are
        /// set per kart, and inactive chunks are skipped.
        /// </summary>
        private void DrawTrails()
        {
            // Set the current world, view and projection matrices.
            Trail.TrailEffect.Parameters["World"].SetValue(Matrix.Identity);
            Trail.TrailEffect.Parameters["View"].SetValue(View);
            Trail.TrailEffect.Parameters["Projection"].SetValue(Projection);

            Trail t;
            foreach (Kart k in Simulator.Get().KartList)
            {
                t = k.Trailer;

                //how long the trail is
                Trail.TrailEffect.Parameters["TrailLength"].SetValue(Math.Min(k.Distance, Trail.MaxLength));
                //how far back the trail trails
                Trail.TrailEffect.Parameters["LeadDistance"].SetValue(k.Distance);

                // Begin the effect, and apply its first pass.
                Trail.TrailEffect.Begin();
                Trail.TrailEffect.CurrentTechnique.Passes[0].Begin();
                // Draw the custom model.
                foreach (Trail.Chunk c in k.Trailer.Chunks)
                {
                    if (c.Active)
                    {
                        // A full chunk has SegmentsPerChunk + 1 vertex pairs and two triangles per
                        // segment; with 16 segments that is 34 vertices and 32 triangles. The
                        // chunk being written draws only up to CurrentSegment + 1 segments, so
                        // CurrentSegment 3 gives 10 vertices and 8 triangles.
                        int verts = (Trail.SegmentsPerChunk + 1) * 2;
                        int tris = Trail.SegmentsPerChunk * 2;

                        if (c.Current)
                        {
                            verts = (t.CurrentSegment + 2) * 2;
                            tris = (t.CurrentSegment + 1) * 2;
                        }

                        KartRacingGame.Graphics.GraphicsDevice.DrawUserIndexedPrimitives(
                            PrimitiveType.TriangleList, c.VertexData, 0,
                            verts, Trail.TrailIndices, 0, tris);
                    }
                }

                // End the effect.
                Trail.TrailEffect.CurrentTechnique.Passes[0].End();
                Trail.TrailEffect.End();
            }
        }

        /// <summary>
        /// Draws the title image at the target's top-left corner.
        /// </summary>
        public void DrawFullScreenBackground()
        {
            Renderer.Get().Sprites.Begin();
            Renderer.Get().Sprites.Draw(TitleTex, Vector2.Zero, Color.White);
            Renderer.Get().Sprites.End();
        }

        /// <summary>
        /// Draws the ground texture across the whole target through the DistantGround effect. The
        /// effect is given the transposed view, the eye position and the tangents of the half field
        /// of view.
        /// </summary>
        private void DrawBackground()
        {
            BackgroundEffect.Parameters["InvView"
                ].SetValue(Matrix.Transpose(View));

            BackgroundEffect.Parameters["CameraPos"
                ].SetValue(CameraWorldPos);

            // For CreatePerspectiveFieldOfView, 1/M22 is tan(FOVY/2) and 1/M11 is the aspect ratio
            // times that. Here they are about 0.291 and 0.414, the latter equal to tan(CamFOVX/2).
            Vector2 camFOV = new Vector2(1/Projection.M11, 1/Projection.M22);
            BackgroundEffect.Parameters["CameraFOV"
            ].SetValue(camFOV);

            Dest.X = 0;
            Dest.Y = 0;
            Dest.Width = TargetWidth;
            Dest.Height = TargetHeight;

            Renderer.Get().Sprites.Begin(SpriteBlendMode.None,
                    SpriteSortMode.Deferred, SaveStateMode.None);
            BackgroundEffect.Begin();
            BackgroundEffect.CurrentTechnique.Passes[0].Begin();

            Renderer.Get().Sprites.Draw(BackgroundTex, Dest, Color.White);

            Renderer.Get().Sprites.End();
            BackgroundEffect.CurrentTechnique.Passes[0].End();
            BackgroundEffect.End();
        }

        /// <summary>
        /// BackgroundHeight = TargetHeight × (0.5 + minDist/2), where minDist =
        /// (CamHeight/CamDistance) / tan(CamFOVY/2). With the defaults, 0.25/0.2912 ≈ 0.859, so 180
        /// × 0.929 ≈ 167, leaving a 13-pixel sky strip.
        /// </summary>
        private void SetBackgroundHeight()
        {
            float minDist = (CamHeight / CamDistance) /
                (float)Math.Tan(CamFOVY / 2);

            BackgroundHeight = (int)(TargetHeight * (.5f + (minDist/2)));
        }

        /// <summary>
        /// Has no body, so the full-screen screens show only the title image beneath their text.
        /// </summary>
        public void DrawFullScreenAboveHorizon()
        {
        }

        /// <summary>
        /// Scrolls the sky strip with the camera heading, so one full turn moves it TargetWidth ×
        /// 2π / CamFOVX pixels, which is 2048 with the defaults; the texture width cancels out.
        /// Example: heading π/2 gives Dest.X = -512.
        /// </summary>
        private void DrawAboveHorizon(int playerIndex)
        {
            Kart player = Simulator.Get().KartList[playerIndex];

            Vector2 camDirVect;
            if (player.IsWiping)
            {
                camDirVect = player.WipeDirection;
            }
            else
            {
                camDirVect = player.Direction;
            }
            // The heading is wrapped into [0, 2π), so the offset is never positive.
            float camDir = (float)((Math.Atan2(camDirVect.Y, camDirVect.X) + 2 * Math.PI) % (float)(2 * Math.PI));

            Dest.X = -(int)((camDir / (2 * (float)Math.PI)) /
                (SkyTex.Width / ((TargetWidth * 2 * (float)Math.PI) / CamFOVX)) * SkyTex.Width);

            Dest.Y = 0;
            Dest.Width = SkyTex.Width;
            Dest.Height = TargetHeight - BackgroundHeight;

            Source = Rectangle.Empty;
            Source.Height = Dest.Height;
            Source.Width = SkyTex.Width;

            // Takes the bottom rows of the sky image, matching the strip height.
            Source.Y = SkyTex.Height - Dest.Height;

            Renderer.Get().Sprites.Begin();
            // Moves the first tile to start at or left of 0, then repeats it to the right until
            // the target width is covered.
            while(Dest.X>0)
            {
                Dest.X -= Dest.Width;
            }
            while (Dest.X < TargetWidth)
            { 
                Renderer.Get().Sprites.Draw(SkyTex, Dest, Source, Color.White);
                Dest.X += Dest.Width;
            }
            Renderer.Get().Sprites.End();
        }

        /// <summary>
        /// Draws the traction gauge, the karma and speed radial gauges, the static overlay and the
        /// needles. Each is drawn in its own SaveState batch, so device state changed for the HUD
        /// is restored at End.
        /// </summary>
        public void DrawHUD(Kart player)
        {
            SpriteBatch s = Renderer.Get().Sprites;
            GraphicsDevice gD = KartRacingGame.Graphics.GraphicsDevice;

            GaugeEffect.Parameters["centerPoint"].SetValue(.5f);
            // RequiredTraction 1 gives 0.25, and RequiredTraction equal to FrictionDisplayLimit
            // gives 0.5, the value passed as centerPoint.
            GaugeEffect.Parameters["transformedTraction"].SetValue(.5f * player.RequiredTraction / FrictionDisplayLimit);

            s.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, SaveStateMode.SaveState);
            GaugeEffect.Begin();
            GaugeEffect.CurrentTechnique.Passes[0].Begin();
            s.Draw(LinearGauge, LinearGaugeOrigin, Color.White);
            s.End();
            GaugeEffect.CurrentTechnique.Passes[0].End();
            GaugeEffect.End();

            // Both angles are clamped to π/2. Speed at half of GetTopSpeed gives π/4, and Karma at
            // or above MaxKarma gives π/2.
            float angleK = (float)Math.Min(Math.PI / 2, player.Karma / Kart.MaxKarma * (Math.PI / 2));
            float angleS = (float)Math.Min(Math.PI / 2, player.Velocity.Length() / Simulator.Get().GetTopSpeed() * (Math.PI / 2));

            // Shifts the gauge pivot (8, 60), as a fraction of the texture size, to the origin
            // before the rotation by the gauge angle is applied.
            Matrix rotOutTransformation = Matrix.CreateTranslation(ImageRadialGaugueOrigin.X/RadialGauge.Width*-1,ImageRadialGaugueOrigin.Y/RadialGauge.Height*-1,0);

            RadialTransformationMatrix = Matrix.Identity * rotOutTransformation * Matrix.CreateRotationZ(angleK);
            RadialHUDEffect.Parameters["TransformationMatrix"].SetValue(RadialTransformationMatrix);

            s.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, SaveStateMode.SaveState);
            RadialHUDEffect.Begin();
            RadialHUDEffect.CurrentTechnique.Passes[0].Begin();
            s.Draw(RadialGauge, RadialHUDLocation1, Color.White);
            s.End();
            RadialHUDEffect.CurrentTechnique.Passes[0].End();
            RadialHUDEffect.End();

            RadialTransformationMatrix = Matrix.Identity * rotOutTransformation * Matrix.CreateRotationZ(angleS);
            RadialHUDEffect.Parameters["TransformationMatrix"].SetValue(RadialTransformationMatrix);

            s.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, SaveStateMode.SaveState);
            RadialHUDEffect.Begin();
            RadialHUDEffect.CurrentTechnique.Passes[0].Begin();
            // The speed gauge reuses the radial image, mirrored, at the right-hand location.
            s.Draw(RadialGauge, RadialHUDLocation2, null, Color.White, 0, new Vector2(0, 0), 1.0f, SpriteEffects.FlipHorizontally, 0);
            s.End();
            RadialHUDEffect.CurrentTechnique.Passes[0].End();
            RadialHUDEffect.End();

            s.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, SaveStateMode.SaveState);
            gD.RenderState.AlphaBlendEnable = true;
            gD.RenderState.SourceBlend = Blend.SourceAlpha;
            gD.RenderState.DestinationBlend = Blend.InverseSourceAlpha;

            gD.SamplerStates[0
                ].MagFilter = TextureFilter.None;
            gD.SamplerStates[0
                ].MinFilter = TextureFilter.None;
            gD.SamplerStates[0
                ].MipFilter = TextureFilter.None;

            s.Draw(StaticHUD, StaticHUDLocation, Color.White);
            s.End();

            s.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, SaveStateMode.SaveState);
            gD.RenderState.AlphaBlendEnable = true;
            gD.RenderState.SourceBlend = Blend.SourceAlpha;
            gD.RenderState.DestinationBlend = Blend.InverseSourceAlpha;

            gD.SamplerStates[0
                ].MagFilter = TextureFilter.None;
            gD.SamplerStates[0
                ].MinFilter = TextureFilter.None;
            gD.SamplerStates[0
                ].MipFilter = TextureFilter.None;
            // The karma needle turns from π/2 toward 0 as karma rises; the speed needle turns the
            // opposite way from -π/2, mirroring the flipped gauge.
            s.Draw(RadialNeedle, ScreenRadialNeedleOrigin1, null, Color.White, (float)Math.PI / 2 - angleK, ImageRadialNeedleOrigin, 1.0f, SpriteEffects.None, 0);
            s.Draw(RadialNeedle, ScreenRadialNeedleOrigin2, null, Color.White, angleS-(float)Math.PI/2, ImageRadialNeedleOrigin, 1.0f, SpriteEffects.None, 0);
            // Two linear needles move apart symmetrically from x = 128; ProvidedTraction 1 puts
            // them 32 pixels either side.
            s.Draw(LinearNeedle, ScreenLinearNeedleOrigin + player.ProvidedTraction * ScreenLinearNeedleWidth * Vector2.UnitX / FrictionDisplayLimit,
                null, Color.White, 0, ImageLinearNeedleOrigin, 1.0f, SpriteEffects.None, 0);
            s.Draw(LinearNeedle, ScreenLinearNeedleOrigin - player.ProvidedTraction * ScreenLinearNeedleWidth * Vector2.UnitX / FrictionDisplayLimit,
                null, Color.White, 0, ImageLinearNeedleOrigin, 1.0f, SpriteEffects.None, 0);
            s.End();
        }

        /// <summary>
        /// Draws the countdown number centred on the target, or GO! once the state is PLAYING.
        /// </summary>
        public void DrawCountdownLights()
        {
            float t = StateManager.Get().StateChangeCountdown;
            float scale = 2.0f;
            // While the fractional part of the countdown is above 0.8, the digit is drawn at
            // triple size and the countdown sound is requested.
            if (t % 1 > .8f)
            {
                SoundManager.Get().RepeatSound("countdown");
                scale = 3;
            }
            // Adding 0.99 before truncating rounds most fractions up: 2.3 shows 3, while 2.0 shows
            // 2.
            string text = ((int)(t + .99f)).ToString();

            if (StateManager.Get().State == StateManager.States.PLAYING)
            {
                // Once PLAYING, GO! is shown until CountDownFadeTimeLeft, counted in seconds,
                // drops below zero. After that, CountDownDraw switches the countdown off until
                // Reset. The start sound is asked for on the first PLAYING frame only.
                if (CountDownFadeTimeLeft > CountDownFadeTime - .01f)
                {
                    SoundManager.Get().RepeatSound("countdown2");
                }
                text = "GO!";
                if (CountDownFadeTimeLeft < 0)
                {
                    CountDownDraw = false;
                }
                // Each drawn view calls this once a frame, so each takes its share of the frame.
                CountDownFadeTimeLeft -= (float)KartRacingGame.Time.ElapsedGameTime.TotalSeconds / Simulator.Get().NumDrawablePlayers;
            }
            Renderer.Get().Sprites.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, SaveStateMode.SaveState);
            KartRacingGame.Graphics.GraphicsDevice.SamplerStates[0
                    ].MinFilter = TextureFilter.None;
            KartRacingGame.Graphics.GraphicsDevice.SamplerStates[0
                ].MagFilter = TextureFilter.None;
            KartRacingGame.Graphics.GraphicsDevice.SamplerStates[0
                ].MipFilter = TextureFilter.None;
            KartRacingGame.Graphics.GraphicsDevice.RenderState.AlphaTestEnable = true;
            // Centred by measuring the text and multiplying its size by the scale.
            Renderer.Get().Sprites.DrawString(Font, text, new Vector2((TargetWidth - Font.MeasureString(text).X * scale) / 2, (TargetHeight - Font.MeasureString(text).Y * scale) / 2),
                Color.White, 0, new Vector2(0, 0), scale, SpriteEffects.None, 0);
            Renderer.Get().Sprites.End();
        }
        #endregion

        #region Private Helper Functions
        /// <summary>
        /// Places the camera behind the player along its facing, or along WipeDirection while
        /// wiping, looking at a point CamTargetHeight above the kart. Example: a kart at (10, 20)
        /// facing +X puts the eye at (2, 20, -3).
        /// </summary>
        private void UpdateViewMatrix(int playerIndex)
        {
            Kart player = Simulator.Get().KartList[playerIndex];

            // Create new Camera and look at it
            Vector3 target = Vector3.Zero;
            target.X = player.Position.X;
            target.Y = player.Position.Y;
            target.Z = -CamTargetHeight;
            Vector3 camDirection = Vector3.Zero;

            if (player.IsWiping)
            {
                camDirection.X = player.WipeDirection.X;
                camDirection.Y = player.WipeDirection.Y;
            }
            else
            {
                camDirection.X = player.Direction.X;
                camDirection.Y = player.Direction.Y;
            }
            CameraWorldPos = target - camDirection * CamDistance - Vector3.UnitZ * CamHeight;
            View = Matrix.CreateLookAt(CameraWorldPos, target, -Vector3.UnitZ);
        }

        /// <summary>
        /// Picks the kart's sheet row from the relative angle, using the subject's VisualRotation.
        /// The column is always 0. Cell size comes from the ThingMap entry for the viewer's type.
        /// </summary>
        private Rectangle GetSourceRect(Kart viewer, Kart subject)
        {
            ThingParams tp = ThingMap[viewer.Type];
            int cellOffset = GetRotationOffset(viewer, viewer.Rotation,
                subject, subject.VisualRotation);

            // Adding 2·CellsHigh before the modulo keeps the row in [0, CellsHigh).
            cellOffset = (cellOffset + 2*tp.CellsHigh) % tp.CellsHigh;

            Rectangle r = new Rectangle(0, cellOffset * tp.CellHeight,
                tp.CellWidth, tp.CellHeight);

            return r;
        }

        /// <summary>
        /// Projects two ground points, one Radius either side of the subject and perpendicular to
        /// the viewer's facing, and uses their screen distance as the sprite's width and height.
        /// The sprite is then raised so that the origin's share of the cell height sits on the
        /// ground point.
        /// </summary>
        private Rectangle GetDestRect(Kart viewer, BaseThing subject)
        {
            ThingParams tp = ThingMap[subject.Type];

            Rectangle r = Rectangle.Empty;

            Vector2 right = subject.Position;
            if (viewer.IsWiping)
            {
                right.X += viewer.WipeDirection.Y * subject.Radius;
                right.Y -= viewer.WipeDirection.X * subject.Radius;
            }
            else
            {
                right.X += viewer.Direction.Y * subject.Radius;
                right.Y -= viewer.Direction.X * subject.Radius;
            }
            right = GetScreenLocation(right);

            Vector2 left = subject.Position;
            if (viewer.IsWiping)
            {
                left.X -= viewer.WipeDirection.Y * subject.Radius;
                left.Y += viewer.WipeDirection.X * subject.Radius;
            }
            else
            {
                left.X -= viewer.Direction.Y * subject.Radius;
                left.Y += viewer.Direction.X * subject.Radius;
            }

            left = GetScreenLocation(left);

            // A base above the horizon row is culled with an empty rectangle, which draws nothing.
            if (right.Y < TargetHeight - BackgroundHeight)
            {
                return Rectangle.Empty;
            }
            
            r.X = (int)right.X;
            r.Width = (int)(left.X - right.X);
            r.Height = r.Width;
            // Example: Origin.Y 48 in a 64-pixel cell with width 20 puts the sprite's top 15
            // pixels above the ground point.
            r.Y = (int)(right.Y - (tp.Origin.Y / tp.CellHeight * r.Height));

            return r;
        }

        /// <summary>
        /// The column advances with the time since the subject was created, measured in cycles, and
        /// the row comes from the viewing angle.
        /// </summary>
        private Rectangle GetSourceRect(BaseThing viewer, float viewerRotation,
            BaseThing subject)
        {
            ThingParams subjectTp = ThingMap[subject.Type];
            
            double animTime = 
                (KartRacingGame.Time.TotalGameTime.TotalSeconds -
                subject.CreationTime) / subject.CycleLength;

            // Example: CellsWide 4, CycleLength 2 and 3 seconds since creation give animTime 1.5,
            // then 6 % 4, which is column 2.
            int cellColumn = (int)(animTime * subjectTp.CellsWide) %
                subjectTp.CellsWide;

            int cellRow = GetRotationOffset(viewer, viewerRotation,
                subject, subject.Rotation);

            Rectangle r = new Rectangle(cellColumn * subjectTp.CellWidth,
                cellRow * subjectTp.CellHeight,
                subjectTp.CellWidth, subjectTp.CellHeight);
            return r;
        }

        /// <summary>
        /// Returns the sheet row for how the subject looks from the viewer. It starts from the
        /// rotation difference in degrees, converted to radians, and corrects it by the angle
        /// between the viewer's facing and the line from the viewer's camera point to the subject.
        /// </summary>
        private int GetRotationOffset(BaseThing viewer, float viewerRotation,
            BaseThing subject, float subjectRotation)
        {
            ThingParams subjectTp = ThingMap[subject.Type];

            float relativeRotation =
               (subjectRotation - viewerRotation) * 2 * (float)Math.PI / 360;

            // The line starts CamDistance behind the viewer, where its camera sits.
            Vector2 forward = subject.Position - (viewer.Position -
                viewer.Direction * CamDistance);
            forward.Normalize();
            float clockwiseRot = Vector2.Dot(forward, viewer.Direction);
            // Clamped so Acos never receives a rounding overshoot above 1.
            clockwiseRot = Math.Min(clockwiseRot, 1f);
            // The sign of this 2D cross product tells which side of the facing the subject lies
            // on.
            float x = forward.X * -viewer.Direction.Y + forward.Y * viewer.Direction.X;
            if (x < 0)
            {
                relativeRotation += (float)Math.Acos(clockwiseRot);
            }
            else
            {
                relativeRotation -= (float)Math.Acos(clockwiseRot);
            }
            // Adding half a cell angle centres each row on its direction. Example with CellsHigh
            // 8: the cell angle is π/4, and a relative 30 degrees (0.524) plus π/8 (0.393) gives
            // 0.916, which is row 1.
            relativeRotation += 2 * (float)Math.PI / subjectTp.CellsHigh / 2;
            relativeRotation = (relativeRotation + 2 * (float)Math.PI) % (2 * (float)Math.PI);

            int cellRow = (int)(relativeRotation / (2 * (float)Math.PI / subjectTp.CellsHigh));

            // The extra 2·CellsHigh brings a negative row into range, and the modulo wraps a value
            // equal to CellsHigh back to 0.
            return (cellRow + 2 * subjectTp.CellsHigh) % subjectTp.CellsHigh;
        }

        /// <summary>
        /// Loads the current track's textures and sets up its geometry.
        /// </summary>
        public void LoadMap()
        {
            // Must run after LoadContent, which creates TrackVerts, TrackIndices, TrackEffect and
            // BackgroundEffect used here.
            Track track = Simulator.Get().CurrentTrack;

            // Without a high-res image, the texture is built texel by texel from the track's
            // colour grid, one texel per map cell.
            // The previous track's textures are released before they are replaced.
            if (TrackTex != null)
                TrackTex.Dispose();
            if (SkyTex != null)
                SkyTex.Dispose();
            if (BackgroundTex != null)
                BackgroundTex.Dispose();
            if (track.HighResImage != "")
            {
                TrackTex = Utilities.BitmapToTex2D("Content\\Tracks\\"+track.HighResImage,
                        KartRacingGame.Graphics.GraphicsDevice);
            }
            else
            {
                TrackTex = new Texture2D(KartRacingGame.Graphics.GraphicsDevice, track.Width, track.Height);
                Color[] tempData = new Color[track.Width * track.Height];
                for (int x = 0; x < track.Width; x++)
                {
                    for (int y = 0; y < track.Height; y++)
                    {
                        tempData[x + y * track.Width] = track.GetColor(x, y);
                    }
                }
                TrackTex.SetData(tempData);
            }
            SkyTex = Utilities.BitmapToTex2D("Content\\TrackTypes\\"+track.SkyFilename,
                        KartRacingGame.Graphics.GraphicsDevice);
            BackgroundTex = Utilities.BitmapToTex2D("Content\\TrackTypes\\"+track.GroundFilename,
                        KartRacingGame.Graphics.GraphicsDevice);
            // From here on, the ground effect samples the new ground texture.
            BackgroundEffect.Parameters["GroundTex"].SetValue(BackgroundTex);

            #region track geometry
            //Create a flat track
            //top left
            TrackVerts[0] = new VertexPositionTexture(
            new Vector3(0, 0, 0),
            new Vector2(0, 0));

            //top right
            TrackVerts[1] = new VertexPositionTexture(
            new Vector3(track.Width, 0, 0),
            new Vector2(1, 0));

            //bottom left
            TrackVerts[2] = new VertexPositionTexture(
            new Vector3(0, track.Height, 0),
            new Vector2(0, 1));

            //bottom right
            TrackVerts[3] = new VertexPositionTexture(
            new Vector3(track.Width, track.Height, 0),
            new Vector2(1, 1));
            #endregion
            #region wireframe indices
            //The first triangle
            TrackIndices[0] = 0;
            TrackIndices[1] = 1;
            TrackIndices[2] = 2;

            //The second triangle
            TrackIndices[3] = 2;
            TrackIndices[4] = 1;
            TrackIndices[5] = 3;
            #endregion

            // The quad spans Width by Height world units at z = 0 with UVs from 0 to 1, so one map
            // cell covers one world unit whatever the texture size.
            TrackEffect.Texture = TrackTex;

            TrackEffect.World = Matrix.Identity;
            // The projection from LoadContent is reused; View is set on each draw in DrawTrack.
            TrackEffect.Projection = Projection;
        }

        /// <summary>
        /// Turns a vector in the map's world into a vector in the renderTarget's coordinate system.
        /// </summary>
        /// <param name="mapLocation"></param>
        /// <returns></returns>
        private Vector2 GetScreenLocation(Vector2 mapLocation)
        {
            // The point is taken on the ground plane z = 0 with w = 1, so the perspective divide
            // below applies.
            Vector4 screenLoc = Vector4.Zero;
            screenLoc.X = mapLocation.X;
            screenLoc.Y = mapLocation.Y;
            screenLoc.W = 1;

            // Uses TrackEffect's View, which DrawTrack set for the current player before the
            // sprites are placed.
            screenLoc = Vector4.Transform(screenLoc, TrackEffect.View);
            screenLoc = Vector4.Transform(screenLoc, TrackEffect.Projection);
            screenLoc /= screenLoc.W;
            Vector2 val = mapLocation;
            // Converts normalised coordinates to pixels: x from -1 to 1 maps to 0 to 256, and y is
            // flipped, so (0, 0) becomes (128, 90).
            val.X = (screenLoc.X + 1) * TargetWidth / 2;
            val.Y = (-screenLoc.Y + 1) * TargetHeight / 2;

            return val;
        }

        /// <summary>
        /// fills in DrawOrder[] so that they are drawn in the order with which
        /// they are farthest from the camera First to Last
        /// </summary>
        private void DetermineDrawOrder()
        {
            // The arrays grow to fit ThingList and keep their larger size afterwards.
            if (Simulator.Get().ThingList.Count > DrawDistance.Length ||
                Simulator.Get().ThingList.Count > DrawOrder.Length)
            {
                DrawDistance = new float[Simulator.Get().ThingList.Count];
                DrawOrder = new int[Simulator.Get().ThingList.Count];
            }

            // Distances are measured from each thing on the ground plane to the 3D eye position.
            Vector3 relPos = new Vector3(Simulator.Get().ThingList[0].Position.X,
                     Simulator.Get().ThingList[0].Position.Y, 0);
            DrawDistance[0] = (relPos - CameraWorldPos).Length();
            DrawOrder[0] = 0;
            for (int i = 1; i < Simulator.Get().ThingList.Count; i++)
            {
                relPos.X = Simulator.Get().ThingList[i].Position.X;
                relPos.Y = Simulator.Get().ThingList[i].Position.Y;
                float curDist = (relPos - CameraWorldPos).Length();
                DrawDistance[i] = curDist;
                DrawOrder[i] = i;

                // Insertion sort by descending distance: the new entry moves left while it is
                // farther than its neighbour, and equal distances keep their earlier order.
                // Example: distances 5, 9 and 3 give DrawOrder 1, 0, 2.
                for (int j = i - 1; j >= 0; j--)
                {
                    if (!(curDist > DrawDistance[j]))
                        break;
                    DrawDistance[j + 1] = DrawDistance[j];
                    DrawOrder[j + 1] = DrawOrder[j];
                    DrawDistance[j] = curDist;
                    DrawOrder[j] = i;
                }
            }
        }

        /// <summary>
        /// Redirects drawing into the 640x360 main target; pair each call with EndMainTarget.
        /// </summary>
        public void BeginMainTarget()
        {
            KartRacingGame.Graphics.GraphicsDevice.SetRenderTarget(0, MainRenderTarget);
        }

        /// <summary>
        /// Switches back to the back buffer and stretches the main target to 1280x720 with point
        /// magnification.
        /// </summary>
        public void EndMainTarget()
        {
            GraphicsDevice gD = KartRacingGame.Graphics.GraphicsDevice;
            gD.SetRenderTarget(0, null);

            Dest.X = 0;
            Dest.Y = 0;
            Dest.Width = ViewWidth;
            Dest.Height = ViewHeight;

            Renderer.Get().Sprites.Begin(SpriteBlendMode.None,
                SpriteSortMode.Deferred, SaveStateMode.None);

            gD.SamplerStates[0
                ].MagFilter = TextureFilter.None;

            Renderer.Get().Sprites.Draw(MainRenderTarget.GetTexture(),
                Dest, Color.White);

            Renderer.Get().Sprites.End();
        }

        /// <summary>
        /// Rearms the countdown, so GO! and its start sound play again for the next race.
        /// </summary>
        internal void Reset()
        {
            CountDownDraw = true;
            CountDownFadeTimeLeft = CountDownFadeTime;
        }

        #endregion

        /// <summary>
        /// Sprite sheet layout: rows are viewing angles and columns animation frames. Cell size is
        /// the texture size integer-divided by the counts, so 256x512 with 4 wide and 8 high gives
        /// 64x64 cells. Origin is in pixels inside one cell.
        /// </summary>
        private struct ThingParams
        {
            public Texture2D Tex;
            public int CellsWide;
            public int CellsHigh;
            public int CellWidth;
            public int CellHeight;
            public Vector2 Origin;

            public ThingParams(Texture2D tex, int cellsWide, int cellsHigh,
                float originX, float originY)
            {
                Tex = tex;
                CellsWide = cellsWide;
                CellsHigh = cellsHigh;
                CellWidth = tex.Width / cellsWide;
                CellHeight = tex.Height / cellsHigh;
                Origin = new Vector2(originX, originY);
            }
        }
    }
}
