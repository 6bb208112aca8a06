using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Vending activator: when pressed, consumes the activation flag and
    /// tries to start the quest linked to the object.
    /// </summary>
    public class MTRz05VendScript : ScriptBase
    {
        public override void Run(AccountSession session, TesObject tesObject)
            => Press(session?.ActiveActor, tesObject);

        public override void Run(Actor actor, TesObject tesObject)
            => Press(actor, tesObject);

        private void Press(Actor actor, TesObject tesObject)
        {
            // Requires the activated flag and a known actor. A null session, or a session with no
            // active actor, does nothing.
            if (tesObject == null || !tesObject.IsActivated || actor == null)
                return;

            // Consume the activation flag before trying to start the quest
            tesObject.IsActivated = false;
            // The flag is already cleared at this point, so a second press before the object is
            // activated again returns early, whether or not the quest starts.
            worldStateService.QuestManager.TryQuestActivation(actor, tesObject);
        }

        public override void Init() { }
        public override void Dispose() { }

        public MTRz05VendScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService) { }
    }
}
