using System.Collections.Concurrent;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Emergency-flare tube trigger script. When a real (non-AI) actor enters
    /// the tube's trigger volume, the server enables the tube's marker and
    /// broadcasts the flare sound call to clients. Each tube has its own
    /// rearm cooldown.
    /// </summary>
    public class MTR01_TubeRefScript : AuthoredTriggerScriptBase
    {
        private const uint RearmMs = 60000u;   // 60 s per-tube cooldown
        /// <summary>
        /// Static and keyed by tube EntityId, so each tube keeps its own cooldown across script
        /// instances. The value is the timestamp of the last firing.
        /// </summary>
        private static readonly ConcurrentDictionary<uint, uint> fired = new();

        public override void OnTriggerEnter(Actor actor, TesObject tesObject)
        {
            if (actor == null || actor.IsAI || tesObject == null) return;
            uint now = worldStateService.Timestamp;
            // Unsigned subtraction survives timestamp wraparound: last 4294967000 and now 704 give
            // 1000, which is still inside the window.
            if (fired.TryGetValue(tesObject.EntityId, out var last) && now - last < RearmMs)
                return;
            // This is stored before the enable and the broadcast, so a repeat entry within the
            // window is ignored.
            fired[tesObject.EntityId] = now;

            // Reveal this tube's marker via direct enable on its marker ref.
            SetDirectEnabled(tesObject, "EnableMarker", true);

            // Emit the Papyrus action the frame-flare script expects.
            ClientScriptCalls.Broadcast(worldStateService, tesObject, "MTR01_TubeRefScript", "PlayFlareSound", 6000f);
        }

        public override void Init() { }

        public override void Dispose() { }

        public MTR01_TubeRefScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
