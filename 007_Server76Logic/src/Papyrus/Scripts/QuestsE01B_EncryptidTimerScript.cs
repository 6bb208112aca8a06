using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    ///     The Encryptid cooldown (QUESTSE01B_EncryptidTimerScript) — the encounter can't be
    ///     restarted until the cooldown (10,800s by default) has passed.
    /// </summary>
    public class QuestsE01B_EncryptidTimerScript : ScriptBase
    {
        private uint cooldownTimer;



        public override void Init()
        {
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            return;
        }

        public override void Run(TesObject tesObject)
        {
            return;
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            return;
        }

        public override void Dispose()
        {
        }



        /// <summary>
        ///     Sets the "OnCooldown" global and starts the cooldown timer; when it ends the global is cleared so
        ///     the event can happen again.
        /// </summary>
        public void StartCooldown()
        {
            uint globalId   = GetObjectProperty("OnCooldown");
            // The default of 10800 seconds is three hours.
            float durationS = GetFloatProperty("cooldownTimeSeconds", 10800);

            // Without the global, nothing is set and no timer starts.
            if (globalId == 0)
                return;

            Globals index = (Globals) worldStateService.DataService.GetGLOBIndex(globalId);

            worldStateService.GlobalValues.SetValue(index, 1);

            // A second call replaces the running timer, so the cooldown restarts at the full
            // duration instead of ending early.
            if (cooldownTimer != 0)
                worldStateService.TimerService.Delete(cooldownTimer);

            cooldownTimer = worldStateService.TimerService.CreateTimer(durationS, (timerEntityId) =>
            {
                // Cleared first so a later StartCooldown does not delete a timer that has already
                // fired.
                cooldownTimer = 0;
                worldStateService.GlobalValues.SetValue(index, 0);
                Logging.Write(LogLevel.DEBUG, "E01B_Encryptid cooldown over");
            });

            Logging.Write(LogLevel.DEBUG, "E01B_Encryptid cooldown for {0:0}s", durationS);
        }



        public QuestsE01B_EncryptidTimerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
