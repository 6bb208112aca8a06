/*
 * Trigger that advances a quest stage for each player who enters, using that player's own story
 * teller for the quest named by BaseQuest.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class BoS01PerPlayerSetStageTriggerScript : ScriptBase {
    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    public override void OnTriggerEnter(Actor actor, TesObject trigger) {
        if (actor?.Session == null)
            return;

        uint questForm = GetObjectProperty("BaseQuest");
        int stage = GetIntProperty("stage", -1);
        // The stage must fit a ushort; the -1 default for a missing property fails here.
        if (questForm == 0 || stage < 0 || stage > ushort.MaxValue
            || !worldStateService.StoryTellers.TryResolveQuest(questForm, out var quest))
            return;

        StoryTeller.StoryTeller tale = worldStateService.StoryTellers.Get(actor.EntityId, quest);
        ushort targetStage = (ushort)stage;
        // The stage is set only when the player's quest is active, defines that stage and has not
        // reached it yet.
        if (tale?.Active != true || !tale.DefinesStage(targetStage) || tale.HasStage(targetStage))
            return;

        tale.SetStage(targetStage, true);
    }

    public override void Dispose() { }

    public BoS01PerPlayerSetStageTriggerScript(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService) { }
}
