using Server76.Common.Common;
using Server76.Logic.World.Classes;
using System.Collections.Concurrent;

namespace Server76.Logic.AI
{
    public partial class AIDetection
    {
        // Attackers that landed a hit; drained on the next Tick to refresh engagement memory.
        private readonly ConcurrentQueue<uint> pendingAttackers = new();

        /// <summary>
        /// Null or self attackers are ignored. Only the id is queued, so another thread can call
        /// this while Tick drains the queue.
        /// </summary>
        internal void NoteAttacker(Actor attacker)
        {
            // A node must never put itself into its own engagement memory.
            if (attacker == null || ReferenceEquals(attacker, node.Actor))
                return;

            pendingAttackers.Enqueue(attacker.EntityId);
        }
    }
}
