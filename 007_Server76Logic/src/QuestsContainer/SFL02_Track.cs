/*
 * Runs the sfl02_track story for its owning player and fills plan aliases as stages arrive. Stage
 * 450 spawns a flying cargobot that heads for a marker above the landing point. A polling timer
 * then sets stage 460 on arrival and queues the Vertibot scene toward stage 500. At stage 500,
 * activating the vertibot with a signal booster consumes one booster, sets 550 and 600 and sends
 * the bot upward, after which a timer sets 700. From stage 700, tuning the radio to the tracker
 * beacon's frequency sets 800, and finishing the story removes the marker and the bot and stops
 * polling.
 */
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using WorldManagers = Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class SFL02_Track : StoryTellerQuestBase
{
    public override void Init(WorldManagers.StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.sfl02_track;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        Fill("SFL02Player", "Hardball", "HardballTrigger");
    }

    /// <summary>
    /// Only activation events on the Vertibot alias are requested.
    /// </summary>
    internal override bool WatchesStoryAliasEvent(uint aliasId, string kind) =>
        kind == "activated" && aliasId == Story!.AliasNamed("Vertibot");

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        // The event is left unhandled unless the owner activates the Vertibot alias after stage
        // 500 has been reached.
        if (kind != "activated" || aliasId != Story!.AliasNamed("Vertibot") ||
            actorEntityId != Story.OwningPlayer || !Story.HasStage(500))
            return false;

        uint booster = Story.BoundForm("SFL02_Track_SignalBooster");
        // If the booster is unbound or the owner holds none, the event is still claimed but
        // nothing changes.
        if (booster == 0 || (Story.OwnerActor?.Inventory.GetItem(booster)?.Count ?? 0u) == 0)
            return true;
        Story.World.Inventories.RemoveSome(Story.OwningPlayer, booster, 1);
        Set(550);
        Set(600);
        DepartWithBooster();
        return true;
    }

    internal override bool HandleStoryRadioTuned(Actor actor, float frequency)
    {
        if (actor?.EntityId != Story!.OwningPlayer || !Story.HasStage(700) || Story.HasStage(800))
            return false;
        var beacon = Story.World.DataService.Get<REFR>(TrackerRadioRef);
        // Both frequencies are truncated to int before the comparison, so tuning to 91.7 matches a
        // beacon set at 91.2.
        if (beacon?.Radio is null || (int)beacon.Radio.Frequency != (int)frequency)
            return false;
        Story.SetStage(800);
        return true;
    }

    internal override void OnStoryStage(ushort stage)
    {
        switch (stage)
        {
            case 10:
                // Stage 10 moves to 25 only if neither 50 nor 100 has been reached.
                if (!Story!.HasStage(50) && !Story.HasStage(100))
                    Story.SetStage(25);
                break;
            case 275:
                Give("SFL02_Track_VertibotTerminalCode");
                break;
            case 400:
                Fill("VertibotTerminal", "VertibotSpawnMarker", "VertibotLandMarker");
                break;
            case 450: SpawnCargobot(); break;
            case 700: Fill("RandyBeaconMarker"); break;
            case 800: Fill("RandyBeacon", "RandyBeaconMarker"); break;
            case 900:
                Fill("Randy", "Nari", "HolotapeRandy", "HolotapeNari", "NariHazmatSuit", "NariIDCard");
                break;
            case 910: case 920:
                // Whichever of 910 and 920 arrives second sets 1000, and 1010 and 1020 work the
                // same way for 1100.
                if (Story!.HasStage(910) && Story.HasStage(920)) Set(1000);
                break;
            case 1010: case 1020:
                if (Story!.HasStage(1010) && Story.HasStage(1020)) Set(1100);
                break;
            case 1100:
                Fill("DyerChemEntranceTrigger", "DyerChemIDCardReader");
                break;
            case 1200:
                Fill("HolotapeLucy", "Lucy");
                break;
        }
    }

    /// <summary>
    /// The spawned bot and its current flight marker are owned here and removed in
    /// OnStoryFinishing.
    /// </summary>
    private Actor? cargobot;
    private TesObject? flightMarker;
    /// <summary>
    /// Id of the arrival poll timer, where 0 means no timer is running; arrivalPolls counts that
    /// timer's callbacks.
    /// </summary>
    private uint arrivalTimer;
    private int arrivalPolls;
    private const uint TrackerRadioRef = 0x32CE28u;
    /// <summary>
    /// Used as both the base id and the resource id of every spawned flight marker.
    /// </summary>
    private const uint XMarkerBase = 0x00003bu;

    // The cargobot materializes at the spawn marker and flies to the land marker.
    private void SpawnCargobot()
    {
        // Only one cargobot is spawned per instance.
        if (cargobot is not null) return;
        uint spawn = Story!.AliasNamed("VertibotSpawnMarker");
        uint land = Story.AliasNamed("VertibotLandMarker");
        // Fills both markers before their positions are resolved; stage 400 fills them as well.
        Fill("VertibotSpawnMarker", "VertibotLandMarker");
        var origin = Story.ResolvePosition(Story.GetAliasEntityId(spawn));
        var landPos = Story.ResolvePosition(Story.GetAliasEntityId(land));
        // The base NPC is the CreateObject of the Vertibot alias in the plan, or 0 when the plan
        // has no definition for that alias.
        uint baseNPC = Story.Plan.RefAliasDef(Story.AliasNamed("Vertibot"))
            ?.CreateObject ?? 0;
        var npc = Story.World.DataService.Get<ESM.Signatures.NPC_>(baseNPC);
        if (origin is null || landPos is null || npc is null) return;

        // The enum names are built from the hex form ids, and a failed parse leaves the enum at
        // its default value.
        Enum.TryParse("NPC_" + TypeHelpers.ToHex(baseNPC), out FormIndexLists.NPCs npcForm);
        Enum.TryParse("RACE_" + TypeHelpers.ToHex(npc.Race), out FormIndexLists.RaceList race);
        cargobot = Story.World.NPCDataHelper.BuildNPC(new World.Helpers.NPCDefinition
        {
            achrID = 0,
            npcID = baseNPC,
            npc = npcForm,
            templateNPC = npcForm,
            race = race,
            Name = string.Empty,
            position = origin.Value,
            rotation = Vector3.Zero,
            spawnlocationCell = WorldStateService.Appalachia,
            realCellID = WorldStateService.Appalachia,
            dialog = new List<World.Helpers.ActorDialog>(),
            health = 500,
            resourceId = baseNPC
        });
        if (cargobot is null) return;
        // Binds the spawned bot's entity to the Vertibot alias.
        Story.FillAlias(Story.AliasNamed("Vertibot"), cargobot.EntityId, baseNPC);
        cargobot.AI.SetCanFly(true);
        cargobot.AI.SetIsFlying(true);
        cargobot.AI.SetFlyState(FlyState.FlyingCruise);
        cargobot.AI.SetCanRoam(false);
        cargobot.AI.SetHoverOnArrival(true);
        cargobot.UpdateComponent<Data.Snapshots.Components.RemoteServerActorBehaviorComponent>((item) =>
        {
            item.BehaviorComponent.FlyState = FlyState.FlyingCruise;
        });
        // The bot targets a marker 256 units above the landing position, or the land alias entity
        // when the marker could not be created.
        flightMarker = Story.World.ObjectManager.CreateAndSpawnObject(
            Story.World.PoolService.GetFreeID(WorldManagers.PoolTypes.ENTITY),
            XMarkerBase, XMarkerBase, 1f, Vector3.Zero, landPos.Value + new Vector3(0, 0, 256),
            WorldStateService.Appalachia);
        cargobot.AI.SetMoveToTarget(flightMarker?.EntityId ?? Story.GetAliasEntityId(land));

        // The poll counter is reset before each new arrival timer starts.
        arrivalPolls = 0;
        arrivalTimer = Story.World.TimerService.CreateTimer(1, _ => PollArrival(landPos.Value), true, true, false, 0);
    }

    private void PollArrival(Vector3 destination)
    {
        arrivalPolls++;
        if (!Story!.Active || cargobot is null || cargobot.IsDead)
        {
            StopArrivalTimer();
            return;
        }
        // Keeps waiting while the bot is more than 500 units away, but gives up after 45 polls.
        // For example, on poll 45 at 800 units the code proceeds as if the bot had arrived.
        if (Vector3.Distance(cargobot.Position, destination) > 500 && arrivalPolls < 45)
            return;
        StopArrivalTimer();
        Set(460);
        // When the scene cannot be queued, stage 500 is set directly.
        if (!Story.TryQueueSimpleScene("Vertibot", Story.AliasNamed("Vertibot"), 500))
            Set(500);
    }

    private void DepartWithBooster()
    {
        if (cargobot is not null)
        {
            // The departure point is 3000 units straight above the bot's current position.
            var departure = cargobot.Position + new Vector3(0, 0, 3000);
            flightMarker = Story!.World.ObjectManager.CreateAndSpawnObject(
                Story.World.PoolService.GetFreeID(WorldManagers.PoolTypes.ENTITY),
                XMarkerBase, XMarkerBase, 1f, Vector3.Zero, departure, WorldStateService.Appalachia);
            cargobot.AI.SetHoverOnArrival(false);
            cargobot.AI.SetMoveToTarget(flightMarker?.EntityId ?? 0);
        }
        // Starts whether or not a bot exists, and sets 700 only while the story is active, has
        // reached 600 and has not yet reached 700.
        Story!.World.TimerService.CreateTimer(3, _ =>
        {
            if (Story.Active && Story.HasStage(600) && !Story.HasStage(700))
                Story.SetStage(700);
        }, false, false, false, 0);
    }

    private void StopArrivalTimer()
    {
        // Returns early when no timer is recorded, so repeated calls do nothing.
        if (arrivalTimer == 0) return;
        Story!.World.TimerService.Delete(arrivalTimer);
        arrivalTimer = 0;
    }

    /// <summary>
    /// Stops polling and removes the current marker and bot so that none of them outlive the story.
    /// </summary>
    internal override void OnStoryFinishing(bool failed)
    {
        StopArrivalTimer();
        if (flightMarker is not null)
        {
            Story!.World.ObjectManager.RemoveObject(flightMarker.EntityId,
                flightMarker.ResourceId, flightMarker.ReferenceFormID);
            flightMarker = null;
        }
        if (cargobot is not null) { Story!.World.DespawnActor(cargobot); cargobot = null; }
    }
    private void Give(string binding)
    {
        uint form = Story!.BoundForm(binding);
        // Adds one only when the form is bound, an owner actor exists and the owner holds none of
        // the item.
        if (form != 0 && Story.OwnerActor is { } owner && owner.Inventory.GetItem(form)?.Count is null or 0)
            Story.World.Inventories.AddItem(Story.OwningPlayer, form, 1, -2, true,
                Data.Snapshots.Structs.ItemTransferReason.CONAD_Encounter);
    }

    private void Fill(params string[] names)
    {
        foreach (var n in names)
        {
            uint id = Story!.AliasNamed(n);
            if (id != uint.MaxValue)
                Story.TryFillAliasFromPlan(id);
        }
    }

    // Returns true only when the stage was new.
    private bool Set(ushort stage)
    {
        if (Story!.HasStage(stage)) return false;
        Story.SetStage(stage);
        return true;
    }
}
