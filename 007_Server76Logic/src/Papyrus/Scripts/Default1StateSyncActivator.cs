/*
 * Plays a synced animation on an activated object using values authored on the script. All three
 * Run overloads call Animate. Animate consumes the activation flag and reads the animation
 * variable name, a progress variable name and a duration in seconds from the script properties. It
 * passes them to QuestManager.AnimateObject with a starting value of 0. No object tracking or
 * component setup happens here.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class Default1StateSyncActivator : ScriptBase
    {
        public override void Run(AccountSession session, TesObject tesObject)
        {
            Animate(tesObject);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Animate(tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            Animate(tesObject);
        }

        private void Animate(TesObject target)
        {
            if (target == null || !target.IsActivated)
            {
                return;
            }
            // Cleared before the property check, so an activation with bad configuration is still
            // consumed.
            target.IsActivated = false;
            string variableName = GetStringProperty("SyncAnimName");
            // May be blank. It is passed through unchecked, unlike the animation name.
            string progressVariableName = GetStringProperty("SyncAnimProgressVariable");
            float animationDurationSeconds = GetFloatProperty("SyncAnimDuration");
            // Stops on a blank animation name or a duration of 0 or below, such as -1.
            if (string.IsNullOrWhiteSpace(variableName) || animationDurationSeconds <= 0)
            {
                return;
            }
            worldStateService.QuestManager.AnimateObject(target, variableName, progressVariableName, 0, animationDurationSeconds);
        }

        public override void Dispose()
        {
        }

        public Default1StateSyncActivator(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
