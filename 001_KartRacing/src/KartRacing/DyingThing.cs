/*
 * A short-lived thing that queues its own removal once its age comes within one frame of
 * CycleLength; for example, with CycleLength 1 at 60 fps it ends after about 0.983 seconds.
 */
using Microsoft.Xna.Framework;

namespace KartRacing
{
    class DyingThing : BaseThing
    {
        public override void Update()
        {
            base.Update();
            if (KartRacingGame.Time.TotalGameTime.TotalSeconds - CreationTime > CycleLength - KartRacingGame.Time.ElapsedGameTime.TotalSeconds)        
            {
                Simulator.Get().ThingsToDeleteList.Add(this);
            }        
        }
    }
}
