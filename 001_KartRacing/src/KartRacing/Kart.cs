/*
 * Simulates one player or AI kart. Update reads inputs and steers, builds traction-limited engine,
 * brake and grip forces into AccumForce, then turns them into velocity. Resolve adds collision
 * forces to the same AccumForce. Commit handles falling out of bounds and ghost recovery, then
 * moves the kart with wall reflection, records the position in a ring buffer and counts laps.
 * UpdatePosVel uses what AccumForce holds at that point, and Commit zeroes it afterwards. Karma,
 * engine and skid sounds, and the tire and glow effect objects are refreshed at the end of each
 * Update.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
#endregion

namespace KartRacing
{
    class Kart : BaseThing
    {
        /// <summary>
        /// Number of frames whose traction demand is averaged into RequiredTraction, so one spike
        /// of gas or steering does not trigger a slide on its own.
        /// </summary>
        public const int TRACTIONMEMORY = 12;
        public static float TurnRate = 25.0f; //rate at which the kart rotates
        public static float TurnDecay = 0.05f;
        public static float AccelRate = 15.0f; //Accelartion at max gas
        public static float ReverseRate = 20.0f;
        public static float BrakeRate = 3.0f;
        public static float SlidingPowerModifier = 0.8f;
        public static float KineticBrake = 1.0f;
        public static float EngineBrake = 0.05f;
        public static float Elasticity = 0.6f;
        /// <summary>
        /// RecentPositions is allocated with this length when a kart is constructed. It is also how
        /// far back a fallen kart is respawned.
        /// </summary>
        public static int PositionHistorySize = 30;
        public static float WipeoutDuration = 1.0f; //Duration of a wipeout
        /// <summary>
        /// VisualRotation sweeps through WipeoutRotations * 360 degrees over WipeoutDuration,
        /// slowing as it ends according to WipeoutRecoveryExponent.
        /// </summary>
        public static float WipeoutRotations = 2; //Number of full rotations during a wipeout
        public static float WipeoutRecoveryExponent = 3.0f; //Speed of kart vs end of wipeout
        /// <summary>
        /// Each trail picked up counts less than the one before: with three trails,
        /// CurrentTrailBoost is 1 + 0.5 + 0.25 = 1.75.
        /// </summary>
        public static float TrailBoost = 1.0f; //How much boost per trail section?
        public static float BoostDecay = 0.5f; //Multiplier for each section boosts? something.
        public static float FrictionBoost = 0.3f; //Boost to friction per boost
        public static float DragBoost = -0.15f;
        /// <summary>
        /// These three factors turn power, braking and steering demand into the traction they need.
        /// That total is compared with the track friction to decide Sliding.
        /// </summary>
        public static float PowerToTraction = 0.05f; //how much traction you need per unit of power
        public static float BrakeToTraction = 0.05f; //how much traction you need per unit of braking force
        public static float SteerToTraction = 0.05f; //how much needed per velocity given an input of 100% steering
        
        public static float ReverseSpeed = 5.0f; //maximum reverse speed of karts
        public static float MinSpeedToReverse = 1.5f; //how slow you must be to reverse
        
        public static string WipeoutSound = "crash1"; //Sound played for wipeouts
        public static float WipeoutSoundDuration = 0.2f; //how long wipeout lasts for when started

        public static float OutOfBoundsPenalty = 1.5f; //time out of bounds (start of game)

        public static float SteeringSkidThreshold = 0.35f; //What steering must exceed to apply skid spray

        public static float SkidFakeAngle = 23.0f; //Angle of turn to simulate during my hack to "show" a turn during skids.

        public static float GlowCycleTime = 0.2f;
        public static float GhostRecoveryTime = 2.0f;

        public static bool GhostVisibleLastFrame = true;


        /// <summary>
        /// Every kart gains KarmaRegenRate per second. Karts ranked below first also get
        /// KarmaRegenRatePerRank scaled by KarmaRegenDecay^i for each rank i beneath the leader.
        /// </summary>
        public static float KarmaRegenRate = 0.075f; //Karma/sec
        public static float KarmaRegenRatePerRank = 0.02f;
        public static float KarmaRegenDecay = 0.5f;
        public static float MaxKarma = 3;


        /// <summary>
        /// Overwrites the tunables listed here with values from the collector, passing the current
        /// value as the fallback. Any static not named here keeps its coded value.
        /// </summary>
        public static void InitData(TalmeLix.DataCollector dC)
        {
            TurnRate = dC.GetFloat("TurnRate", TurnRate);
            AccelRate = dC.GetFloat("AccelRate", AccelRate);
            BrakeRate = dC.GetFloat("BrakeRate", BrakeRate);
            KineticBrake = dC.GetFloat("KineticBrake", KineticBrake);
            EngineBrake = dC.GetFloat("EngineBrake", EngineBrake);
            Elasticity = dC.GetFloat("Elasticity", Elasticity);
            FrictionBoost = dC.GetFloat("FrictionBoost", FrictionBoost);
            DragBoost = dC.GetFloat("DragBoost", DragBoost);
            PowerToTraction = dC.GetFloat("PowerToTraction", PowerToTraction);
            BrakeToTraction = dC.GetFloat("BrakeToTraction", BrakeToTraction);
            SteerToTraction = dC.GetFloat("SteerToTraction", SteerToTraction);

            KarmaRegenRate = dC.GetFloat("KarmaRegenRate", KarmaRegenRate);
            KarmaRegenRatePerRank = dC.GetFloat("KaramRegenRatePerRank", KarmaRegenRatePerRank);

        }
        public int ControlIndex = -1;// index of controller/keyboard set to use: -1=none, 0=wasd,1234 = gamepad 1 2 3 or 4;
        public Vector2 AccumForce;

        public Vector2[] RecentPositions;//ring buffer of recent positions two save time.
        public int CurrentRecentPosition; //position in buffer to write new values

        /// <summary>
        /// Mean of PreviousTraction, recomputed each frame in UpdateEngineForce.
        /// </summary>
        public float RequiredTraction;
        public float[] PreviousTraction;//to store traction required in previous frames for smoothing
        public float ProvidedTraction;//Traction provided be track

        public bool Sliding; //is kart sliding?

        public List<BaseMove> MoveList;

        /// <summary>
        /// Sum of the straight-line distance moved each frame in UpdatePosVel, including bounces
        /// off walls.
        /// </summary>
        public float Distance; // how far this has traveled

        /// <summary>
        /// Seconds left before a fallen kart respawns at the oldest entry of RecentPositions, about
        /// PositionHistorySize frames back.
        /// </summary>
        public float OutOfBoundsTimer = OutOfBoundsPenalty;

        /// <summary>
        /// Race-elapsed time at each forward finish-line crossing. A time is added only when Lap
        /// first reaches a new count, so backing over the line and crossing again records nothing
        /// twice.
        /// </summary>
        public List<float> LapTimes = new List<float>();

        /// <summary>
        /// Starts at 0. It goes up on a forward finish-line crossing and down on a backward one.
        /// </summary>
        public int Lap;

        public bool InReverse;

        public bool Ghost;

        /// <summary>
        /// Angle that is drawn. It follows Rotation, except that it spins during a wipeout and is
        /// offset by SkidFakeAngle while sliding.
        /// </summary>
        public float VisualRotation;

        public float GhostStartTime;
        public float MassBeforeGhost;


        public bool IsFinishedRacing;
        public int Rank;


        public int CircuitPoints;

        /// <summary>
        /// Clamps Lap into 1..NumLaps for display: Lap 0 before the first crossing reads 1, and Lap
        /// NumLaps+1 after finishing reads NumLaps.
        /// </summary>
        public int NormalizedLap
        {
            get
            {
                if (Lap < 1)
                    return 1;
                if (Lap > Simulator.Get().CurrentTrack.NumLaps)
                    return Simulator.Get().CurrentTrack.NumLaps;
                return Lap;
            }
        }

        public float Steering;
        public float Gas;
        public float Brake;

        public float Karma;


        public bool OutOfBounds;

        /// <summary>
        /// Absolute game time in seconds at which the current wipeout ends. Repeated wipeouts push
        /// it later.
        /// </summary>
        public float WipeoutEndTime; //How long wipeout lasts

        public bool IsWiping; //if karts has crashed, it must recover.
        public Vector2 WipeDirection;
        public float WipeStartRotation;

        public Trail Trailer;
        /// <summary>
        /// Boost from other karts' trails that this kart is touching. It is rebuilt from zero every
        /// Update and feeds ApplyBoost and the glow effect.
        /// </summary>
        public float CurrentTrailBoost;

        /// <summary>
        /// Zero mass, so ResolveCollisions on any kart ignores it. Its Owner is this kart, so the
        /// kart also skips it when checking collisions.
        /// </summary>
        public BaseThing TireEffect;

        public BaseThing GlowEffect;

        /// <summary>
        /// Engine sound steps between levels 1 and MaxEngineSoundLevel. Each level covers
        /// MaxEngineSoundSpeed / MaxEngineSoundLevel units of speed.
        /// </summary>
        public int CurrentEngineSoundLevel = 1;
        public int MaxEngineSoundLevel = 6;
        public float MaxEngineSoundSpeed = 20;

        public string LastRequestedEngineSound = "engine1";

        public Kart()
        {
            PreviousTraction = new float[TRACTIONMEMORY];
            for (int i = 0; i < TRACTIONMEMORY; i++)
            {
                PreviousTraction[i] = 0;
            }

            // Sized once here. InitPositionBuffer fills it so lap checks and respawns do not read
            // zeroed entries.
            RecentPositions = new Vector2[PositionHistorySize];
            CurrentRecentPosition = 0;

            Radius = TalmeLix.DataCollector.Get().GetFloat("Radius", Radius);
            Type = "Kart";

            Velocity = Vector2.Zero;

            // UpdateInputs reaches the moves by index, so this order is significant: 0 shield, 1
            // right swipe, 2 left swipe, 3 fireball.
            MoveList = new List<BaseMove>(4);
            ShieldMove smShield = new ShieldMove();
            smShield.Owner = this;
            MoveList.Add(smShield);
            SideSwipe ssRight = new SideSwipe();
            ssRight.Owner = this;
            ssRight.Direction = SideSwipe.DirectionSideSwipe.right;
            SideSwipe ssLeft = new SideSwipe();
            ssLeft.Owner = this;
            ssLeft.Direction = SideSwipe.DirectionSideSwipe.left;
            MoveList.Add(ssRight);
            MoveList.Add(ssLeft);
            FireballMove smFireball = new FireballMove();
            smFireball.Owner = this;
            MoveList.Add(smFireball);

            Trailer = new Trail();
            Trailer.LoadContent();

            TireEffect = new BaseThing();
            TireEffect.Mass = 0;
            TireEffect.Radius = 0.75f;
            TireEffect.CycleLength = 0.20f;
            TireEffect.Owner = this;
            // The effects are queued on ThingsToAddList rather than added to ThingList while the
            // simulator may be iterating it.
            Simulator.Get().ThingsToAddList.Add(TireEffect);

            GlowEffect = new BaseThing();
            GlowEffect.Mass = 0;
            GlowEffect.Radius = Radius;
            GlowEffect.CycleLength = GlowCycleTime;
            GlowEffect.Owner = this;
            Simulator.Get().ThingsToAddList.Add(GlowEffect);
        }

        /// <summary>
        /// Fixed per-frame order: moves, wipeout expiry, inputs, reverse state, heading, trail
        /// boost, engine forces, velocity, karma, sound, effects. UpdateEngineForce needs the
        /// heading and boost computed just before it.
        /// </summary>
        public override void Update()
        {
            foreach (BaseMove smMove in MoveList)
            {
                smMove.Update();
            }

            // When the wipeout time has passed, the heading saved at its start is restored before
            // inputs are read again.
            if (WipeoutEndTime < (float)KartRacingGame.Time.TotalGameTime.TotalSeconds && IsWiping)
            {
                IsWiping = false;
                Direction = WipeDirection;
                Rotation = WipeStartRotation;
            }


            // A wiping kart is held at full brake with no gas or steering. A finished kart gets
            // all zero inputs and simply rolls.
            if (IsWiping)
            {
                Steering = 0;
                Gas = 0;
                Brake = 1;
            }
            else if (IsFinishedRacing)
            {
                Steering = 0;
                Gas = 0;
                Brake = 0;
            }
            else
                UpdateInputs();

            UpdateReverse();
            UpdateDirectionRotation();
            UpdateTrailBonus();
            UpdateEngineForce();
            UpdateVelocity();

            float et = (float)KartRacingGame.Time.ElapsedGameTime.TotalSeconds;
            Karma += et * KarmaRegenRate;
            // The loop runs Rank-1 times, so the leader gets only the base rate. For Rank 3 over 1
            // s the gain is 0.075 + 0.02*0.5 + 0.02*0.25 = 0.09.
            for (int i = 1; i < Rank; i++)
            {
                Karma += et * KarmaRegenRatePerRank * (float)Math.Pow(KarmaRegenDecay, i);
            }
            Karma = Math.Min(Karma, MaxKarma);

            ManageEngineSound();
            UpdateEffects();
        }
        /// <summary>
        /// Hysteresis: reverse starts only when slower than MinSpeedToReverse with brake above 0.2
        /// and not wiping. It ends as soon as gas rises above 0.2 or brake drops below 0.2.
        /// </summary>
        void UpdateReverse()
        {
            if (InReverse)
            {
                if (Gas > 0.2f || Brake < 0.2f)
                {
                    InReverse = false;
                }
            }
            else
            {
                if (Velocity.Length() < MinSpeedToReverse && Brake > 0.2f && !IsWiping)
                    InReverse = true;
            }
        }
        public void Resolve()
        {
            ResolveCollisions();
        }

        /// <summary>
        /// UpdatePosVel runs before the lap check because the lap check compares the previous and
        /// new positions taken from the ring buffer.
        /// </summary>
        public void Commit()
        {
            UpdateStatusEffects();
            UpdatePosVel();
            // After UpdatePosVel writes slot CurrentRecentPosition-1 and advances, slot
            // CurrentRecentPosition-2 holds the previous frame's position. Adding
            // PositionHistorySize keeps the operand non-negative, because C# % keeps the sign.
            // With size 30 and index 0 this reads slot 28, while slot 29 holds the new position.
            UpdateKartLap(ref RecentPositions[(CurrentRecentPosition - 1 - 1 + PositionHistorySize) % PositionHistorySize]);


            // The collision forces from Resolve have been consumed by UpdatePosVel, so the next
            // frame starts from zero.
            AccumForce = Vector2.Zero;

            Trailer.Update(this);
        }
        /// <summary>
        /// CrossedFinishLine returns 1 for a forward crossing between the two points and -1 for a
        /// backward one.
        /// </summary>
        void UpdateKartLap(ref Vector2 lastpos)//must be called after position and velocity are updated
        {
            int LapCross = Simulator.Get().CurrentTrack.CrossedFinishLine(lastpos, Position);
            if (LapCross == 1)
            {
                ++Lap;
                if (Lap > LapTimes.Count)
                    LapTimes.Add(Simulator.Get().RaceElapsed);

                // Finishes once Lap passes NumLaps: with NumLaps 3, the crossing that makes Lap 4
                // sets IsFinishedRacing.
                if (Simulator.Get().CurrentTrack.NumLaps < Lap)
                    IsFinishedRacing = true;

                // Only the current leader triggers the last-lap cue, on the crossing that makes
                // Lap equal NumLaps.
                if (Rank == 1 && Simulator.Get().CurrentTrack.NumLaps == Lap)
                    TalmeLix.SoundManager.Get().PlaySound("lastlap");
            }
            else if (LapCross == -1)
            {
                --Lap;
            }
        }
        /// <summary>
        /// A connected gamepad at indices 0-3 wins and returns early, so index 0 uses the keyboard
        /// only when gamepad one is absent. Any other index, or a disconnected pad at 1-3, zeroes
        /// all inputs. Ghost karts can drive but cannot trigger moves.
        /// </summary>
        public virtual void UpdateInputs()
        {
            if (ControlIndex > -1 && ControlIndex < 4)
            {
                if (GamePad.GetState((PlayerIndex)(ControlIndex)).IsConnected)
                {
                    Gas = GamePad.GetState((PlayerIndex)(ControlIndex)).Triggers.Right;
                    Brake = GamePad.GetState((PlayerIndex)(ControlIndex)).Triggers.Left;
                    Steering = GamePad.GetState((PlayerIndex)(ControlIndex)).ThumbSticks.Left.X;
                    if (!Ghost)
                    {
                        // Gamepad A, B, X and Y map to MoveList 0-3 in order.
                        if (GamePad.GetState((PlayerIndex)(ControlIndex)).Buttons.A == ButtonState.Pressed)
                            MoveList[0].Activate();
                        if (GamePad.GetState((PlayerIndex)(ControlIndex)).Buttons.B == ButtonState.Pressed)
                            MoveList[1].Activate();
                        if (GamePad.GetState((PlayerIndex)(ControlIndex)).Buttons.X == ButtonState.Pressed)
                            MoveList[2].Activate();
                        if (GamePad.GetState((PlayerIndex)(ControlIndex)).Buttons.Y == ButtonState.Pressed)
                            MoveList[3].Activate();
                    }
                    return;
                }
            }
            if (ControlIndex == 0)
            {
                Gas = Keyboard.GetState((PlayerIndex)(ControlIndex)).IsKeyDown(Keys.W) || Keyboard.GetState((PlayerIndex)(ControlIndex)).IsKeyDown(Keys.Up) ? 1 : 0;
                Brake = Keyboard.GetState((PlayerIndex)(ControlIndex)).IsKeyDown(Keys.S) || Keyboard.GetState((PlayerIndex)(ControlIndex)).IsKeyDown(Keys.Down) ? 1 : 0;
                if (Keyboard.GetState((PlayerIndex)(ControlIndex)).IsKeyDown(Keys.A) || Keyboard.GetState((PlayerIndex)(ControlIndex)).IsKeyDown(Keys.Left))
                {
                    Steering = -1;
                }
                else if (Keyboard.GetState((PlayerIndex)(ControlIndex)).IsKeyDown(Keys.D) || Keyboard.GetState((PlayerIndex)(ControlIndex)).IsKeyDown(Keys.Right))
                {
                    Steering = 1;
                }
                else
                {
                    Steering = 0;
                }

                if (!Ghost)
                {
                    // The keyboard mapping differs from the gamepad: 1 fires the fireball, 2 the
                    // shield, 3 the left swipe and 4 the right swipe.
                    if (Keyboard.GetState((PlayerIndex)(ControlIndex)).IsKeyDown(Keys.D1))
                        MoveList[3].Activate();
                    if (Keyboard.GetState((PlayerIndex)(ControlIndex)).IsKeyDown(Keys.D2))
                        MoveList[0].Activate();
                    if (Keyboard.GetState((PlayerIndex)(ControlIndex)).IsKeyDown(Keys.D3))
                        MoveList[2].Activate();
                    if (Keyboard.GetState((PlayerIndex)(ControlIndex)).IsKeyDown(Keys.D4))
                        MoveList[1].Activate();
                }
            }
            else
            {
                Steering = 0;
                Brake = 0;
                Gas = 0;
            }
        }

        /// <summary>
        /// Rotation is in degrees, and Direction is always rebuilt from it, so a wipeout spins only
        /// VisualRotation and leaves the driving heading unchanged.
        /// </summary>
        private void UpdateDirectionRotation()
        {
            float time = (float)(KartRacingGame.Time.TotalGameTime.TotalSeconds);
            float elapse = (float)KartRacingGame.Time.ElapsedGameTime.TotalSeconds;

            if (IsWiping)
            {
                // This is the fraction of the wipeout still remaining: 1 at the start, 0 at the
                // end. Raising it to the exponent makes the spin fast at first and slow near the
                // end. Halfway through, 0.5^3 = 0.125 gives 0.125 * 2 * 360 = 90 degrees of extra
                // spin.
                float percIntoWipeout = (WipeoutEndTime - time) / WipeoutDuration;
                percIntoWipeout = (float)Math.Pow(percIntoWipeout, WipeoutRecoveryExponent);
                VisualRotation = WipeStartRotation + percIntoWipeout * WipeoutRotations * 360.0f;
                VisualRotation %= 360.0f;
            }
            else
            {
                // Reversing inverts steering and scales it by 2.5. This overwrites Steering
                // itself, so UpdateEngineForce and UpdateEffects see the altered value this frame.
                if (InReverse)
                    Steering *= -2.5f;
                float velocity = Velocity.Length();
                // Turning grows with speed but levels off through velocity/(velocity*TurnDecay+1).
                // At speed 20 that factor is 10, so full steering gives 25 * 10 = 250 degrees per
                // second. A stopped kart cannot turn.
                Rotation += TurnRate * Steering * velocity * elapse / (velocity * TurnDecay + 1);
                // C# % keeps the sign, so Rotation stays within -360..360 rather than 0..360.
                Rotation %= 360.0f;
                VisualRotation = Rotation;
            }

            Direction.X = (float)Math.Cos(Rotation * Math.PI / 180.0);
            Direction.Y = (float)Math.Sin(Rotation * Math.PI / 180.0);
        }

        /// <summary>
        /// Counts the other karts whose trail passes within two radii of this kart. Only karts
        /// whose Rank number is equal or lower, i.e. ahead or level, count. The boost then sums a
        /// geometric series over that count.
        /// </summary>
        private void UpdateTrailBonus() //Collect Tails and their bonus.
        {
            CurrentTrailBoost = 0;

            int tailsPicked = 0;
            foreach (Kart karter in Simulator.Get().KartList)
            {
                if (karter != this && Rank >= karter.Rank && karter.Trailer.Pick(ref Position, Radius*2))
                {
                    ++tailsPicked;
                }
            }
            for (int i = 0; i < tailsPicked; i++)
            {
                CurrentTrailBoost += TrailBoost*(float)Math.Pow(BoostDecay, i);
            }
        }
        private void UpdateEngineForce()
        {
            // Right is Direction rotated a quarter turn: (x,y) becomes (y,-x).
            Vector2 Right = Direction;
            Right.X = Direction.Y;
            Right.Y = -Direction.X;

            ProvidedTraction = Simulator.Get().CurrentTrack.Friction(Position);
            float Drag = Simulator.Get().CurrentTrack.Drag(Position);
            float AccelForce = GasToPower(Gas);

            // Boost raises the track friction and, since DragBoost is negative, lowers drag. The
            // power argument is left unchanged.
            ApplyBoost(ref ProvidedTraction,ref Drag,ref AccelForce);
            

            // Shifts the traction history one slot older, dropping the oldest, so slot 0 can take
            // this frame's demand.
            for (int i = TRACTIONMEMORY - 1; i > 0; i--)
                PreviousTraction[i] = PreviousTraction[i - 1];

            float VelocityComponent = Vector2.Dot(Velocity, Direction);
            // Demand is engine power net of engine braking, plus braking and steering loads. Each
            // load is proportional to forward speed, so hard steering or braking at speed uses up
            // grip.
            PreviousTraction[0] = (AccelForce - VelocityComponent * EngineBrake) * PowerToTraction +
                                    Brake * VelocityComponent * BrakeToTraction +
                                    Math.Abs(Steering) * VelocityComponent * SteerToTraction;
           
            RequiredTraction = 0;
            for (int i = 0; i < TRACTIONMEMORY; i++)
            {
                RequiredTraction += PreviousTraction[i] / TRACTIONMEMORY;
            }
            // Slides when the averaged demand exceeds the track friction after boost.
            Sliding = RequiredTraction > ProvidedTraction;

            float SlidingModifier = Sliding ? SlidingPowerModifier : 1;
            float ForwardForce = AccelForce * ProvidedTraction * SlidingModifier - Vector2.Dot(Velocity, Direction) * EngineBrake * Drag;
            if (InReverse)
                Sliding = false;
            // Reverse never counts as sliding. A sliding kart brakes and grips with KineticBrake,
            // which is weaker than the BrakeRate used when rolling.
            float BrakingForce = Sliding ? KineticBrake * ProvidedTraction : BrakeRate * ProvidedTraction;


            if (!InReverse)
            {
                
                AccumForce += Direction * ForwardForce;
                // Braking opposes the forward component of velocity, so it fades as the kart slows
                // rather than pushing it backwards.
                AccumForce -= Direction * Vector2.Dot(Velocity, Direction) * Brake * BrakingForce;
            }
            else //In Reverse
            {
                // In reverse the brake input drives the kart backwards, with doubled engine drag
                // against the forward velocity component.
                AccumForce -= Direction * (Brake * ReverseRate * ProvidedTraction + Vector2.Dot(Velocity, Direction) * EngineBrake * 2.0f * Drag);
            }

            //Animate car characteristic sideways motion when sliding. :)      

            if (Sliding)
                VisualRotation += Steering * SkidFakeAngle;
            
            // Damps sideways velocity in proportion to BrakingForce. Because sliding switches to
            // the weaker KineticBrake, the kart drifts sideways more while sliding.
            AccumForce -= Right * Vector2.Dot(Velocity, Right) * BrakingForce; // overcome inertia (kills sideways motion)
           
        }
        
        /// <summary>
        /// Engine forces act as accelerations with no division by Mass. AccumForce is cleared so it
        /// holds only collision and wipeout forces until Commit.
        /// </summary>
        private void UpdateVelocity()
        {
            float elapse = (float)KartRacingGame.Time.ElapsedGameTime.TotalSeconds;
            Velocity += AccumForce*elapse;
            AccumForce = Vector2.Zero;
        }
        /// <summary>
        /// Skips this kart, things it owns (its own effects), things with no mass, and all checks
        /// while this kart is massless as a ghost. Only this kart's AccumForce changes; the other
        /// object handles its own response.
        /// </summary>
        private void ResolveCollisions()
        {
            float elapse = (float)KartRacingGame.Time.ElapsedGameTime.TotalSeconds;
            foreach (BaseThing bt in Simulator.Get().ThingList)
            {
                float t = 0;
                if (bt != this && bt.Owner != this && bt.Mass > 0 && Mass > 0 && GetCollisionTime(bt, ref t))
                {
                    // Already overlapping: pushes apart along the centre-to-centre vector. It is
                    // scaled by the mass ratio and divided by elapse, so the separation appears as
                    // a velocity once the forces are applied.
                    if (t == 0)
                    {
                        Vector2 dForce = Position - bt.Position;
                        AccumForce += dForce * (bt.Mass / (Mass * elapse));
                    }
                    else
                    {
                        // Contact within the frame: the normal comes from the two predicted
                        // centres at time t. The push equals the closing speed along that normal
                        // times the mass ratio, divided by elapse for the same reason.
                        Vector2 p1 = Position + Velocity * t;
                        Vector2 p2 = bt.Position + bt.Velocity * t;
                        Vector2 newDirection = p1 - p2;
                        Vector2 oldDirection = bt.Velocity - Velocity;
                        newDirection.Normalize();
                        AccumForce += newDirection * (Math.Abs(Vector2.Dot(newDirection, oldDirection) / elapse)) * (bt.Mass / Mass);
                    }
                }
            }
        }
        /// <summary>
        /// A fallen kart waits out OutOfBoundsTimer. It then respawns at slot
        /// CurrentRecentPosition, the oldest entry in the ring, facing the track's best direction
        /// at that whole-number cell. It stays massless as a ghost for GhostRecoveryTime seconds.
        /// </summary>
        private void UpdateStatusEffects()
        {
            float time = (float)(KartRacingGame.Time.TotalGameTime.TotalSeconds);
            if (OutOfBounds)
            {
                OutOfBoundsTimer -= (float)KartRacingGame.Time.ElapsedGameTime.TotalSeconds;
                if (OutOfBoundsTimer > 0)
                {
                    // While the penalty runs, the rest of Commit still executes, but UpdatePosVel
                    // returns at once, so the kart stays put.
                    return;
                }
                else
                {
                    OutOfBounds = false;
                    Ghost = true;
                    GhostStartTime = time;
                    MassBeforeGhost = Mass;
                    Mass = 0;
                    Position = RecentPositions[CurrentRecentPosition];
                    Direction = Simulator.Get().CurrentTrack.BestDirectionArray[(int)(Position.X), (int)(Position.Y)];
                    Rotation = MathHelper.ToDegrees((float)(Math.Atan2(Direction.Y, Direction.X)));
                    Velocity = Vector2.Zero;
                }
            }
            else if (Ghost)
            {
                if (time > GhostStartTime + GhostRecoveryTime)
                {
                    Ghost = false;
                    Mass = MassBeforeGhost;
                }
            }

        }
        /// <summary>
        /// The new position uses the old Velocity, while testVelocity adds this frame's collision
        /// forces. On impassable ground the velocity is reflected and the position recomputed from
        /// it.
        /// </summary>
        private void UpdatePosVel()
        {
            if (OutOfBounds)
                return;
            float elapse = (float)KartRacingGame.Time.ElapsedGameTime.TotalSeconds; //time elapsed since last frame...

            Vector2 testVelocity = Velocity + AccumForce * elapse; // new velocity
            Vector2 testPosition = Position + Velocity * elapse; //new position

            if (!Simulator.Get().CurrentTrack.isPassable(testPosition))
            {
                Vector2 xnormal = Vector2.UnitX; //An XNormal to apply for a collision on X Edge
                Vector2 ynormal = Vector2.UnitY; //A YNormal to apply for a collision on Y Edge
                // Each normal points against the motion on its axis, so reflecting across it flips
                // that component of velocity.
                if (Velocity.X > 0)
                {
                    xnormal = -Vector2.UnitX;
                }
                if (Velocity.Y > 0)
                {
                    ynormal = -Vector2.UnitY;
                }

                //compute hypothetical reflections of X and Y velocities, and check thier validity
                Vector2 XReflect = Position + (testVelocity - xnormal*Vector2.Dot(testVelocity, xnormal)*2) * elapse;
                // Each candidate reflects only one axis; passability of the resulting point
                // decides which wall was hit.
                Vector2 YReflect = Position + (testVelocity - ynormal*Vector2.Dot(testVelocity, ynormal)*2) * elapse;
                bool XReflectChecks = Simulator.Get().CurrentTrack.isPassable(XReflect);
                bool YReflectChecks = Simulator.Get().CurrentTrack.isPassable(YReflect);
                
                // If neither single-axis bounce is clear, the whole velocity is reversed without
                // Elasticity loss.
                if (!XReflectChecks && !YReflectChecks) //if both fail...just reverse it. "Walls of Death".
                {
                    testVelocity = -testVelocity;
                }
                else if (XReflectChecks && !YReflectChecks) //go with the x collision
                {
                    testVelocity = (testVelocity - xnormal * Vector2.Dot(testVelocity, xnormal) * 2) * Elasticity;
                }
                else if (!XReflectChecks && YReflectChecks)//Go with the y Collision
                {
                    testVelocity = (testVelocity - ynormal * Vector2.Dot(testVelocity, ynormal) * 2) * Elasticity;
                }
                else //Ugh, diagonals...find the closest edge and reflect accordingly
                {
                    // Both bounces are clear, so the wall side is estimated. The angle from the
                    // position to the whole-number corner of the blocked point is taken in 0..2π,
                    // and the quarter it falls in picks the normal. An angle of π/2 selects -UnitY
                    // and reflects the Y component.
                    Vector2 diff = new Vector2();
                    diff.X = (int)(testPosition.X) - Position.X;
                    diff.Y = (int)(testPosition.Y) - Position.Y;

                    float angle = (float)(Math.Atan2(diff.Y, diff.X));
                    angle = (angle + 2 * MathHelper.Pi) % (2 * MathHelper.Pi);

                    Vector2 normal = -Vector2.UnitX; //edge normal determing by estimated angle of the collision...sweeping though the circle four times and pick angles in the value ranges of which edge it collided with
                    if (angle > MathHelper.PiOver4 && angle < 3 * MathHelper.PiOver4)
                        normal = -Vector2.UnitY;
                    else if (angle > 3 * MathHelper.PiOver4 && angle < 5 * MathHelper.PiOver4)
                        normal = Vector2.UnitX;
                    else if (angle > 5 * MathHelper.PiOver4 && angle < 7 * MathHelper.PiOver4)
                        normal = Vector2.UnitY;

                    testVelocity = (testVelocity - normal * Vector2.Dot(testVelocity, normal) * 2) * Elasticity;

                }

                // The bounced position is not checked for passability again.
                testPosition = Position + testVelocity * elapse;
            }
            else if (Simulator.Get().CurrentTrack.isHole(testPosition))
            {
                // The kart still moves onto the hole this frame. From the next Commit it is frozen
                // until the timer expires.
                OutOfBounds = true;
                OutOfBoundsTimer = OutOfBoundsPenalty;
                CreateSplash();
            }

            Velocity = testVelocity;
            Distance += (Position - testPosition).Length();
            Position = testPosition;

            // Written after moving. The index then points at the oldest slot, which
            // UpdateStatusEffects uses as the respawn point.
            RecentPositions[CurrentRecentPosition] = Position;
            CurrentRecentPosition = (CurrentRecentPosition + 1) % PositionHistorySize;
        }
        void UpdateEffects()
        {
            TireEffect.Position = Position;
            TireEffect.Velocity = Velocity;
            TireEffect.Rotation = VisualRotation;
            TireEffect.Direction = Direction;

            if (Sliding)
            {
                // Steering beyond ±SteeringSkidThreshold adds a side suffix: with Steering 0.5, a
                // skid effect name gains "Right".
                TireEffect.Type = Simulator.Get().CurrentTrack.GetSkidFX(Position);

                if (Steering > SteeringSkidThreshold)
                    TireEffect.Type += "Right";
                else if (Steering < -SteeringSkidThreshold)
                    TireEffect.Type += "Left";
            }
            else
            {
                TireEffect.Type = Simulator.Get().CurrentTrack.GetDriveFX(Position);
            }

            GlowEffect.Position = Position;
            GlowEffect.Velocity = Velocity;
            GlowEffect.Rotation = VisualRotation;
            GlowEffect.Direction = Direction;

            if (CurrentTrailBoost > 0) //add type Boost if boosting
                GlowEffect.Type = "Glow";
            else
                GlowEffect.Type = "none";
        }

        /// <summary>
        /// Only the first hit saves the heading; later hits during a wipeout just extend
        /// WipeoutEndTime. The force is divided by elapse so that, once applied over the frame, it
        /// changes velocity by additionalForce.
        /// </summary>
        public void Wipeout(Vector2 additionalForce)
        {
            if (!IsWiping)
            {
                IsWiping = true;
                WipeStartRotation = Rotation;
                WipeDirection = Direction;
            }
            TimeSpan totalTime = KartRacingGame.Time.TotalGameTime;
            // WipeoutEndTime - WipeoutDuration is when the current wipeout began. The crash sound
            // plays only if more than WipeoutSoundDuration has passed since then. With a start at
            // 10 s, a hit at 10.1 s stays silent, and a hit at 10.3 s plays the sound.
            if ((float)totalTime.TotalSeconds > WipeoutEndTime - WipeoutDuration + WipeoutSoundDuration)
                TalmeLix.SoundManager.Get().PlaySound(WipeoutSound);
            WipeoutEndTime = (float)(KartRacingGame.Time.TotalGameTime.TotalSeconds) + WipeoutDuration;
            AccumForce += additionalForce / (float)KartRacingGame.Time.ElapsedGameTime.TotalSeconds;

        }

        private float GasToPower(float gas)
        {
            return gas * AccelRate;
        }
        /// <summary>
        /// With CurrentTrailBoost 1.75, friction rises by 0.525 and drag falls by 0.2625.
        /// </summary>
        private void ApplyBoost(ref float friction, ref float drag, ref float power)
        {
            friction += FrictionBoost * CurrentTrailBoost;
            drag += DragBoost * CurrentTrailBoost;
        }

        internal virtual void Reset()
        {
            Velocity = Vector2.Zero;
            LapTimes.Clear();
            Lap = 0;
            IsFinishedRacing = false;
            IsWiping = false;
            InReverse = false;
            Sliding = false;
            Karma = 0;
            // A kart reset while a ghost gets its mass back, and a fallen kart is back in bounds.
            if (Ghost)
                Mass = MassBeforeGhost;
            Ghost = false;
            OutOfBounds = false;
            RequiredTraction = 0;

            for (int i = 0; i < PreviousTraction.Length; i++)
                    PreviousTraction[i] = 0;

            Trailer.Reset();
            // Fresh effect objects are built and queued exactly as in the constructor.
            TireEffect = new BaseThing(); 
            TireEffect.Mass = 0;
            TireEffect.Radius = 0.75f;
            TireEffect.CycleLength = 0.20f;
            TireEffect.Owner = this;
            Simulator.Get().ThingsToAddList.Add(TireEffect);

            GlowEffect = new BaseThing();
            GlowEffect.Mass = 0;
            GlowEffect.Radius = Radius;
            GlowEffect.CycleLength = GlowCycleTime;
            GlowEffect.Owner = this;
            Simulator.Get().ThingsToAddList.Add(GlowEffect);
        }

        /// <summary>
        /// Fills every slot with the current position, so the first lap check and any early respawn
        /// read a real location. Call it after placing the kart.
        /// </summary>
        public void InitPositionBuffer()
        {
            for (int i = 0; i < PositionHistorySize; i++)
            {
                RecentPositions[i] = Position;
            }
        }

        /// <summary>
        /// Drive and skid loops follow the surface. The engine loop changes only after the last
        /// requested clip has stopped, moving one level per clip through "engineNtoM" transitions.
        /// Speed 10 with 6 levels over 20 gives level 3, so a kart at level 1 first plays
        /// "engine1to2".
        /// </summary>
        public void ManageEngineSound()
        {
            float speed = Velocity.Length();
            string driveSFX = Simulator.Get().CurrentTrack.GetDriveSFX(Position);
            if (driveSFX != "none" && speed > 1)
                TalmeLix.SoundManager.Get().RepeatSound(driveSFX);

            string skidSFX = Simulator.Get().CurrentTrack.GetSkidSFX(Position);
            if (Sliding && skidSFX != "none")
                TalmeLix.SoundManager.Get().RepeatSound(skidSFX);

            // While the previous engine clip is still playing, the level is not re-evaluated.
            if (TalmeLix.SoundManager.Get().IsRepeatingSoundPlaying(LastRequestedEngineSound))
                return;
            

            float perLevel = MaxEngineSoundSpeed / (float)MaxEngineSoundLevel;
            int optimalEngineSoundLevel = Math.Min(MaxEngineSoundLevel, Math.Max(1, (int)(speed / perLevel)));
            if (CurrentEngineSoundLevel == optimalEngineSoundLevel)
            {
                LastRequestedEngineSound = "engine" + optimalEngineSoundLevel;
                TalmeLix.SoundManager.Get().RepeatSound(LastRequestedEngineSound);
                
            }
            else
            {
               
                LastRequestedEngineSound = "engine" + CurrentEngineSoundLevel + "to";
                if (CurrentEngineSoundLevel > optimalEngineSoundLevel)
                    CurrentEngineSoundLevel--;
                else
                    CurrentEngineSoundLevel++;
                LastRequestedEngineSound += CurrentEngineSoundLevel;
                TalmeLix.SoundManager.Get().RepeatSound(LastRequestedEngineSound);
            }
        }
        public void SetEffectParams(string type, float radius, float cycleLength)
        {
            TireEffect.Type = type;
            TireEffect.Radius = radius;
            TireEffect.CycleLength = cycleLength;
        }
        public virtual void InitMapData()
        {
        }

        /// <summary>
        /// The splash has zero mass, so nothing collides with it, and it gets a random rotation
        /// from 0 to 358 degrees.
        /// </summary>
        public void CreateSplash()
        {
            DyingThing splash = new DyingThing();
            splash.Position = Position;
            // The splash takes the kart's own Owner, not the kart.
            splash.Owner = Owner;
            splash.Mass = 0;
            splash.CycleLength = 0.5;
            splash.Radius = 1;
            splash.Type = "Splash";
            splash.Velocity = Vector2.Zero;
            splash.Rotation = KartRacingGame.Rand.Next(359);
            Simulator.Get().ThingsToAddList.Add(splash);
        }
        public float GetDistanceToFinish()
        {
            // Looks up the track's precomputed distance at the whole-number cell under the kart.
            return Simulator.Get().CurrentTrack.DistanceToFinish[(int)(Position.X), (int)(Position.Y)];
        }
    }
}
