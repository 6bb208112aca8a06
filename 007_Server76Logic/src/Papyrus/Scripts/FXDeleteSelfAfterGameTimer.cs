/*
 * Deletes a spawned object after a delay. FXDeleteSelfAfterGameTimer reads the delay as game hours
 * and scales it by GameTimeScale, while FXDeleteSelfAfterTimer reads it as real seconds. Both
 * schedule a single timer on the first usable OnObjectSpawn.
 */
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class FXDeleteSelfAfterGameTimer : ScriptBase
    {
        /// <summary>
        /// Per instance, so each script instance schedules at most one deletion even if
        /// OnObjectSpawn fires again.
        /// </summary>
        private bool scheduled;

        public override void OnObjectSpawn(TesObject tesObject)
        {
            if (scheduled || tesObject == null || tesObject.Deleted)
            {
                return;
            }

            scheduled = true;
            // The fSecondsUntilDelete property, default 30, is read here as game hours; negative
            // values clamp to 0.
            float gameHours = System.Math.Max(0f, GetFloatProperty("fSecondsUntilDelete", 30f));
            // For example, 30 game hours at a GameTimeScale of 20 gives 30 * 3600 / 20 = 5400
            // seconds. The 0.001 floor keeps a zero or negative scale from dividing by zero or
            // yielding a negative delay.
            float seconds = gameHours * 3600f / System.Math.Max(0.001f, worldStateService.GameTimeScale);
            worldStateService.TimerService.CreateTimer(seconds, _ =>
            {
                // The object may already have been deleted when the timer fires, so it is checked
                // again to avoid a second Delete.
                if (!tesObject.Deleted)
                {
                    tesObject.Delete();
                }
            });
        }

        public override void Dispose()
        {
        }

        public FXDeleteSelfAfterGameTimer(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }
    }

    public class FXDeleteSelfAfterTimer : ScriptBase
    {
        private bool scheduled;

        public override void OnObjectSpawn(TesObject tesObject)
        {
            if (scheduled || tesObject == null || tesObject.Deleted)
            {
                return;
            }

            scheduled = true;
            // The same property is used as plain seconds with no scaling, so 30 means 30 seconds;
            // negatives clamp to 0.
            float seconds = System.Math.Max(0f, GetFloatProperty("fSecondsUntilDelete", 30f));
            worldStateService.TimerService.CreateTimer(seconds, _ =>
            {
                if (!tesObject.Deleted)
                {
                    tesObject.Delete();
                }
            });
        }

        public override void Dispose()
        {
        }

        public FXDeleteSelfAfterTimer(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }
    }
}
