/*
 * When an actor dies, this script schedules that actor to be deleted after a delay taken from the
 * CleanupTimerLength property, then logs the scheduled cleanup at debug level.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class MTNM04_RobotCleanup : ScriptBase
    {
        public override void OnActorDeath(Actor deadActor, TesObject tesObject)
        {
            if (deadActor == null) return;

            float cleanupSeconds = GetFloatProperty("CleanupTimerLength");
            // A value of zero or below falls back to a 30-second delay; for example, both 0 and -5
            // become 30f.
            if (cleanupSeconds <= 0)
                cleanupSeconds = 30f;

            worldStateService.TimerService.CreateTimer(cleanupSeconds,
                (uint id) =>
                {
                    // The timer fires later, so the delete is skipped if the actor is already
                    // marked Deleted by then.
                    if (!deadActor.Deleted)
                        deadActor.Delete(null, true);
                });

            Logging.Write(
                LogLevel.DEBUG,
                "MTNM04_RobotCleanup: {0} scheduled for cleanup in {1}s",
                deadActor.EntityId.ToHex(),
                cleanupSeconds);
        }

        public override void Dispose()
        {
        }

        public MTNM04_RobotCleanup(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }
    }
}
