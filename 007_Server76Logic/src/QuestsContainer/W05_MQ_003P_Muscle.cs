/*
 * Runs a second quest's script. CanEnterStoryStage gates stage 1150 and the three choice stages on
 * earlier stages and on items the player holds. Stage callbacks give the PollyHead and the 4301661
 * item and take them back at 1150 and 1300. Every tick RestoreFight starts wave 1 or wave 2 when
 * the owner is near the plan alias. Tick also watches for the owner drawing PollyHead as a weapon,
 * and activating alias 19 nearby while holding it sets 1150.
 */
using System.Numerics;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class W05_MQ_003P_Muscle : StoryTellerQuestBase
{
    internal const uint PollyHead = 4301724u;

    public override void Init(StoryManagerEventData data)
    {
        QuestIndex = (FormIndexLists.Quests)767u;
        base.Init(data);
    }

    internal override bool CanAutoFillStoryAlias(uint id)
    {
        return id != 15 && id != 17 && id != 21;
    }

    /// <summary>
    /// Choice stages map to 1, 2 and 3, and every other stage to 0; the result both gates the stage
    /// and is the actor value written.
    /// </summary>
    internal static int BodyChoice(ushort stage)
    {
        return stage switch
        {
            1270 => 1,
            1275 => 2,
            1280 => 3,
            _ => 0
        };
    }

    internal override bool CanEnterStoryStage(ushort stage)
    {
        if (stage == 1150)
            return Story.HasStage(1100) && !Story.HasStage(1150) &&
                   Story.World.Inventories.ContainerHasItem(Story.OwningPlayer, PollyHead);
        // A choice stage is allowed only after 1200, before 1300, when no choice is yet set and
        // while the player holds 4301661; so 1275 is refused once 1270 is set.
        return BodyChoice(stage) == 0 || Story.HasStage(1200) && !Story.HasStage(1300) && !Story.HasStage(1270) &&
               !Story.HasStage(1275) && !Story.HasStage(1280) &&
               Story.World.Inventories.ContainerHasItem(Story.OwningPlayer, 4301661u);
    }

    internal override bool HandleStoryAliasEvent(uint alias, string kind, uint actor, uint target)
    {
        // Any "activated" event on alias 19 is consumed, even one by another actor, and passed on
        // with baseForm 0.
        if (alias != 19 || kind != "activated") return false;
        if (actor == Story.OwningPlayer) HandleStoryRefActivated(Story.OwnerActor, target, 0u);
        return true;
    }

    internal override void OnStoryStarted()
    {
        // On a resumed story this gives back the head or beacon still due, then the fight is
        // resumed.
        if (Story.HasStage(700) && !Story.HasStage(1150)) GiveHead();
        if (Story.HasStage(1200) && !Story.HasStage(1300)) GiveBeacon();
        RestoreFight();
    }

    internal override void OnStoryStage(ushort stage)
    {
        var bodyChoice = BodyChoice(stage);
        // For example stage 1280 writes 3, then 1300 removes the beacon item.
        if (bodyChoice != 0)
        {
            Story.OwnerActor.SetActorValue(4301616u, bodyChoice, false, 0f, 0f, 0f, (short)bodyChoice);
            Advance(1300);
        }

        if (stage == 700)
        {
            GiveHead();
            // Stage 700 goes straight on to 710, which starts the fight checks.
            Advance(710);
        }

        if (stage is 710 or 715 or 725) RestoreFight();
        if (stage == 1200) GiveBeacon();
        if (stage == 1300)
            Story.World.Inventories.RemoveSome(Story.OwningPlayer, 4301661u, 1u);
        if (stage == 1150)
            Story.World.Inventories.RemoveSome(Story.OwningPlayer, PollyHead, 1u);
    }

    public override void Tick(float deltaTime)
    {
        // RestoreFight runs on every tick, not at a fixed interval.
        if (Story?.Active != true) return;
        RestoreFight();
        var ownerActor = Story.OwnerActor;
        if (!Story.HasStage(1020) || Story.HasStage(1025) || ownerActor == null) return;
        uint? formID = ownerActor.Inventory?.GetEquippedWeapon().Item2?.FormID;
        // Both are needed: PollyHead equipped and the weapon drawn; a missing behavior component
        // counts as not drawn.
        if (formID != PollyHead || ownerActor.GetComponent<RemoteServerActorBehaviorComponent>()?.BehaviorComponent
            .WeaponDrawn != true) return;
        Advance(1025);
    }

    private void RestoreFight()
    {
        // The fight runs only after 710 and before 800; alias 43 is used before 725 and alias 69
        // after it.
        if (Story.HasStage(800) || !Story.HasStage(710)) return;
        var planId = (uint)(!Story.HasStage(725) ? 43 : 69);
        Story.TryFillAliasFromPlan(planId);
        var tesObject = Story.ResolveEntity(Story.GetAliasEntityId(planId));
        var ownerActor = Story.OwnerActor;
        // 16000000 is 4000 squared, so the owner must be within 4000 units in the same location.
        if (tesObject == null || ownerActor == null || tesObject.LocationId != ownerActor.LocationId ||
            Vector3.DistanceSquared(tesObject.Position, ownerActor.Position) > 16000000f) return;
        if (Story.HasStage(725))
        {
            Story.StartEncounterWave("Wave 2", 0, null, null, _ => Advance(790));
        }
        else if (Story.HasStage(710))
        {
            // When wave 1 finishes, its callback sets 725; that stage calls RestoreFight again,
            // now with alias 69 and wave 2, whose callback sets 790.
            Story.StartEncounterWave("Wave 1", 0, null, () => Advance(725));
        }
    }

    private void GiveBeacon()
    {
        if (!Story.World.Inventories.ContainerHasItem(Story.OwningPlayer, 4301661u))
            Story.World.Inventories.AddItem(Story.OwningPlayer, 4301661u, 1, -2,
                transferReason: ItemTransferReason.QuestReward);
    }

    private void GiveHead()
    {
        if (!Story.World.Inventories.ContainerHasItem(Story.OwningPlayer, PollyHead))
            Story.World.Inventories.AddItem(Story.OwningPlayer, PollyHead, 1, -2,
                transferReason: ItemTransferReason.QuestReward);
    }

    internal override bool HandleStoryRefActivated(Actor player, uint reference, uint baseForm)
    {
        if (player?.EntityId != Story.OwningPlayer || reference != Story.GetAliasEntityId(19u) ||
            !Story.HasStage(1100) || Story.HasStage(1150)) return false;
        // A match without the head in inventory is consumed with no effect.
        if (!Story.World.Inventories.ContainerHasItem(player.EntityId, PollyHead)) return true;
        var tesObject = Story.ResolveEntity(reference);
        // 90000 is 300 squared, so the player must be within 300 units of the reference.
        if (tesObject == null || tesObject.LocationId != player.LocationId ||
            Vector3.DistanceSquared(tesObject.Position, player.Position) > 90000f) return true;
        // Stage 1150 removes the head in OnStoryStage, and then the scene is queued.
        Advance(1150);
        Story.TryQueueSimpleScene("1150_PollyScene", 20u);
        return true;
    }

    private void Advance(ushort stage)
    {
        // Setting only missing stages lets the tick and stage handlers call this again and again
        // with no effect.
        if (!Story.HasStage(stage)) Story.SetStage(stage, true);
    }
}
