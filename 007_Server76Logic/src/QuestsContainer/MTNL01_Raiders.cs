/*
 * Runs a storyteller quest for its owning player, reacting to stage changes, item pickups,
 * activations and a once-per-second tick, all keyed on stage numbers checked through
 * Story.HasStage. Three encounter waves spawn key carriers, and the first spawned actor fills a
 * carrier alias. While a key's stage window is open and the player lacks the key, StockKeys places
 * it in an alias container, and picking it up advances the quest through PickupStage. A perk is
 * applied between stages 310 and 400 and removed at 400 or when the story ends. Two readers raise
 * an actor value that gates stage 1200 and the laser grid check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Logic;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Papyrus;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.QuestsContainer
{
    public sealed class MTNL01_Raiders : StoryTellerQuestBase
    {
        internal const uint CacheKeycard = 0x0027E58A;
        internal const uint ReaderValue = 0x00437ADE;

        /// <summary>
        /// Accumulates tick time and is reset to zero once it reaches one second, so recovery runs
        /// at most once per second; time past the second is dropped, not carried over.
        /// </summary>
        private float recoveryElapsed;

        public override void Init(StoryManagerEventData data)
        {
            // Set before base.Init so the index is already in place when the base initialization
            // runs.
            QuestIndex = (Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests)0x0085;
            base.Init(data);
        }

        /// <summary>
        /// Listed aliases are never auto-filled; 25, 26 and 35 are the carrier aliases, which are
        /// filled from the actors a wave spawns.
        /// </summary>
        internal override bool CanAutoFillStoryAlias(uint id) => id switch
        {
            17 or 18 or 19 or 20 or 21 or 25 or 26 or 35 or 63 => false,
            _ => true,
        };

        internal override IEnumerable<uint> StoryContainerItems(short objective, uint alias) => Array.Empty<uint>();
        internal override bool ApplyStoryStageObjectives(ushort stage) => Story.HasStageFragment(stage);

        /// <summary>
        /// Every ref alias is filled from the plan first, then stage-dependent state is restored:
        /// keys are restocked, the keycard is given if 1100 is set, and the perk is reapplied
        /// inside the 310–400 window, so a resumed story matches its stages.
        /// </summary>
        internal override void OnStoryStarted()
        {
            foreach (RefAlias alias in Story.Definition.RefAliases)
                Story.TryFillAliasFromPlan(alias.Id);
            StockKeys();
            if (Story.HasStage(1100)) Give(CacheKeycard);
            if (Story.HasStage(310) && !Story.HasStage(400))
                Story.World.PerkHandler.ApplyPerk(Story.OwnerActor, 0x004E35F5, true, false);
        }

        internal override void OnStoryStage(ushort stage)
        {
            // When the wave starts, the trigger stage moves straight to its spawned stage, and the
            // callback fills the carrier alias with the first actor. An empty actor list leaves
            // the alias untouched. The third pair runs from 611 down to 610.
            if (stage == 211 && Story.StartEncounterWave("GlowingOne", 0, null, null, actors => { if (actors.Count > 0)
                Story.FillAlias(25, actors[0].EntityId); }))
                Story.SetStage(220, true);
            if (stage == 511 && Story.StartEncounterWave("ProgenitorWendigo", 0, null, null, actors => { if (actors.Count > 0)
                Story.FillAlias(26, actors[0].EntityId); }))
                Story.SetStage(520, true);
            if (stage == 611 && Story.StartEncounterWave("DavidScorched", 0, null, null, actors => { if (actors.Count > 0)
                Story.FillAlias(35, actors[0].EntityId); }))
                Story.SetStage(610, true);
            // Runs on every stage, so a key whose window opens at this stage is placed as soon as
            // that stage is set.
            StockKeys();
            if (stage == 310)
                Story.World.PerkHandler.ApplyPerk(Story.OwnerActor, 0x004E35F5, true, false);
            if (stage == 400)
                Story.World.PerkHandler.RemovePerk(Story.OwnerActor, 0x004E35F5, true, false);
            if (stage == 500)
                Give(0x00170490);
            if (stage == 1100)
                Give(CacheKeycard);
        }

        /// <summary>
        /// Maps a picked-up base form to the stage it completes, or to 0 when the item is not a key
        /// or its window is closed; done is the stage predicate. Example: 0x000504B4 with 220 set
        /// and 250 unset gives 250, and once 250 is set it gives 0. The fourth key accepts either
        /// 511 or 520 as its opening stage.
        /// </summary>
        internal static ushort PickupStage(uint item, Func<ushort, bool> done) => item switch
        {
            0x000504B4 when done(220) && !done(250) => 250,
            0x000504B8 when done(310) && !done(400) => 400,
            0x004E4B3D when done(408) && !done(410) => 410,
            0x00054316 when (done(511) || done(520)) && !done(600) => 600,
            0x0027E52A when done(610) && !done(700) => 700,
            _ => 0,
        };

        internal override bool HandleStoryItemPickedUp(Actor actor, uint itemRefId, uint itemBaseFormId)
        {
            // A null actor also returns false, because the null-conditional comparison is then
            // unequal.
            if (actor?.EntityId != Story.OwningPlayer) return false;
            var stage = PickupStage(itemBaseFormId, Story.HasStage);
            if (stage == 0) return false;
            Story.SetStage(stage, true);
            return true;
        }

        // Once a second, respawn a missing key carrier while the player is near its encounter.
        public override void Tick(float deltaTime)
        {
            // The null-conditional on Story also covers a story that is not yet set.
            if (Story?.Active != true || Story.OwnerActor == null) return;
            recoveryElapsed += deltaTime;
            if (recoveryElapsed < 1f) return;
            recoveryElapsed = 0f;
            // Arguments are the wave, the encounter-centre alias, the carrier alias, then the
            // trigger, spawned and collected stages, the same triples used by OnStoryStage and
            // PickupStage.
            RecoverCarrier("GlowingOne", 40, 25, 211, 220, 250);
            RecoverCarrier("ProgenitorWendigo", 41, 26, 511, 520, 600);
            RecoverCarrier("DavidScorched", 42, 35, 611, 610, 700);
        }

        private void RecoverCarrier(string wave, uint centerAlias, uint carrierAlias,
            ushort trigger, ushort spawned, ushort collected)
        {
            // && binds tighter than ||, so this returns when neither trigger nor spawned is set,
            // or when collected is set; recovery happens only between those points.
            if (!Story.HasStage(trigger) && !Story.HasStage(spawned) || Story.HasStage(collected)) return;
            // A carrier alias that still resolves to a live actor needs no respawn.
            if (Story.World.ActorManager.GetActor(Story.GetAliasEntityId(carrierAlias)) != null) return;
            // Pre-stage aliases resolve through the plan on first use. Compare the centre's
            // location and distance with the player.
            Story.TryFillAliasFromPlan(centerAlias);
            var center = Story.World.ObjectManager.TryGet(Story.GetAliasEntityId(centerAlias));
            // Comparing squared distance avoids a square root. A missing centre, a different
            // location or a distance over 3000 units skips this second, and the check repeats on
            // the next tick.
            if (center == null || center.LocationId != Story.OwnerActor.LocationId
                || Vector3.DistanceSquared(center.Position, Story.OwnerActor.Position) > 3000f * 3000f) return;
            if (!Story.StartEncounterWave(wave, 0, null, null, actors => { if (actors.Count > 0)
                Story.FillAlias(carrierAlias, actors[0].EntityId); })) return;
            // Matches the trigger path in OnStoryStage, so a recovery that starts from the trigger
            // stage also reaches the spawned stage.
            if (!Story.HasStage(spawned)) Story.SetStage(spawned, true);
            StockKeys();
        }

        /// <summary>
        /// Each window runs from the stage that spawns or reveals a key holder to the stage that
        /// its pickup sets. These match PickupStage, except that the fourth key is stocked only
        /// once 520 is set.
        /// </summary>
        private void StockKeys()
        {
            if (Story.HasStage(220) && !Story.HasStage(250))
                Stock(25, 0x000504B4);
            if (Story.HasStage(310) && !Story.HasStage(400))
                Stock(29, 0x000504B8);
            if (Story.HasStage(408) && !Story.HasStage(410))
                Stock(32, 0x004E4B3D);
            if (Story.HasStage(520) && !Story.HasStage(600))
                Stock(26, 0x00054316);
            if (Story.HasStage(610) && !Story.HasStage(700))
                Stock(35, 0x0027E52A);
        }

        private void Stock(uint alias, uint item)
        {
            // A key the player already carries is not stocked again. Alias ids 0 and uint.MaxValue
            // are treated as unfilled and skipped below.
            if (Story.World.Inventories.ContainerHasItem(Story.OwningPlayer, item)) return;
            Story.TryFillAliasFromPlan(alias);
            var container = Story.GetAliasEntityId(alias);
            if (container == 0 || container == uint.MaxValue) return;
            Story.World.Inventories.CreateContainer(container);
            Story.World.Inventories.AddOwnerScopedContainerItem(container, Story.OwnerActor, item, 1);
        }

        /// <summary>
        /// The perk is removed whether the story failed or succeeded.
        /// </summary>
        internal override void OnStoryFinished(bool failed) =>
            Story.World.PerkHandler.RemovePerk(Story.OwnerActor, 0x004E35F5, true, false);

        private void Give(uint item)
        {
            // Gives one copy only when the player holds none, so repeated stage events or
            // activations never stack duplicates.
            if (!Story.World.Inventories.ContainerHasItem(Story.OwningPlayer, item))
                Story.World.Inventories.AddItem(Story.OwningPlayer, item, 1, -2,
                    true, Server76.Logic.Data.Snapshots.Structs.ItemTransferReason.InitialAdd);
        }

        // With the keycard, the door reader raises the value to at least 1 and the
        // device raises a value of 1 or more to 2.
        internal static int NextReaderValue(bool hasKeycard, int current, bool door) =>
            hasKeycard ? (door ? Math.Max(current, 1) : (current >= 1 ? 2 : current)) : current;

        /// <summary>
        /// Reads the reader value whatever type it is stored as: a float is truncated (1.9 gives
        /// 1), a bool becomes 0 or 1, and any other or missing value counts as 0.
        /// </summary>
        private int AccessValue => Story.OwnerActor.GetActorValue(ReaderValue) switch
        {
            FloatActorValue value => (int)value.Value,
            ShortActorValue value => value.Value,
            BoolActorValue value => value.Value ? 1 : 0,
            _ => 0,
        };

        /// <summary>
        /// Stage 1200 needs stage 1100 and a reader value of at least 2; every other stage is
        /// always allowed.
        /// </summary>
        internal override bool CanEnterStoryStage(ushort stage) => stage != 1200
            || (Story.HasStage(1100) && AccessValue >= 2);

        /// <summary>
        /// Accepts only the owner activating a target in the same location within 512 units,
        /// looking the target up as an object first and then as an actor. Alias checks then run in
        /// a fixed order, and the first match decides; true means this quest handled the
        /// activation.
        /// </summary>
        internal override bool HandleStoryRefActivated(Actor player, uint reference, uint baseForm)
        {
            if (player?.EntityId != Story.OwningPlayer)
                return false;
            TesObject target = Story.World.ObjectManager.TryGet(reference)
                ?? (Story.World.ActorManager.TryGetActor(reference, out Actor actor) ? actor : null);
            if (target == null || target.LocationId != player.LocationId
                || Vector3.DistanceSquared(target.Position, player.Position) > 512f * 512f)
                return false;
            if (reference == Story.GetAliasEntityId(16))
            {
                // The turn-in scene is checked before the intro. If neither applies, the
                // activation falls through to the later alias checks.
                if (Story.HasStage(700) && !Story.HasStage(800))
                    return Story.TryQueueSimpleScene("Rose_FragmentTurnInScene", 16, 800);
                if (!Story.HasStage(200))
                    return Story.TryQueueSimpleScene("Rose_Intro", 16, 200);
            }
            if (reference == Story.GetAliasEntityId(46) && Story.HasStage(400))
            {
                Give(0x002EE9B0);
                if (!Story.HasStage(405))
                    Story.SetStage(405, true);
                return true;
            }
            if (reference == Story.GetAliasEntityId(45) && Story.HasStage(300))
            {
                Give(0x002ECCF7);
                if (!Story.HasStage(310))
                    Story.SetStage(310, true);
                return true;
            }
            if (reference == Story.GetAliasEntityId(47) && Story.HasStage(500))
            {
                Give(0x002ECD0E);
                if (!Story.HasStage(510))
                    Story.SetStage(510, true);
                return true;
            }
            // The examine-trap path needs the 310–400 window, activation choice 0 and the perk on
            // the player. The activation counts as handled even when the perk has no script
            // adapter to run.
            if (reference == Story.GetAliasEntityId(29)
                && Story.HasStage(310) && !Story.HasStage(400)
                && target.LastActivationChoice == 0 && player.ActorPerkIndexes.Contains(
                    Story.World.DataService.GetPERKIndex(0x004E35F5, Story.World.WorldType)))
            {
                var definition = Story.World.DataService.Get<PERK>(0x004E35F5);
                if (definition?.Virtualmachineadapter != null)
                    new MTNL01ExamineTrapPerkScript(definition.Virtualmachineadapter, Story.World).Run(player, target);
                return true;
            }
            if (reference == Story.GetAliasEntityId(43) && Story.HasStage(1000))
            {
                Give(CacheKeycard);
                if (!Story.HasStage(1100))
                    Story.SetStage(1100, true);
                return true;
            }
            // Past this point only the two readers are handled; anything else is reported as
            // unhandled.
            bool singleReader = reference == Story.GetAliasEntityId(73);
            bool stabilizerDevice = reference == Story.GetAliasEntityId(72);
            if (!singleReader && !stabilizerDevice)
                return false;
            int value = AccessValue;
            // The keycard counts only when 1100 is set and the player carries it. Example: the
            // door reader at 0 becomes 1 and sets 1075; the device at 1 becomes 2; the device at 0
            // stays 0.
            int updated = NextReaderValue(Story.HasStage(1100)
                && Story.World.Inventories.ContainerHasItem(player.EntityId, CacheKeycard), value, singleReader);
            if (updated != value)
            {
                player.SetActorValue(ReaderValue, updated, true, 0, 0, 0, (short)updated);
                if (singleReader && !Story.HasStage(1075))
                    Story.SetStage(1075, true);
                Story.RefreshObjectiveTargets(1100);
            }
            // The door reader reports the activation as unhandled once the value is at least 1,
            // even when it just raised it.
            if (singleReader && updated >= 1) return false;
            if (stabilizerDevice && updated >= 2)
            {
                // Disable the grid's collision for this client only, leaving the
                // server's collision in place.
                uint grid = Story.GetAliasEntityId(77);
                Story.World.QueueService.Queue(player.Session, MessageTransformer.New<
                    ClientSpecificCollisionChangeMsg>(message =>
                    {
                        message.EntityID = grid;
                        message.DisableCollision = true;
                    }));
            }
            return true;
        }

        // The laser grid lets the player pass with a reader value of 2 or once the
        // quest has been completed.
        internal static bool CanPassLaserGrid(float readerValue, bool completed) =>
            readerValue >= 2 || completed;

        /// <summary>
        /// Returns true only for the grid reference, with allowed holding the verdict; any other
        /// reference returns false so callers know this check does not apply. A null player still
        /// claims the grid but is denied. The completed-quest check uses the same index that Init
        /// assigns.
        /// </summary>
        internal static bool TryGetLaserAccess(WorldStateService world, Actor player,
            uint reference, out bool allowed)
        {
            allowed = false;
            if (reference != 0x003BFC4B)
                return false;
            if (player == null)
                return true;
            player.TryGetDisplayValue(ReaderValue, out float value);
            allowed = CanPassLaserGrid(value, player.completedQuestIndexes.Contains(0x0085));
            return true;
        }
    }
}
