/*
 * A collection record keyed by FormID that holds a list of object mod entries, each with an index,
 * attach point keyword, mod ID, minimum level and optional flag.
 */
using System.Collections.Generic;
using Server76.Common;
using Server76.Common.Storage;
namespace Server76.Logic.Common
{
    public class OModCollectionModel
    {
        [PrimaryKey]
        public uint FormID { get; set; }
        public List<OModModel> OMods { get; set; } = new List<OModModel>();
    }
    public class OModModel
    {
        public uint index { get; set; }
        public uint attachPointKeyword { get; set; }
        public uint oModID { get; set; }
        public uint minlevel { get; set; }
        public bool optional { get; set; }
    }
}
