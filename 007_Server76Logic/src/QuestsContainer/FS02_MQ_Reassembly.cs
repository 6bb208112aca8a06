/*
 * Runs the reassembly quest for one owning player. On start it places the Rose holotape in the
 * AbbieDesk container, and on resume it re-arms the detectors and replays pending stage handlers.
 * Stage handlers queue recordings through the base class and chain stage 410 to 450 to 500.
 * Activating a detector alias spends one upgraded transmitter, writes that detector's actor value
 * and records its stage; stage 260 follows once all five are recorded. Activating Rose while
 * holding the holotape, after stage 260 or 300 and before 400, takes the holotape and sets stage
 * 400.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// FS02_MQ_Reassembly minimal model: the five detector upgrades drive it, and the Rose hand-off
/// completes the run.
/// </summary>
public sealed class FS02_MQ_Reassembly : FreeStatesQuestBase
{
    private const uint UpgradedTransmitter = 1_540_044;
    private const uint RoseHolotape = 3_905_600;
    private const uint Uplink = 3_764_738;
    /// <summary>
    /// This is the only alias that CanAutoFillStoryAlias refuses to fill.
    /// </summary>
    private const uint RoseHolotapeAlias = 2;

    // Detector alias, install stage and the detector's actor value.
    private static readonly (uint Alias, ushort Stage, uint Value)[] Detectors =
    [
        (4, 210, 1_705_577),
        (5, 220, 1_705_554),
        (6, 230, 1_705_474),
        (7, 240, 1_705_468),
        (8, 250, 1_705_459)
    ];
    /// <summary>
    /// Detector activations count only from stage 200 on; stage 260 means all five detectors are
    /// done.
    /// </summary>
    private const ushort UpgradeStage = 200;
    private const ushort AllUpgradedStage = 260;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.FS02_MQ_Reassembly;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        // stage 50 places the Rose holotape in Abbie's desk.
        if (Story.HasStage(50) && !Story.HasStage(150)) PlaceRoseHolotape();
        // A server restart during the installs re-arms the surviving detector targets.
        if (Story.Resuming && Story.CurrentStage is >= UpgradeStage and < AllUpgradedStage)
            RestoreDetectors();
        // On resume, replays the handlers of stages that queue a scene or set the next stage, so
        // the step pending at that stage runs again.
        if (Story.Resuming && Story.CurrentStage is 50 or 400 or 410 or 450)
            OnStoryStage(Story.CurrentStage);
    }

    internal override bool CanAutoFillStoryAlias(uint aliasId) => aliasId != RoseHolotapeAlias;

    internal override IEnumerable<uint> AdditionalStoryTargetAliases(short objective)
    {
        // Objective 100 also marks Abbie's desk container.
        return objective == 100 ? [Story.AliasNamed("AbbieDesk")] : Array.Empty<uint>();
    }

    /// <summary>
    /// Picking up the holotape between stages 50 and 150 sets stage 150; the result is false in
    /// every case.
    /// </summary>
    internal override bool HandleStoryItemPickedUp(Actor? actor, uint itemRefId, uint itemBaseFormId)
    {
        if (actor?.EntityId == Story.OwningPlayer && itemBaseFormId == RoseHolotape &&
            Story.HasStage(50) && !Story.HasStage(150))
            Story.SetStage(150, true);
        return false;
    }

    private void PlaceRoseHolotape()
    {
        // A player who already holds the holotape skips placement and goes straight to stage 150.
        if (Story.World.Inventories.ContainerHasItem(Story.OwningPlayer, RoseHolotape))
        {
            Story.SetStage(150, true);
            return;
        }
        uint container = Story.AliasNamed("AbbieDesk");
        // uint.MaxValue means the alias is missing, and 0 or uint.MaxValue below means the entity
        // is missing; either case stops placement.
        if (container == uint.MaxValue || !Story.TryFillAliasFromPlan(container)) return;
        uint entity = Story.GetAliasEntityId(container);
        if (entity == 0 || entity == uint.MaxValue) return;
        // The container is created before the owner-scoped holotape is added to it.
        Story.World.Inventories.CreateContainer(entity);
        Story.World.Inventories.AddOwnerScopedContainerItem(entity, Story.OwnerActor!, RoseHolotape, 1);
    }

    private void Scene(string scene, string speaker, ushort completion)
    {
        PlayRecording(scene, speaker, completion);
    }

    internal override void OnStoryStage(ushort stage)
    {
        // Ignores calls where the quest has ended or no longer sits at this stage.
        if (!Story.Active || Story.CurrentStage != stage) return;
        switch (stage)
        {
            case 50:
                PlaceRoseHolotape();
                // PlaceRoseHolotape may set stage 150 when the player already holds the holotape;
                // if that moved CurrentStage off 50, the intro scene is skipped.
                if (Story.CurrentStage != stage) return;
                Scene("AbbieIntroScene", "FS02Player", 100);
                return;
            case 400:
                Scene("RoseScene", "Rose", 410);
                return;
            case 410:
                // Takes one uplink from the player, then moves on to stage 450, which sets 500.
                Story.World.Inventories.RemoveSome(Story.OwningPlayer, Uplink, 1, true);
                Story.SetStage(450, true);
                return;
            case 450:
                Story.SetStage(500, true);
                return;
            case UpgradeStage:
                RestoreDetectors();
                return;
        }
    }

    /// <summary>
    /// Recounts the detectors from their stages and checkpoint values. Each restored detector is
    /// marked and loses its targets, each unfixed one is counted, and the player is topped up with
    /// one transmitter per unfixed detector.
    /// </summary>
    private void RestoreDetectors()
    {
        Actor? owner = Story.OwnerActor;
        if (owner is null) return;
        int unfixed = 0;
        foreach (var detector in Detectors)
        {
            if (DetectorRestored(Story.HasStage(detector.Stage),
                    owner.TryGetDisplayValue(detector.Value, out float value) ? value : 0))
            {
                Story.MarkVirtualStage(detector.Stage);
                Story.RemoveTargetsForAlias(detector.Alias);
            }
            else unfixed++;
        }
        int owned = OwnedTransmitters();
        // Example: three unfixed detectors and one owned transmitter add two transmitters.
        if (unfixed > owned)
        {
            // One transmitter per unfixed detector; top up any shortfall.
            Story.World.Inventories.AddItem(Story.OwningPlayer, UpgradedTransmitter, unfixed - owned);
            Common.Logging.Write(Common.LogLevel.Information, "FS02_MQ_Reassembly: topped up {0} upgraded transmitter(s) for player {1:X8}",
                unfixed - owned, Story.OwningPlayer);
        }
        // If all five detectors are restored, stage 260 is set at once.
        if (unfixed == 0) Story.SetStage(AllUpgradedStage, true);
    }

    /// <summary>
    /// Example: a detector whose stage is not done but whose value is 1 counts as restored; a value
    /// of 0.5 does not.
    /// </summary>
    internal static bool DetectorRestored(bool stageDone, float checkpoint) => stageDone || checkpoint >= 1;

    /// <summary>
    /// True after stage 260 or 300 and before stage 400; the stage check is passed in as a
    /// function.
    /// </summary>
    internal static bool CanGiveRoseHolotape(Func<ushort, bool> done) =>
        (done(AllUpgradedStage) || done(300)) && !done(400);

    internal override bool WatchesStoryAliasEvent(uint aliasId, string kind) =>
        kind == "activated" && (aliasId == Story.AliasNamed("Rose") ||
            Detectors.Any(detector => detector.Alias == aliasId));

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        if (kind == "activated" && aliasId == Story.AliasNamed("Rose"))
        {
            // Rose activations return true whether or not the hand-off happens.
            if (actorEntityId == Story.OwningPlayer && CanGiveRoseHolotape(Story.HasStage) &&
                Story.World.Inventories.ContainerHasItem(Story.OwningPlayer, RoseHolotape))
            {
                Story.World.Inventories.RemoveSome(Story.OwningPlayer, RoseHolotape, 1, true);
                Story.SetStage(400, true);
            }
            return true;
        }
        int index = Array.FindIndex(Detectors, detector => detector.Alias == aliasId);
        if (kind != "activated" || index < 0) return false;
        var info = Detectors[index];
        // The event is consumed with no effect when another actor activates, the detector's stage
        // is done, stage 200 is neither current nor reached, or stage 260 is already set.
        if (actorEntityId != Story.OwningPlayer || Story.HasStage(info.Stage) ||
            (Story.CurrentStage < UpgradeStage && !Story.HasStage(UpgradeStage)) ||
            Story.HasStage(AllUpgradedStage)) return true;
        if (!Story.World.Inventories.ContainerHasItem(Story.OwningPlayer, UpgradedTransmitter))
        {
            Common.Logging.Write(Common.LogLevel.Information,
                "FS02_MQ_Reassembly: player {0:X8} has no upgraded transmitter for detector alias {1}", Story.OwningPlayer, aliasId);
            return true;
        }
        Story.World.Inventories.RemoveSome(Story.OwningPlayer, UpgradedTransmitter, 1, true);
        Story.OwnerActor?.SetActorValue(info.Value, 1, true, 0, 0, 0, 1);
        Story.RemoveTargetsForAlias(info.Alias);
        // Only a detector stage above the current stage is set; an earlier one is recorded as a
        // virtual stage instead.
        if (info.Stage > Story.CurrentStage) Story.SetStage(info.Stage, true);
        else Story.MarkVirtualStage(info.Stage);
        // After each install, stage 260 is set once all five detector stages are recorded.
        if (Story.Active && !Story.HasStage(AllUpgradedStage) && Detectors.All(d => Story.HasStage(d.Stage)))
            Story.SetStage(AllUpgradedStage, true);
        return true;
    }

    private int OwnedTransmitters()
    {
        // If GetQuantity throws, the count falls back to 1 or 0 from a presence check; unchecked
        // lets a count above int.MaxValue wrap instead of throwing on the cast.
        try { return unchecked((int)Story.World.Inventories.GetQuantity(Story.OwningPlayer, UpgradedTransmitter)); }
        catch { return Story.World.Inventories.ContainerHasItem(Story.OwningPlayer, UpgradedTransmitter) ? 1 : 0; }
    }
}
