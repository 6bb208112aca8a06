/*
 * Holds an entity ID and a resource ID as plain settable properties, with no logic.
 */
using Server76.Common.Storage;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.World.Managers;

namespace Server76.Logic.World.Classes
{
    public class Entity
    {
        public uint EntityId { get; set; }
        public uint ResourceId { get; set; }
    }
}
