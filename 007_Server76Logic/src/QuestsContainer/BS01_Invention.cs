/*
 * Runs a quest with several branches. A delayed stage is set through a QuestStageWait timer after
 * start or after stage 300. Stages in groups of three combine into a follow-up stage once all
 * three are set. Component outcome stages give the player an item and may advance the quest.
 * Stages 740 and 1200 start enemy fights, which advance to 750 or 1300 once all enemies in the
 * collection die. Tick checks both fights about once a second and refills the enemy collection
 * when the player is back near its spawn marker. Set guards every advance, so a stage already set
 * is never set again.
 */
using System.Collections.Generic;
using System.Numerics;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Classes;

namespace Server76.Logic.QuestsContainer;

public sealed class BS01_Invention : StoryTellerQuestBase
{
    /// <summary>
    /// Each component has four outcome stages: base and base+1 give the intact item, base+2 the
    /// damaged item and base+3 the destroyed item. HasOutcome relies on this layout.
    /// </summary>
    private static readonly IReadOnlyDictionary<ushort, string> ComponentRewards = new Dictionary<ushort, string>
    {
        [910] = "BS01_Invention_CoreProcessingUnit_MiscItem",
        [911] = "BS01_Invention_CoreProcessingUnit_MiscItem",
        [912] = "BS01_Invention_CoreProcessingUnit_Damaged_MiscItem",
        [913] = "BS01_Invention_CoreProcessingUnit_Destroyed_MiscItem",
        [920] = "BS01_Invention_IonAccelerator_MiscItem",
        [921] = "BS01_Invention_IonAccelerator_MiscItem",
        [922] = "BS01_Invention_IonAccelerator_Damaged_MiscItem",
        [923] = "BS01_Invention_IonAccelerator_Destroyed_MiscItem",
        [930] = "BS01_Invention_PressureGauge_MiscItem",
        [931] = "BS01_Invention_PressureGauge_MiscItem",
        [932] = "BS01_Invention_PressureGauge_Damaged_MiscItem",
        [933] = "BS01_Invention_PressureGauge_Destroyed_MiscItem",
        [1010] = "BS01_Invention_InductionCoil_MiscItem",
        [1011] = "BS01_Invention_InductionCoil_MiscItem",
        [1012] = "BS01_Invention_InductionCoil_Damaged_MiscItem",
        [1013] = "BS01_Invention_InductionCoil_Destroyed_MiscItem"
    };
    /// <summary>
    /// Seconds gathered since the last check in Tick.
    /// </summary>
    private float recoveryElapsed;
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = Common.FormIDRemapper.FormIndexLists.Quests.BS01_Invention;
        base.Init(eventData);
    }
    internal override void OnStoryStarted()
    {
        Fill("Player", "Valdez_Base_Ref", "SubstructureDoor_Ref");
        ScheduleValdezArrival();
    }

    internal override bool WatchesStoryAliasEvent(uint aliasId, string kind)
    {
        // Only death events on the two enemy collections are claimed.
        return kind == "death" && (aliasId == Story.AliasNamed("EWSModule_Enemies_RefCollection")
            || aliasId == Story.AliasNamed("UltraciteFight_Enemies_RefCollection"));
    }

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        // Every death checks whether the whole collection is dead. Set then refuses a stage
        // already set, so later deaths return false.
        if (kind == "death" && Story.AliasActorsAllDead(aliasId))
        {
            if (aliasId == Story.AliasNamed("EWSModule_Enemies_RefCollection") && Story.HasStage(740))
            {
                return Set(750);
            }
            if (aliasId == Story.AliasNamed("UltraciteFight_Enemies_RefCollection")
                && Story.HasStage(1200))
            {
                return Set(1300);
            }
        }
        return false;
    }

    /// <summary>
    /// Holds the pending timer that sets the delayed stage, so OnStoryFinished can cancel it.
    /// </summary>
    private readonly QuestStageWait valdezWait = new QuestStageWait();

    internal override void OnStoryStage(ushort stage)
    {
        if (stage == 300)
        {
            ScheduleValdezArrival();
        }

        // The check fires on whichever of the three stages arrives last. For the order 520, 510,
        // 530, nothing happens until 530, when all three are present and the bound stage (default
        // 600) is set.
        if ((stage == 510 || stage == 520 || stage == 530) && Story.HasStage(510)
            && Story.HasStage(520) && Story.HasStage(530))
        {
            Set((ushort)Story.BoundInt("AllDocumentsCollectedStage", 600));
        }
        else if ((stage == 710 || stage == 720 || stage == 730) && Story.HasStage(710)
            && Story.HasStage(720) && Story.HasStage(730))
        {
            Set(800);
        }
        else if (stage == 740)
        {
            StartCollection("WiringFight_SpawnCenterMarker", "EWSModule_Enemies_RefCollection");
        }
        else if (ComponentRewards.TryGetValue(stage, out string? reward))
        {
            Give(reward);
            // For example, stage 912 gives the damaged processing unit. If 920–923 and 930–933
            // each already have a stage set, the gathered stage (default 1000) follows. The range
            // check keeps induction coil stages out of this branch.
            if (stage >= 910 && stage <= 933 && HasOutcome(910) && HasOutcome(920) && HasOutcome(930))
            {
                Set((ushort)Story.BoundInt("InitialComponentsGatheredStage", 1000));
            }
            else if (stage >= 1010 && stage <= 1013)
            {
                // Any induction coil outcome advances straight to the extraction stage, default
                // 1100.
                Set((ushort)Story.BoundInt("UltraciteBatteryExtractionStage", 1100));
            }
        }
        else if (stage == 1200)
        {
            StartCollection("UltraciteFight_SpawnCenterMarker", "UltraciteFight_Enemies_RefCollection");
        }
    }

    public override void Tick(float deltaTime)
    {
        // Once the player nears an authored spawn marker, retry an unresolved set.
        if (Story?.Active != true || (recoveryElapsed += deltaTime) < 1.0f)
        {
            return;
        }
        // Resetting to zero drops the overshoot past one second, so the interval drifts slightly
        // longer.
        recoveryElapsed = 0;
        if (Story.HasStage(740) && !Story.HasStage(750))
        {
            RestoreCollection("WiringFight_SpawnCenterMarker", "EWSModule_Enemies_RefCollection");
        }
        if (Story.HasStage(1200) && !Story.HasStage(1300))
        {
            RestoreCollection("UltraciteFight_SpawnCenterMarker", "UltraciteFight_Enemies_RefCollection");
        }
    }

    private void RestoreCollection(string markerName, string collectionName)
    {
        Fill(markerName);
        TesObject? marker = Story.ResolveEntity(Story.GetAliasEntityId(Story.AliasNamed(markerName)));
        Actor? player = Story.OwnerActor;
        // Squared distance is compared with 4000², which avoids a square root. A player in the
        // same location 3000 units away gives 9,000,000 ≤ 16,000,000, so the collection is filled
        // again.
        if (marker != null && player != null && marker.LocationId == player.LocationId
            && Vector3.DistanceSquared(marker.Position, player.Position) <= 4_000f * 4_000f)
        {
            StartCollection(markerName, collectionName);
        }
    }

    private void ScheduleValdezArrival()
    {
        // The target stage defaults to 350 and the delay to 7 seconds.
        ushort next = (ushort)Story.BoundInt("DungeonValdezEnableStage", 350);
        // Passes HasStage, trigger stage 300, the target stage, the delay and a timer factory to
        // valdezWait. The completion callback checks Story.Active when it fires, so an inactive
        // story is not advanced.
        valdezWait.Restore(Story.HasStage, 300,
            next, Story.BoundFloat("ValdezEntranceTime", 7.0f),
            (delay, callback) => Story.World.TimerService.CreateTimer(delay, _ => callback(), false, false),
            () => { if (Story.Active) { Story.SetStage(next, true); } });
    }

    internal override void OnStoryFinished(bool failed)
    {
        // Cancels any pending Valdez timer so it cannot fire after the quest ends.
        valdezWait.Cancel();
    }

    /// <summary>
    /// HasOutcome(920), for example, is true if any stage from 920 to 923 is set.
    /// </summary>
    private bool HasOutcome(ushort first) =>
        Story.HasStage(first) || Story.HasStage((ushort)(first + 1))
        || Story.HasStage((ushort)(first + 2)) || Story.HasStage((ushort)(first + 3));

    private void StartCollection(string markerName, string collectionName)
    {
        Fill(markerName);
        uint alias = Story.AliasNamed(collectionName);
        if (alias != uint.MaxValue)
        {
            Story.TryFillAliasCollectionFromPlan(alias);
        }
    }

    private void Give(string binding)
    {
        uint item = Story.BoundForm(binding);
        // The item is given only when the binding resolves and the owner actor holds none. It goes
        // to OwningPlayer, not to the actor that was checked.
        if (item != 0 && Story.OwnerActor is Actor owner && (owner.Inventory.GetItem(item)?.Count ?? 0) == 0)
        {
            Story.World.Inventories.AddItem(Story.OwningPlayer, item, 1, -2,
                transferReason: ItemTransferReason.AddedByStoryTeller, supressFanfare: true);
        }
    }

    private void Fill(params string[] names)
    {
        foreach (string name in names)
        {
            uint alias = Story.AliasNamed(name);
            if (alias != uint.MaxValue)
            {
                Story.TryFillAliasFromPlan(alias);
            }
        }
    }

    private bool Set(ushort stage)
    {
        // Stage 0 counts as no stage. The return value tells callers such as HandleStoryAliasEvent
        // whether anything advanced.
        if (stage == 0 || Story.HasStage(stage))
        {
            return false;
        }
        Story.SetStage(stage, true);
        return true;
    }
}
