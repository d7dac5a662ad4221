/*
 * A shield that rides with its owner, placed one frame ahead along the owner's velocity and
 * matching its rotation. When WipesOut is set, it wipes out any overlapping non-ghost kart of
 * another owner, with no push.
 */
using System;
using Microsoft.Xna.Framework;

namespace KartRacing
{
    class ShieldThing : BaseThing
    {
        public bool WipesOut = false;
        public ShieldThing()
            : base()
        {
            Mass = 2;
            // Type here is the full type name, "KartRacing.ShieldThing".
            Type = this.GetType().ToString();
            Radius = 1.5f;
        }

        public override void Update()
        {
            float dt = (float)KartRacingGame.Time.ElapsedGameTime.TotalSeconds;
            Position = Owner.Position + Owner.Velocity*dt;
            Velocity = Owner.Velocity;
            Rotation = Owner.Rotation;

            float time = 0;
            if (WipesOut)
            {
                foreach (BaseThing thing in Simulator.Get().ThingList)
                {
                    time = 0;
                    if (thing != this && thing != Owner && thing.Owner != Owner && thing is Kart && !(thing as Kart).Ghost && GetCollisionTime(thing, ref time))
                    {
                        Kart karthit = thing as Kart;
                        karthit.Wipeout(Vector2.Zero);
                    }
                }
            }
        }
    }
}
