/*
 * Drives a computer-controlled kart by setting its Steering, Gas and Brake each frame instead of
 * reading a controller. UpdateInputs projects the kart's position ahead along its velocity, reads
 * the track's best-direction grid there, and turns the cross product with the heading into clamped
 * steering. In sharp turns it also lowers gas using the traction history. DetermineIfStuck
 * compares the distance to finish at timed intervals and makes the kart reverse and brake for one
 * interval when that distance does not change. DetermineMoves then spends karma on moves when the
 * kart is close to the leader and another kart is near.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;




namespace KartRacing
{
    class AIKart : Kart
    {
        AIparams AIparameters;
        /// <summary>
        /// Largest gap behind the leader, in GetDistanceToFinish units, at which DetermineMoves
        /// still spends karma; karts further back keep theirs.
        /// </summary>
        static float DistanceFromFirstSaveKarma = 59;

        /// <summary>
        /// Distance to finish taken at the previous stuck check; the same reading on the next check
        /// means the kart made no progress.
        /// </summary>
        float lastDistanceToFinish;

        /// <summary>
        /// Game time in seconds after which the next stuck check may run.
        /// </summary>
        float NextHistoryUpdate;
        bool isStuck;

        /// <summary>
        /// The stuck check only samples while speed is below this value; StuckCheckFrequency is the
        /// number of seconds between samples.
        /// </summary>
        static float MaxSpeedForStuckCheck=2;
        static float StuckCheckFrequency = 0.75f;

        public AIKart()
        {
            Type = "Kart";
            // New AI karts start with the level 0 tuning until SetAIParams is called again.
            SetAIParams(0);
        }

        public override void UpdateInputs()
        {
            
            Track CurrentTrack = Simulator.Get().CurrentTrack;

            float traction = CurrentTrack.Friction(Position);
            float drag = CurrentTrack.Drag(Position);

            // Squaring traction makes the look-ahead grow quickly on slippery ground: traction 0.5
            // gives 0.25, so the kart looks four times further ahead than at traction 1.
            float propFriction = traction * traction;

            // Example: velocity (20,0), traction 1 and LookInFuture 0.075 put the sample point 1.5
            // units ahead of the kart.
            Vector2 lookedInFuture = Position + Velocity / propFriction * AIparameters.LookInFuture;
            // Clamping keeps the integer casts below inside the track grids.
            lookedInFuture.X = System.Math.Max(System.Math.Min(lookedInFuture.X, Simulator.Get().CurrentTrack.Width - 1), 0);
            lookedInFuture.Y = System.Math.Max(System.Math.Min(lookedInFuture.Y, Simulator.Get().CurrentTrack.Height - 1), 0);
            // If the projected point cannot reach the finish, the kart steers by the field at its
            // own position instead.
            if (CurrentTrack.DistanceToFinish[(int)lookedInFuture.X, (int)lookedInFuture.Y] == Track.UnreachableDistance)
            {
                lookedInFuture = Position; 
            }


            Vector2 bestDirection = CurrentTrack.BestDirectionArray[(int)lookedInFuture.X, (int)lookedInFuture.Y];

            
            // 2D cross product of the wanted direction and the heading; its sign picks the turn
            // side, and for unit vectors its size is the sine of the angle between them.
            float turnToFace = (bestDirection.Y * Direction.X - bestDirection.X * Direction.Y);
            turnToFace *= AIparameters.TurnAggresiveness;
            // Multiplied by 1 + speed × TurnDecay, so the response changes with speed before the
            // result is clamped to [-1, 1].
            turnToFace *= (Velocity.Length() * TurnDecay + 1);
            
            Steering = System.Math.Min(1, System.Math.Max(-1, turnToFace));
          
            Gas = 1;

            // Throttle is only reduced when steering is past 0.15 and drag is below 1.3; otherwise
            // the kart stays at full gas.
            if (System.Math.Abs(Steering) > 0.15f && drag < 1.3f)
            {
                float averageTraction = 0;
                float forwardVelocity = Vector2.Dot(Velocity, Direction);
                for (int i = 0; i < TRACTIONMEMORY; i++)
                {
                    averageTraction += PreviousTraction[i] / TRACTIONMEMORY;
                }
                // Gives N × traction × GasAggresiveness − (N−1) × average of the last N samples,
                // where N is TRACTIONMEMORY. The gas formula below converts this value back into
                // an engine command.
                averageTraction = (traction * AIparameters.GasAggresiveness - averageTraction * (TRACTIONMEMORY - 1) / TRACTIONMEMORY) * TRACTIONMEMORY;
                Gas = (averageTraction - System.Math.Abs(Steering) * forwardVelocity * SteerToTraction) / PowerToTraction + forwardVelocity * EngineBrake;
                Gas /= AccelRate;                                 
                // While turning, gas is kept between half and full throttle.
                Gas = System.Math.Max(0.5f, System.Math.Min(1, Gas));
            }

            Brake = 0;

            // Runs after steering and gas are set so that a stuck result can override them.
            DetermineIfStuck();

            if (isStuck)
            {
                // Reversed steering with full brake backs the kart out in the opposite arc.
                Steering *= -1;
                Gas = 0;
                Brake = 1;
            }

            DetermineMoves();
        }

        void DetermineIfStuck()
        {      
            float time = (float)KartRacingGame.Time.TotalGameTime.TotalSeconds;

            if (time > NextHistoryUpdate)
            {
                // A stuck state lasts until the next deadline. It is then cleared and the timer
                // restarts, so a kart can be marked stuck again only after another full interval.
                if (isStuck)
                {
                    isStuck = false;
                    NextHistoryUpdate = time + StuckCheckFrequency;
                    return;
                }

                // While the kart is faster than the threshold the deadline does not advance, so
                // sampling resumes on the first slow frame.
                if (Velocity.Length() < MaxSpeedForStuckCheck)
                {

                    float distanceToFinish = GetDistanceToFinish();
                    // A reading of zero never counts as stuck.
                    if (distanceToFinish == lastDistanceToFinish && distanceToFinish != 0 && !isStuck)
                    {
                        isStuck = true;
                    }

                    lastDistanceToFinish = distanceToFinish;

                    NextHistoryUpdate = time + StuckCheckFrequency;
                }
            }
           
        }

        /// <summary>
        /// Activates moves from MoveList. Slot 3 fires when another kart within 10 units is nearly
        /// straight ahead. Slot 0 fires when a kart is behind and within 1.5 units. The kart must
        /// have at least 1 karma, must not be wiping out or out of bounds, and must be within
        /// DistanceFromFirstSaveKarma of the leader.
        /// </summary>
        void DetermineMoves()
        {
            if (Karma < 1)
                return;

            if (IsWiping)
                return;
            if (OutOfBounds)
                return;

            //get guy that is 1st place
            float distanceFromFirst = 0;
            {
                int i = 0;
                for (i = 0; i < Simulator.Get().KartList.Count; i++)
                {
                    if (Simulator.Get().KartList[i].Rank == 1)
                    {
                        // The leader is a lap ahead, so a full track length is added before the
                        // gap is measured. The gap is positive when this kart is behind.
                        if (Simulator.Get().KartList[i].Lap > Lap)
                            distanceFromFirst = Simulator.Get().CurrentTrack.MaxDistanceToFinish;
                        // Example: on the same lap, this kart 300 from the finish and the leader
                        // 250 from it give a gap of 50. That is under 59, so moves are allowed.
                        distanceFromFirst += GetDistanceToFinish() - Simulator.Get().KartList[i].GetDistanceToFinish();
                        break;
                    }
                }
            }

            if (distanceFromFirst > DistanceFromFirstSaveKarma)
                return;

            Vector2 diff;
            float distance;
            foreach(Kart k in Simulator.Get().KartList)
            {
                if (k == this)
                    continue;

                diff = k.Position-this.Position;
                distance = diff.Length();
                diff.Normalize();

                if (distance < 10)
                {
                    // If Direction is unit length, the ±π/16 bound on this sine is a cone of about
                    // 11 degrees on each side of the heading; the dot product rules out karts
                    // behind.
                    float crossProduct = diff.Y * Direction.X - diff.X * Direction.Y;
                    float dotProduct = Vector2.Dot(diff, Direction);

                    if (crossProduct < System.Math.PI / 16 && crossProduct > -System.Math.PI / 16 && dotProduct > 0)
                    {
                        MoveList[3].Activate();
                    }
                    else if (crossProduct < System.Math.PI / 2 && crossProduct > -System.Math.PI / 2 && dotProduct < 0 && distance < 1.5f)
                    {

                        MoveList[0].Activate();
                    }
                }
            }
        }


        public override void InitMapData()
        {
            base.InitMapData();
        }

        internal override void Reset()
        {
            // Clears the stuck flag so that a reset kart does not start the race reversing.
            isStuck = false;
            base.Reset();
            
        }

        /// <summary>
        /// Per-difficulty tuning: look-ahead time scale, steering gain and the traction target used
        /// for gas.
        /// </summary>
        struct AIparams
        {
            public float LookInFuture;
            public float TurnAggresiveness;
            public float GasAggresiveness;
        }

        /// <summary>
        /// Level 0 looks furthest ahead (0.075) and uses the higher gas target. Level 1 looks the
        /// shortest distance ahead. Any other level gets the middle look-ahead.
        /// </summary>
        public void SetAIParams(int level)
        {
            if (level == 0)
            {
                AIparameters.LookInFuture = .075f;
                AIparameters.GasAggresiveness = 0.95f;
                AIparameters.TurnAggresiveness = 2.0f;
            }
            else if (level == 1)
            {
                AIparameters.LookInFuture = .035f;
                AIparameters.GasAggresiveness = 0.9f;
                AIparameters.TurnAggresiveness = 2.0f;
            }
            else
            {
                AIparameters.LookInFuture = .055f;
                AIparameters.GasAggresiveness = 0.9f;
                AIparameters.TurnAggresiveness = 2.0f;
            }

        }


    }
}
