/*
 * Holds one armor record keyed by FormID, with its keyword IDs, value, weight, health and a list
 * of resistance entries, one per damage type.
 */
using System.Collections.Generic;
using Server76.Common;
using Server76.Common.Storage;
namespace Server76.Logic.Common
{
    public class ArmorModel
    {
        [PrimaryKey]
        public uint FormID { get; set; }
        public List<uint> Keywords { get; set; } = new List<uint>();
        public uint Value { get; set; }
        public float Weight { get; set; }
        public uint Health { get; set; }
        public List<DamageResistances> DamageResistances { get; set; } = new List<DamageResistances>();
    }
}
