/*
 * Base moving object for the race: it holds a position, velocity, rotation and direction, plus a
 * radius and mass used for circle collision. Its creation time is stamped from the shared game
 * clock, so that clock must be set before any object is built. Update advances position by
 * velocity over the frame's elapsed seconds. GetCollisionTime tests whether two circles already
 * overlap, or will touch before the current frame ends.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
#endregion

namespace KartRacing
{
    class BaseThing
    {
        public Vector2 Position;
        public Vector2 Velocity;
        public double CreationTime;
        public float Rotation;
        public Vector2 Direction;
        public BaseThing Owner;
        public string Type = "BaseThing";
        public float Radius = 0.5f;
        public float Mass = 1.0f;
        public double CycleLength = 0.2;

        public BaseThing()
        {
            CreationTime = KartRacingGame.Time.TotalGameTime.TotalSeconds;
        }

        public virtual void Update()
        {
            float elapse = (float)KartRacingGame.Time.ElapsedGameTime.TotalSeconds;
            Position += Velocity * elapse;
        }

        /// <summary>
        /// Solves |relPos + relVel*t|^2 = radiusSum^2 for the earlier root t, and returns true only
        /// if 0 &lt;= t &lt;= this frame's elapsed time. An overlap already in progress gives time
        /// 0. Example: relPos (3,0), relVel (-1,0), radiusSum 1 gives a=1, b=-6, c=8 and
        /// discriminant 4, so hitTime = (6-2)/2 = 2 seconds; with a 1/60 s frame that returns
        /// false.
        /// </summary>
        public bool GetCollisionTime(BaseThing collider, ref float time)
        {
            float radiusSum = Radius + collider.Radius;
            if ((Position - collider.Position).LengthSquared() < radiusSum * radiusSum)
            {
                time = 0;
                return true;
            }

            float elapse = (float)KartRacingGame.Time.ElapsedGameTime.TotalSeconds;
            if (collider == this)
                return false;

            Vector2 relativeVelocity = collider.Velocity - Velocity;
            Vector2 relativePosition = collider.Position - Position;
            float quadA = relativeVelocity.LengthSquared();
            float quadB = 2.0f * Vector2.Dot(relativePosition, relativeVelocity);
            float quadC = relativePosition.LengthSquared() - radiusSum * radiusSum;
            float discriminant = quadB * quadB - 4.0f * quadA * quadC;

            if (discriminant <= 0 || relativeVelocity.LengthSquared() <= 0)
                return false;

            float hitTime = (-1.0f * quadB - (float)Math.Sqrt(discriminant)) / (2.0f * quadA);
            if (hitTime > elapse || hitTime < 0)
                return false;

            time = hitTime;
            return true;
        }
    }
}
