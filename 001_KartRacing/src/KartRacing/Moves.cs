/*
 * Karma-costed actions that belong to one kart. Activate checks the owner's karma and its wipe-out
 * and out-of-bounds flags, deducts the cost and stamps StartTime from the game clock. It then adds
 * a Thing to the simulator's ThingList. Update, called repeatedly, clears IsActive once Duration
 * has passed and queues any spawned shield in ThingsToDeleteList. Owner must be set before
 * Activate, and KartRacingGame.Time must hold the current frame's time, because every timing check
 * reads it.
 */
using Microsoft.Xna.Framework;

namespace KartRacing
{
    class BaseMove
    {
        /// <summary>
        /// Shared by every subclass that does not declare its own; SideSwipe hides it with a
        /// separate field.
        /// </summary>
        public static float KarmaCost = 1.0f;
        public bool IsActive;
        public Kart Owner;

        public virtual void Update()
        {
        }

        public virtual void Activate()
        {
        }
    }

    class FireballMove : BaseMove
    {
        public static float Duration = 1f;
        public static float FireballSpeed = 20;

        public float StartTime;

        public override void Update()
        {
            if (Owner == null)
                return;

            float time = (float)KartRacingGame.Time.TotalGameTime.TotalSeconds;
            // Example: a fireball activated at 10.0 s stays active until the first update after
            // 11.0 s, and only then can another be fired.
            if (time > StartTime + Duration)
            {
                IsActive = false;
            }
        }

        public override void Activate()
        {
            if (!IsActive)
            {
                // The owner needs at least KarmaCost karma; an activation that fails leaves the
                // move untouched.
                if (KarmaCost > Owner.Karma)
                    return;
                if (Owner.IsWiping||Owner.OutOfBounds)
                    return;
                Owner.Karma -= KarmaCost;
                StartTime = (float)KartRacingGame.Time.TotalGameTime.TotalSeconds;
                IsActive = true;




                float timeStep = (float)KartRacingGame.Time.ElapsedGameTime.TotalSeconds;
                FireballThing thing = new FireballThing();
                // The fireball starts where the owner will be after one frame step.
                thing.Position = Owner.Position + Owner.Velocity * timeStep; 
            


                // The fireball moves along the heading at the owner's forward speed plus
                // FireballSpeed. A forward speed of 15 gives 35, and any sideways velocity is
                // dropped.
                thing.Velocity = (Owner.Direction * (Vector2.Dot(Owner.Velocity, Owner.Direction) + FireballSpeed));
                thing.Owner = Owner;

                Simulator.Get().ThingList.Add(thing);

                

                TalmeLix.SoundManager.Get().PlaySound("fireball");
                
            }
        }
    }

    class ShieldMove : BaseMove
    {
        public static float Duration = 1f;
        public static float CoolDown = 2f;

        public float StartTime;

        /// <summary>
        /// Kept so that Update can queue this shield for removal when it expires.
        /// </summary>
        ShieldThing ShieldThing;

        public override void Update()
        {
            if (Owner == null)
                return;

            float time = (float)KartRacingGame.Time.TotalGameTime.TotalSeconds;
            if (time > StartTime + Duration)
            {
                IsActive = false;
                if (ShieldThing != null)
                {
                    Simulator.Get().ThingsToDeleteList.Add(ShieldThing);
                }
            }
        }

        public override void Activate()
        {
            
            float time = (float)KartRacingGame.Time.TotalGameTime.TotalSeconds;
            // The cooldown is counted from the start of the last shield: with Duration 1 and
            // CoolDown 2, a shield started at 10 s can be raised again only after 12 s.
            if (!IsActive && time > StartTime + CoolDown)
            {
                if (KarmaCost > Owner.Karma)
                    return;
                if (Owner.IsWiping||Owner.OutOfBounds)
                    return;
                if (time < StartTime + Duration)
                    return;
                Owner.Karma -= KarmaCost;
                StartTime = (float)KartRacingGame.Time.TotalGameTime.TotalSeconds;
                IsActive = true;


                
                ShieldThing thing = new ShieldThing();
                thing.Owner = Owner;
                Simulator.Get().ThingList.Add(thing);
                ShieldThing = thing;
                TalmeLix.SoundManager.Get().PlaySound("bounce1");
            }
        }
    }

    class SideSwipe : BaseMove
    {
        /// <summary>
        /// SideSwipe's Activate reads this field, not BaseMove.KarmaCost, so the two costs can
        /// differ.
        /// </summary>
        public static float KarmaCost = 1.0f; 

        public static float Duration = 0.5f;
        /// <summary>
        /// Seconds after activation at which the smaller counter-push is applied.
        /// </summary>
        public static float SecondaryForceTime = 0.1f;
        public float StartTime;
        public enum DirectionSideSwipe { left, right };
        public DirectionSideSwipe Direction;


        ShieldThing ShieldThing;
        bool secondaryForceApplied;

        public override void Update()
        {
            if (Owner == null)
                return;

            float time = (float)KartRacingGame.Time.TotalGameTime.TotalSeconds;
            // Because this is an else-if, the counter-push can never happen on the same update
            // that ends the swipe.
            if (time > StartTime + Duration && IsActive)
            {
                IsActive = false;
                if (ShieldThing != null)
                {
                    Simulator.Get().ThingsToDeleteList.Add(ShieldThing);
                }
            }
            else if (time > StartTime + SecondaryForceTime && IsActive && !secondaryForceApplied)
            {
                if (ShieldThing == null) return; 
                secondaryForceApplied = true;
                // The push in Update has the opposite sign from the one in Activate. With
                // Direction (1,0), a right swipe first pushes (0,1)×800, then (0,−1)×300 after 0.1
                // s.
                Vector2 force = new Vector2(Owner.Direction.Y, Owner.Direction.X);
                if (Direction == DirectionSideSwipe.left)
                {
                    force.X *= -1;
                }
                else if (Direction == DirectionSideSwipe.right)
                {
                    force.Y *= -1;
                }

                Owner.AccumForce += force * 300;
            }
        }

        public override void Activate()
        {
            
            if (!IsActive)
            {
                if (KarmaCost > Owner.Karma)
                    return;
                if (Owner.IsWiping||Owner.OutOfBounds)
                    return;
                Owner.Karma -= KarmaCost;

                StartTime = (float)KartRacingGame.Time.TotalGameTime.TotalSeconds;
                IsActive = true;
                // Cleared so that the counter-push runs once for each activation.
                secondaryForceApplied = false;

                Vector2  force = new Vector2(Owner.Direction.Y, Owner.Direction.X);

                if (Direction == DirectionSideSwipe.right)
                {                    
                    force.X *= -1;
                }
                else if (Direction == DirectionSideSwipe.left)
                {
                    force.Y *= -1;
                }

                Owner.AccumForce += force * 800;


                // A larger shield (radius 1.3) flagged to wipe out what it hits. It is tagged
                // BumpRight or BumpLeft by swipe side and lives for the swipe's Duration.
                ShieldThing thing = new ShieldThing();
                thing.Owner = Owner;
                thing.Radius = 1.3f;
                thing.WipesOut = true;
                if (Direction == DirectionSideSwipe.right)
                    thing.Type = "BumpRight";
                else
                    thing.Type = "BumpLeft";
                Simulator.Get().ThingList.Add(thing);
                ShieldThing = thing;
                TalmeLix.SoundManager.Get().PlaySound("bounce2");
            }
        }
    }
}
