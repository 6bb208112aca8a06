/*
 * Flora record keyed by FormID with two bounds corner points stored as six separate floats, plus
 * an ingredient ID.
 */
using Server76.Common;
using Server76.Common.Storage;
namespace Server76.Logic.Common
{
    public class Flora
    {
        [PrimaryKey]
        public uint FormID { get; set; }
        public float bounds1X { get; set; }
        public float bounds1Y { get; set; }
        public float bounds1Z { get; set; }
        public float bounds2X { get; set; }
        public float bounds2Y { get; set; }
        public float bounds2Z { get; set; }
        public uint ingredient { get; set; }
    }
}
