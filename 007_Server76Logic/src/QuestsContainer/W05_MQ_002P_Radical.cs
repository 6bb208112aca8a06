/*
 * Runs one quest's script on the StoryTellerQuestBase hooks. At start it picks the entry stage
 * from an actor value and gives back any quest item the player should still hold. Stage callbacks
 * hand out items, queue scenes and spawn enemies. A once-per-second Tick finds the player's placed
 * Sign object, fills aliases 9 and 56 and checks its power. Once the player is near the sign after
 * stage 450, Tick spawns the alias-8 actor or the two gangers (aliases 11 and 12), and their
 * deaths move the stages toward 799, the Note and 1000.
 */
using System.Numerics;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class W05_MQ_002P_Radical : StoryTellerQuestBase
{
    private const uint Sign = 4257379u;
    private const uint Plans = 4257386u;
    private const uint Tape = 5519478u;
    private const uint Note = 4257387u;
    /// <summary>
    /// Sums deltaTime so Tick's body runs about once per second; it is reset to 0 rather than
    /// reduced, so with 0.4-second ticks the body runs on the third tick (1.2) and the extra 0.2 is
    /// dropped.
    /// </summary>
    private float elapsed;
    private const uint KnowsRadicalsLocationAv = 5529006u;

    public override void Init(StoryManagerEventData data)
    {
        QuestIndex = (FormIndexLists.Quests)0x2ecUL;
        base.Init(data);
    }

    internal override bool CanAutoFillStoryAlias(uint id)
    {
        // These ten ids are never filled by the base; this class fills 8, 9, 11, 12 and 56 itself
        // through FillAlias.
        bool neverAutoFilled = id == 5 || id == 8 || id == 9 || id == 11 || id == 12 || id == 15 || id == 26 || id == 56 ||
                    id == 60 || id == 61;
        return !neverAutoFilled;
    }

    internal override void OnStoryStarted()
    {
        // Only a story with neither entry stage gets one, so a resumed story keeps its progress;
        // an actor value of 1 or more skips straight to 1000.
        if (!Story.HasStage(100) && !Story.HasStage(1000))
        {
            Story.OwnerActor.TryGetDisplayValue(KnowsRadicalsLocationAv, out var knowsLocation);
            Advance(knowsLocation >= 1f ? (ushort)1000 : (ushort)100);
        }

        // Each check covers the span between the stage that grants an item and the stage that uses
        // it up; Give adds nothing if the player already holds one.
        if (Story.HasStage(110) && !Story.HasStage(200)) Give(Plans);
        if (Story.HasStage(400) && !Story.HasStage(460)) Give(Tape);
        if (Story.HasStage(799) && !Story.HasStage(1000)) Give(Note);
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage == 110) Give(Plans);
        if (stage == 200) Story.World.Inventories.LearnRecipe(Story.OwnerActor, 4257388u);
        if (stage == 400)
        {
            Give(Tape);
            Story.CompleteObjective(125, 0);
            Story.TryQueueAuthoredScene("0400_PlayerPowerSign");
        }

        if (stage == 450) Story.TryQueueAuthoredScene("0450_RadioSignConnected");
        if (stage == 460) Story.World.Inventories.RemoveSome(Story.OwningPlayer, Tape, 1u);
        if (stage == 501) Story.TryQueueAuthoredScene("0500_TreasureHunter_Scene", 0, null);
        if (stage == 610) Story.TryQueueAuthoredScene("600_GangerScene", 0, null);

        // SpawnGangers does nothing unless the sign in alias 9 is within 1500 units of the owner,
        // so a later Tick may retry it.
        if (stage is 515 or 525 or 599) SpawnGangers();
        if (stage is 720 or 725 or 735 or 736 or 760) Advance(799);
        if (stage == 799)
        {
            Give(Note);
            Advance(800);
        }
    }

    internal override bool HandleStoryBookRead(Actor player, uint itemRefId, uint itemBaseFormId)
    {
        // A null player gives a null EntityId, which never equals the owner, so only the owner's
        // reads count.
        if (player?.EntityId != Story.OwningPlayer) return false;
        if (itemBaseFormId == Plans && Story.HasStage(110))
        {
            Advance(200);
            return true;
        }

        if (itemBaseFormId == Note && Story.HasStage(799))
        {
            Advance(1000);
            return true;
        }

        return false;
    }

    internal override bool HandleStoryWorkshopObjectPlaced(Actor player, TesObject placed)
    {
        // Filling alias 9 and checking power here lets a sign that is already powered reach stage
        // 400 without waiting for Tick.
        if (player?.EntityId != Story.OwningPlayer || placed?.ReferenceFormID != Sign) return false;
        Story.FillAlias(9u, placed.EntityId);
        CheckPower(placed);
        return true;
    }

    private void CheckPower(TesObject sign)
    {
        // Power only matters after stage 200 and before 400; a missing core component counts as
        // unpowered.
        if (!Story.HasStage(200) || Story.HasStage(400) || sign == null) return;
        if (sign.GetComponent<TESObjectREFRCoreSnapshotComponent>()?.Powered == true) Advance(400);
    }

    public override void Tick(float deltaTime)
    {
        // If the story is not active, the condition stops early and elapsed does not grow.
        if (Story?.Active != true || (elapsed += deltaTime) < 1f) return;
        elapsed = 0f;
        var tesObject = Story.World.ObjectManager.SpawnedObjects.Values.FirstOrDefault(obj =>
            !obj.Deleted && obj.ReferenceFormID == Sign && obj.InstanceOwner == Story.OwningPlayer);
        if (tesObject == null) return;
        Story.FillAlias(9u, tesObject.EntityId);
        Story.FillAlias(56u, tesObject.EntityId);
        CheckPower(tesObject);
        // 2250000 is 1500 squared, so encounters start only after stage 450, before 799, in the
        // owner's location and within 1500 units.
        if (!Story.HasStage(450) || Story.HasStage(799) ||
            tesObject.LocationId != Story.OwnerActor.LocationId ||
            Vector3.DistanceSquared(tesObject.Position, Story.OwnerActor.Position) > 2250000f) return;
        if (!Story.HasStage(475)) Advance(475);
        // Stage 500 is set only when the spawn succeeds, so a failed spawn is retried on the next
        // pass.
        if (!Story.HasStage(515) && !Story.HasStage(525) && !Story.HasStage(599))
        {
            if (!Spawn(8u, 4257391u, tesObject)) return;
            Advance(500);
        }
        else
        {
            SpawnGangers();
        }
    }

    private bool Spawn(uint alias, uint form, TesObject sign)
    {
        // An alias that still resolves to an actor blocks a second spawn; if the form is a list,
        // its entries are passed, otherwise the form itself.
        if (Story.World.ActorManager.GetActor(Story.GetAliasEntityId(alias)) != null) return false;
        var fLST = Story.World.DataService.Get<FLST>(form);
        var list = EncounterWaveSpawner.SpawnExplicit(Story.World, fLST?.Formids ?? new List<uint> { form },
            sign.Position, sign.LocationId, 1, 300f, 500f);
        if (list.Count == 0) return false;
        // Only the first spawned actor gets an owner and the alias.
        list[0].InstanceOwner = Story.OwningPlayer;
        Story.FillAlias(alias, list[0].EntityId);
        return true;
    }

    private void SpawnGangers()
    {
        if (Story.HasStage(799)) return;
        var tesObject = Story.World.ObjectManager.TryGet(Story.GetAliasEntityId(9u));
        if (tesObject == null || tesObject.LocationId != Story.OwnerActor?.LocationId ||
            Vector3.DistanceSquared(tesObject.Position, Story.OwnerActor.Position) > 2250000f) return;
        Story.FillAlias(56u, tesObject.EntityId);
        var spawned = false;
        // The |= operator runs both attempts; a ganger whose death stage is set is skipped, and
        // stage 600 follows if either spawned.
        if (!Story.HasStage(765)) spawned |= Spawn(11u, 4257411u, tesObject);
        if (!Story.HasStage(766)) spawned |= Spawn(12u, 4257410u, tesObject);
        if (spawned) Advance(600);
    }

    internal override bool HandleStoryActorDeath(Actor dead, Actor killer)
    {
        if (dead == null) return false;
        // Killing the alias-8 actor before 599 sets 525, and OnStoryStage then spawns the gangers.
        if (dead.EntityId == Story.GetAliasEntityId(8u) && !Story.HasStage(599))
        {
            Advance(525);
            return true;
        }

        if (dead.EntityId == Story.GetAliasEntityId(11u))
            Advance(765);
        else if (dead.EntityId == Story.GetAliasEntityId(12u))
            Advance(766);
        else
            return false;

        // Both death stages lead to 799, which gives the Note and sets 800.
        if (Story.HasStage(765) && Story.HasStage(766)) Advance(799);
        return true;
    }

    private void Give(uint item)
    {
        if (!Story.World.Inventories.ContainerHasItem(Story.OwningPlayer, item))
            Story.World.Inventories.AddItem(Story.OwningPlayer, item, 1, -2, transferReason: ItemTransferReason.QuestReward);
    }

    private void Advance(ushort stage)
    {
        // Setting only missing stages makes repeated calls from Tick and the handlers harmless.
        if (!Story.HasStage(stage)) Story.SetStage(stage, true);
    }
}
