/*
 * Handles activation by first letting the quest manager claim it, and otherwise showing one of two
 * messages. Which message is shown depends on whether the player holds the quest in the pBoSZ04
 * property. Session activations are forwarded to the actor overload.
 */
namespace Server76.Logic.Papyrus.Scripts;

using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

public class BoSz04_CentrifugeScript : AuthoredTriggerScriptBase
{
    public override TrapVolume? ContactVolume => null;
    public override void Init() { }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        Run(session?.ActiveActor, tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (actor is null || tesObject is null)
            return;

        // A true result means the quest manager handled the activation, so no message is shown.
        if (worldStateService.QuestManager.TryQuestActivation(actor, tesObject))
            return;

        var questID = GetObjectProperty("pBoSZ04");
        var quest = (Quests)worldStateService.DataService.GetQUSTIndex(questID);
        // If the quest is unset or the actor lacks it, the powered-down message is shown;
        // otherwise the missing-DNA message is shown.
        if (questID == 0 || actor.GetQuestInstance(quest) is null)
            ShowMessage(actor, "pBoSZ04CentrifugePoweredDownMessage");
        else
            ShowMessage(actor, "pBoSZ04CentrifugeMissingDNAMessage");
    }
    public override void Dispose() { }

    public BoSz04_CentrifugeScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
