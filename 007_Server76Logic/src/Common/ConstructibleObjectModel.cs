/*
 * Maps a constructible object record to its created object, an entitlement ID (0 by default) and
 * faction relations.
 */
using System.Collections.Generic;
using Server76.Common;
using Server76.Common.Storage;
namespace Server76.Logic.Common
{
    public class ConstructibleObjectModel
    {
        [PrimaryKey]
        public uint FormID { get; set; }
        public uint EntitlementID { get; set; } = 0;
        public uint CreatedObjectID { get; set; }
        /// <summary>
        /// Has no initializer, so it is null until assigned; check it before iterating.
        /// </summary>
        public List<FactionRelation> Relations { get; set; }
    }
}
