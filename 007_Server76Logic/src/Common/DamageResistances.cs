/*
 * One resistance entry, keyed by its own FormID, that holds a damage type ID, its value and a
 * curve table ID.
 */
using Server76.Common;
using Server76.Common.Storage;
namespace Server76.Logic.Common
{
    public class DamageResistances
    {
        [PrimaryKey]
        public uint FormID { get; set; }
        public uint DamageType { get; set; }
        public uint Value { get; set; }
        public uint CurveTable { get; set; }
    }
}
