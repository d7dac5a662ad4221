/*
 * A projectile that moves in a straight line and knocks over any non-ghost kart it touches. It is
 * queued for removal, leaving a poof behind, when it enters impassable ground or hits something
 * with mass.
 */
using System;
using Microsoft.Xna.Framework;

namespace KartRacing
{
    class FireballThing : BaseThing
    {
        public static float PerpendicularForce = 10f;
        public FireballThing()
            : base()
        {
            Mass = .5f;
            Type = "Fireball";
            Radius = .5f;
        }

        public override void Update()
        {
            float dt = (float)KartRacingGame.Time.ElapsedGameTime.TotalSeconds;
            Position += Velocity * dt;
            if (!Simulator.Get().CurrentTrack.isPassable(Position))
            {
                CreatePoof();
                Simulator.Get().ThingsToDeleteList.Add(this);
            }

            float time = 0;
            foreach (BaseThing thing in Simulator.Get().ThingList)
            {
                time = 0;
                // Skips itself, its owner and anything with the same owner, so a kart's own
                // fireballs and shields never hit it.
                if (thing != this && thing != Owner && thing.Owner != Owner && GetCollisionTime(thing, ref time))
                {
                    if (thing is Kart && !(thing as Kart).Ghost)
                    {
                        Kart karthit = thing as Kart;

                        // Throw the karts perpendicularly to their trajectory, clockwise or counterclockwise.
                        Vector2 perp = karthit.Direction; perp.X = karthit.Direction.Y; perp.Y = -karthit.Direction.X;
                        Vector2 toKart = karthit.Position - Position;
                        toKart.Normalize();
                        // perp is Direction turned a quarter turn, and the push grows the more
                        // head-on the hit is. For example, Direction (1,0) with toKart (0.6,0.8)
                        // gives perp (0,-1) and a push of (0,-6), which the sign test below flips
                        // to (0,6).
                        Vector2 wipeoutVelocity = System.Math.Abs(Vector2.Dot(toKart, karthit.Direction)) * perp * PerpendicularForce;
                        wipeoutVelocity *= Vector2.Dot(toKart, perp) > 0 ? 1 : -1;
                        karthit.Wipeout(wipeoutVelocity);

                    }
                    // Massless things such as poofs do not stop a fireball.
                    if (thing.Mass > 0)
                    {
                        CreatePoof();
                        Simulator.Get().ThingsToDeleteList.Add(this);
                    }
                }
            }
        }
        /// <summary>
        /// The poof is queued in ThingsToAddList because Update is still walking ThingList in a
        /// foreach. It has zero mass and a random rotation from 0 to 358.
        /// </summary>
        private void CreatePoof()
        {
            DyingThing poof = new DyingThing();
            poof.Position = Position;
            poof.Owner = Owner;
            poof.Mass = 0;
            poof.CycleLength = 1;
            poof.Radius = 1;
            poof.Type = "Poof";
            poof.Velocity = Vector2.Zero;
            poof.Rotation = KartRacingGame.Rand.Next(359);
            Simulator.Get().ThingsToAddList.Add(poof);
        }
    }
}
