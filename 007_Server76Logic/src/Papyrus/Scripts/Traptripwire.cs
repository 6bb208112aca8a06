/*
 * Tripwire trap: a non-AI actor entering the footprint fires the linked effect unless the wire
 * fired within the rearm window or its VM property triggerByEnemiesOnly is true. Activation by a
 * session or an actor routes to TrapDisarmHelper. Last-fire times live in a static dictionary
 * keyed by entity id, so every instance of this script shares them.
 */
using System.Collections.Concurrent;using Server76.Logic;using Server76.Logic.NetworkHandling;using Server76.Logic.Services.ServiceClasses;using Server76.Logic.World.Classes;using Server76.Logic.World.Managers;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.Papyrus.Scripts
{
    public class Traptripwire : ScriptBase
    {
        // Rearm window: once tripped, the wire stays spent for RearmMs.
        private const uint RearmMs = 900000;

        /// <summary>
        /// Maps a trap's EntityId to the worldStateService.Timestamp at which it last fired;
        /// entries are overwritten on each firing and never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<uint, uint> tripped = new ConcurrentDictionary<uint, uint>();

        public override void Init()
        {
        }

        public override TrapVolume ContactVolume => TrapVolume.Footprint;

        // Only players trip the wire; the first one of a cycle fires it.
        public override void OnTriggerEnter(Actor actor, TesObject tesObject)
        {
            if (tesObject == null || actor == null || actor.IsAI)
            {
                return;
            }

            // Example: fired at 1,000,000; an entry at 1,500,000 differs by 500,000, which is
            // under RearmMs, so it returns; at 1,900,000 the difference equals RearmMs and the
            // wire fires again.
            if (tripped.TryGetValue(tesObject.EntityId, out var lastTrip)
                && this.worldStateService.Timestamp - lastTrip < RearmMs)
            {
                return; // still rearming
            }

            // triggerByEnemiesOnly is an on-property VM bool; players walk past
            if (tesObject.VirtualMachine?.GetBooleanProperty(
                    "TrapTripwire",
                    "triggerByEnemiesOnly",
                    false) == true)
            {
                return;
            }

            // The timestamp is recorded only after an actual firing, so blocked entries do not
            // extend the window.
            TrapDamageHelper.FireLinked(this.worldStateService, tesObject, 3000d);
            tripped[tesObject.EntityId] = this.worldStateService.Timestamp;
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            TrapDisarmHelper.Disarm(this.worldStateService, this, session?.ActiveActor, tesObject);
        }

        /// <summary>
        /// Object-only invocations do nothing for this trap.
        /// </summary>
        public override void Run(TesObject tesObject)
        {
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            TrapDisarmHelper.Disarm(this.worldStateService, this, actor, tesObject);
        }

        public override void Dispose()
        {

        }

        public Traptripwire(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {

        }
    }
}
