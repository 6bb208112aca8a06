/*
 * Applies the spell held in the RoboticsExpertFrenzySpell property to an actor when an activated
 * object is run. All three Run overloads find an actor and pass it to Cast.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class RoboticsExpertFrenzyCaster : ScriptBase
    {
        public override void Run(AccountSession session, TesObject tesObject)
        {
            // A null session gives a null actor, which Cast then rejects without doing anything.
            Cast(session?.ActiveActor, tesObject);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Cast(actor, tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            Cast(tesObject?.InteractingActor, tesObject);
        }

        private void Cast(Actor actor, TesObject tesObject)
        {
            if (actor == null || tesObject == null || !tesObject.IsActivated)
                return;

            // Clearing the flag consumes the activation. A second Run for the same object does
            // nothing until IsActivated is set again, and this holds even if no spell is applied.
            tesObject.IsActivated = false;

            uint spell = GetObjectProperty("RoboticsExpertFrenzySpell");
            if (spell != 0)
                worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(actor, spell, actor, 1f, 0u);
        }

        public override void Init()
        {
        }

        public override void Dispose()
        {
        }

        public RoboticsExpertFrenzyCaster(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
