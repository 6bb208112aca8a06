/*
 * Stores a single boolean flag for each movable static record, keyed by FormID.
 */
using Server76.Common;
using Server76.Common.Storage;
namespace Server76.Logic.Common
{
    public class MovableStaticLocalSpawn
    {
        [PrimaryKey]
        public uint FormID { get; set; }
        public bool Data { get; set; }
    }
}
