/*
 * When an actor spawns, sets limb-condition actor values to 0 according to four boolean
 * properties. Each flag is paired with an object property naming the actor value to set. Spawned
 * objects that are not actors are ignored.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Crippling spawner user logic. When an actor spawns, each enabled cripple
    /// flag (bLeftLeg / bRightLeg / bLeftArm / bRightArm) sets the matching
    /// limb condition actor value to 0.
    /// </summary>
    public class Defaultcrippleonload : ScriptBase
    {
        public override void OnObjectSpawn(TesObject tesObject)
        {
            if (tesObject is not Actor actor)
            {
                return;
            }

            ApplyDamage(actor, "bLeftLeg", "LeftMobilityCondition");
            ApplyDamage(actor, "bRightLeg", "RightMobilityCondition");
            ApplyDamage(actor, "bLeftArm", "LeftAttackCondition");
            ApplyDamage(actor, "bRightArm", "RightAttackCondition");
        }

        /// <summary>
        /// Skips the limb when its flag is false or missing, or when its actor-value property is
        /// unset (0).
        /// </summary>
        private void ApplyDamage(Actor actor, string enabledProperty, string actorValueProperty)
        {
            if (!GetBooleanProperty(enabledProperty, false))
            {
                return;
            }

            uint actorValue = GetObjectProperty(actorValueProperty);
            if (actorValue == 0)
            {
                return;
            }

            // Sets the value to 0, using the configured actor-value form id.
            actor.SetActorValue(actorValue, 0f, false, 0f, 0f, 100f, 0);
        }

        public override void Dispose()
        {
        }

        public Defaultcrippleonload(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
