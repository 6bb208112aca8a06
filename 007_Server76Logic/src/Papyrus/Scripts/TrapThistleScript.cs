/*
 * Thistle plant trap governed by two flags. A footprint entry by an actor sets warned and starts a
 * one-shot timer whose length comes from WarnTime. Whichever comes first, a harvest through any
 * Run overload or the timer's Spring, sets sprung and retires the plant; the other path then sees
 * sprung and does nothing. A harvest gives the actor one Thistle item, while Spring places the
 * configured explosion and hazard at the plant. Retire marks the plant destroyed and writes its
 * synced script state into the object manager's entry.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Server76.Common;
using Server76.Logic;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// The thistle plant trap.
    /// On trigger the seed is armed with a WarnTime fuse; if a player harvests
    /// it first they collect it, otherwise the plant places an explosion
    /// and a hazard, then retires.
    /// </summary>
    public class TrapThistleScript : ScriptBase
    {
        /// <summary>
        /// Set on the first accepted footprint entry and never cleared, so one script instance
        /// starts its fuse at most once.
        /// </summary>
        private bool warned;
        /// <summary>
        /// Guard shared by Harvest and Spring; the first to run sets it and the other returns
        /// early.
        /// </summary>
        private bool sprung;

        public override TrapVolume ContactVolume => TrapVolume.Footprint;

        public override void OnTriggerEnter(Actor actor, TesObject tesObject)
        {
            // Once warned, later entries are ignored even if nobody has harvested yet, so
            // re-entering the footprint does not stack timers.
            if (actor == null || tesObject == null || warned || sprung)
            {
                return;
            }

            this.warned = true;
            // Math.Max keeps a negative WarnTime from reaching the timer: -1 becomes 0, while a
            // missing property gives 4.
            var fuse = Math.Max(0f, this.GetFloatProperty("WarnTime", 4f));
            // The lambda captures tesObject, so the plant that was entered is the one Spring
            // checks when the timer fires.
            this.worldStateService.TimerService.CreateTimer(
                fuse,
                _ => this.Spring(tesObject));
        }

        // Harvest: activating the plant collects the seed before the fuse burns.
        public override void Run(AccountSession session, TesObject tesObject)
        {
            // A null session becomes a null actor, which Harvest rejects.
            this.Harvest(session?.ActiveActor, tesObject);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            this.Harvest(actor, tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            // The object's InteractingActor is taken as the harvester.
            this.Harvest(tesObject?.InteractingActor, tesObject);
        }

        private void Harvest(Actor actor, TesObject plant)
        {
            // The actor needs a session, the plant must be activated, and sprung must be unset;
            // IsActivated is cleared right after, so a repeated Run for the same activation does
            // nothing.
            if (actor?.Session == null || plant == null || !plant.IsActivated || this.sprung)
            {
                return;
            }

            plant.IsActivated = false;
            this.sprung = true;

            // A Thistle property of 0 grants no item, but the plant is still retired and sprung
            // stays set.
            var thistle = this.GetObjectProperty("Thistle", 0);
            if (thistle != 0)
            {
                this.worldStateService.Inventories.AddItem(
                    actor.EntityId,
                    thistle,
                    1,
                    -2,
                    true,
                    ItemTransferReason.ChangeGameMode);
            }

            this.Retire(plant, 1);
        }

        // Fuse expired unharvested: place the explosion and the hazard.
        private void Spring(TesObject plant)
        {
            // A plant deleted or disabled before the fuse fires is left untouched, and sprung
            // stays false.
            if (this.sprung || plant == null || plant.Deleted || plant.Disabled)
            {
                return;
            }

            this.sprung = true;
            // Retire runs before the explosion and hazard are placed.
            this.Retire(plant, 1);

            // Explosion and hazard are each optional: a 0 property skips that placement, and the
            // log line then prints 0 for it.
            var explosion = this.GetObjectProperty("ExplosionToPlace", 0);
            if (explosion != 0)
            {
                this.worldStateService.CreateExplosion(
                    plant.EntityId,
                    plant.LocationId,
                    explosion,
                    plant.Position);
            }

            var hazard = this.GetObjectProperty("HazardToPlace", 0);
            if (hazard != 0)
            {
                this.worldStateService.CellManager.TriggerHazard(
                    hazard,
                    plant.Position,
                    plant.LocationId,
                    plant.EntityId);
            }

            Logging.Write(
                LogLevel.INFO,
                "TrapThistleScript: thistle {0} released explosion {1} and hazard {2}",
                plant.EntityId.ToHex(),
                explosion.ToHex(),
                hazard.ToHex());
        }

        // The plant is a dud afterward: no activation, destroyed, and its
        // synced script state set.
        private void Retire(TesObject plant, uint state)
        {
            // Clearing CanActivate stops further activations; the destructible component is
            // enabled before its RefrDestroyed flag is set.
            plant.CanActivate = false;
            plant.EnableComponent<DestructibleObjectSnapshotComponent>();
            plant.UpdateComponent<DestructibleObjectSnapshotComponent>(
                item => item.RefrDestroyed = true);

            // Reuses the ObjectManager entry for the plant's id, or tracks a new one from the
            // plant's resource, reference form and form type; the result may still be null, hence
            // the null-conditional calls below.
            var mirror = this.worldStateService.ObjectManager[plant.EntityId]
                ?? this.worldStateService.ObjectManager.TrackObject(
                    plant.EntityId,
                    plant.ResourceId,
                    plant.ReferenceFormID,
                    false,
                    default,
                    default,
                    0,
                    plant.FormType,
                    1.0f,
                    false,
                    false,
                    0,
                    true);

            mirror?.EnableComponent<ScriptObjectSnapshotComponent>();
            // The synced state list holds only the given state, and the count field is taken from
            // that list so the two always agree.
            List<uint> states = new List<uint> { state };
            mirror?.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
            {
                item.CurrentSyncedStates = states;
                item.CurrentSyncedStatesCount = (ushort)states.Count;
            });
        }

        public override void Dispose()
        {
        }

        public TrapThistleScript(
            VMAD esmData,
            WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }
    }
}
