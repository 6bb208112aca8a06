/*
 * Reveals a cave code once per activation of the scripted object. Each Run overload picks an actor
 * and hands it to RevealCode: the session's active actor, the object's interacting actor, or the
 * actor given.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class W05_RE_BlacklightActivatorScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
    {
        public override void Init()
        {
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            RevealCode(session?.ActiveActor, tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            RevealCode(tesObject?.InteractingActor, tesObject);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            RevealCode(actor, tesObject);
        }

        private void RevealCode(Actor actor, TesObject tesObject)
        {
            // A null session or object becomes a null actor through ?. and ends the call here.
            // Clearing IsActivated afterwards means a second run reveals nothing until the object
            // is activated again.
            if (actor == null || tesObject == null || !tesObject.IsActivated)
            {
                return;
            }

            W05Vault79CaveCode.Reveal(worldStateService, actor);
            tesObject.IsActivated = false;
        }

        public override void Dispose()
        {
        }
    }
}
