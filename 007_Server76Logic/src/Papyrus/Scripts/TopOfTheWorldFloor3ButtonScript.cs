/*
 * Sends every entry point of this button to one activation handler that picks a quest from a
 * keyword on the actor. Actors carrying the keyword named by the MTNS01_SignalBoosted_Keyword
 * property get Dialogue_RDR_Rose and LinkCustom01 enabled; all others get MTNS01_Intro and
 * LinkCustom01 disabled.
 */
namespace Server76.Logic.Papyrus.Scripts
{
    public class TopOfTheWorldFloor3ButtonScript : AuthoredTriggerScriptBase
    {
        public override void Run(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject)
            => Activate(session?.ActiveActor, tesObject);

        public override void Run(World.Classes.TesObject tesObject)
            => Activate(tesObject?.InteractingActor, tesObject);

        public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject)
            => Activate(actor, tesObject);

        private void Activate(World.Classes.Actor actor, World.Classes.TesObject button)
        {
            // Needs an actor whose session is set and a button still flagged as activated;
            // anything else returns with no change.
            if (actor?.Session == null || button == null || !button.IsActivated)
            {
                return;
            }
            // The activation is consumed before any other work, so a second call before the next
            // activation returns at the guard above.
            button.IsActivated = false;
            uint keyword = GetObjectProperty("MTNS01_SignalBoosted_Keyword");
            // The form id is written as 0x plus eight upper-case hex digits, so 0x1A2B becomes
            // "0x00001A2B"; a zero id skips the keyword check and takes the intro path.
            if (keyword != 0 && actor.HasKeyword($"0x{keyword:X8}"))
            {
                StartPlayerQuest(actor, button, "Dialogue_RDR_Rose");
                SetLinkedEnabled(button, "LinkCustom01", true);
                return;
            }
            StartPlayerQuest(actor, button, "MTNS01_Intro");
            SetLinkedEnabled(button, "LinkCustom01", false);
        }

        public override void Dispose() { }

        public TopOfTheWorldFloor3ButtonScript(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
