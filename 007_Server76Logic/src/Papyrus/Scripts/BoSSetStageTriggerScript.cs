/*
 * Sets a quest stage for a player who crosses a trigger volume, either on entry or on exit
 * depending on the bOnLeave property. Both trigger handlers call SetStage. SetStage reads the
 * quest, the target stage and an optional prerequisite stage from the script's properties, then
 * asks the per-actor storyteller to apply the stage. The Run overloads and Dispose do nothing.
 */
namespace Server76.Logic.Papyrus.Scripts;

using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;

public sealed class BoSSetStageTriggerScript : ScriptBase
{
    public override TrapVolume? ContactVolume => TrapVolume.Footprint;

    public BoSSetStageTriggerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override void OnTriggerEnter(Actor? actor, TesObject tesObject)
    {
        if (!GetBooleanProperty("bOnLeave"))
            SetStage(actor);
    }

    public override void OnTriggerLeave(Actor? actor, TesObject tesObject)
    {
        if (GetBooleanProperty("bOnLeave"))
            SetStage(actor);
    }

    /// <summary>
    /// Only a session-bound actor who already holds an instance of the quest is advanced. A missing
    /// pStageToSet defaults to -1, and that value, like any value outside 0..65535, makes the call
    /// a no-op.
    /// </summary>
    private void SetStage(Actor? actor)
    {
        if (actor?.IsSessionBound != true)
            return;

        var questId = GetObjectProperty("pBoSQuest");
        var stage = GetIntProperty("pStageToSet", -1);
        if (questId == 0 || stage is < 0 or > ushort.MaxValue ||
            !worldStateService.StoryTellers.TryResolveQuest(questId, out var quest) ||
            actor.GetQuestInstance(quest) == null)
            return;

        var storyteller = worldStateService.StoryTellers.Get(actor.EntityId, quest);
        var questStage = (ushort)stage;
        var preReqStage = GetIntProperty("pPreReqStage", -1);
        // Example: with pPreReqStage 20, a storyteller at stage 10 and stage 20 never set, the
        // method returns early. At stage 25, or once stage 20 is set, it proceeds.
        if (preReqStage > 0 && storyteller != null && storyteller.CurrentStage < preReqStage && !storyteller.HasStage((ushort)preReqStage))
            return;

        // The stage is applied only once, so entering the volume again does not set it twice.
        if (storyteller?.Active == true && storyteller.DefinesStage(questStage) && !storyteller.HasStage(questStage))
            storyteller.SetStage(questStage, true);
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
    }

    public override void Run(TesObject tesObject)
    {
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
    }

    public override void Dispose()
    {
    }
}
