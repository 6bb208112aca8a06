/*
 * Keeps a list of containers that are within 2048 units of the node's actor and share its
 * location. The list is rebuilt at most once per second of accumulated scan time, and only while
 * the actor's world type is the open world; Tick feeds this with each scan's elapsed time.
 */
using Server76.Logic.Common;
using Server76.Logic.World.Classes;
using System.Collections.Generic;
using System.Linq;

namespace Server76.Logic.AI
{
    public partial class AIDetection
    {
        // Container awareness runs on its own timer, only in the open world.
        private const float ContainerScanInterval = 1f;
        /// <summary>
        /// Starts at the interval so the first open-world call scans at once.
        /// </summary>
        private float containerScanTime = ContainerScanInterval;

        public List<TesObject> NearbyContainers { get; private set; } = new();

        private void TickContainerScan(float deltaTime)
        {
            containerScanTime += deltaTime;
            if (node.Actor.worldState.WorldType != WorldTypes.World || containerScanTime < ContainerScanInterval) return;
            containerScanTime = 0;

            NearbyContainers = node.Actor.worldState.ObjectManager
                .GetContainers(node.Actor.Position, 2048)
                .Where(c => c.LocationId == node.Actor.LocationId)
                .ToList();
        }
    }
}
