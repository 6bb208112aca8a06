using System.Collections.Concurrent;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Shared body for the decal swap scripts: a marker follows the enabled
    /// state of its linked reference. The linked reference is re-resolved at
    /// most once per 2000 time units per marker, and the marker is only
    /// enabled or disabled when the resolved state changes from the last one
    /// seen.
    /// </summary>
    internal static class DecalParentFollower
    {
        /// <summary>
        /// Keyed by marker EntityId and static, so every decal script shares it; entries are never
        /// removed.
        /// </summary>
        private static readonly ConcurrentDictionary<uint, (bool enabled, double nextCheck)> seen = new();

        public static void Follow(WorldStateService world, TesObject marker)
        {
            if (marker == null)
                return;
            double now = world.Timestamp;
            bool found = seen.TryGetValue(marker.EntityId, out var prev);
            // Example: a check at 5000 holds the next one off until 7000.
            if (found && now < prev.nextCheck)
                return;
            uint targetId = ClientScriptCalls.LinkedRef(world, marker, 0);
            // A marker with no linked reference records nothing, so it is looked up again on every
            // call.
            if (targetId == 0)
                return;
            TesObject target = ClientScriptCalls.Resolve(world, marker, targetId);
            bool enabled = target != null && !target.Deleted && !target.Disabled;
            // an unresolved target is recorded as disabled until the next check
            seen[marker.EntityId] = (enabled, now + 2000.0);
            // The first check for a marker only records the state, so SetEnabled runs from the
            // second check onward.
            if (found && enabled != prev.enabled)
            {
                // Prefers originalFormID and uses EntityId only when it is zero.
                uint refrId = marker.originalFormID != 0 ? marker.originalFormID : marker.EntityId;
                ClientScriptCalls.SetEnabled(world, marker, refrId, enabled);
            }
        }
    }
}
