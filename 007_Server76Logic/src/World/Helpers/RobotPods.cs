/*
 * Tests FURN records and bare keyword IDs against fixed form-ID constants: IsRobotPod scans a
 * record's keyword list for any of four animation keywords, while IsHousingLinkKeyword checks one
 * ID against two link constants.
 */
using System.Collections.Generic;
using Server76.Logic.ESM.Signatures;

namespace Server76.Logic.World.Helpers
{
    /// <summary>
    /// Identifies FURN records that are function fixtures (robot pods, fabricators,
    /// etc.) rather than generic decorations. Matching is keyword-based.
    /// </summary>
    public static class RobotPods
    {
        public const uint LinkAmbushFurniture = 0x0002C967;
        public const uint LinkProtectronPod = 0x000F39E3;
        public const uint LinkSpawnFurniture = 0x002686D5;

        private const uint AnimFurnGenericFabricator = 0x00097324;
        private const uint AnimFurnProtectronPod     = 0x00101610;
        private const uint AnimFurnAmbushRobotPod    = 0x000259C7;
        private const uint AnimFurnEyebotPod         = 0x0017135A;

        /// <summary>
        /// Only the ambush and protectron link IDs match; LinkSpawnFurniture returns false here.
        /// </summary>
        public static bool IsHousingLinkKeyword(uint keyword)
            => keyword == LinkAmbushFurniture || keyword == LinkProtectronPod;

        public static bool IsRobotPod(FURN? furn)
        {
            // A null record, a missing keyword container or a null list all give null here, so
            // each yields false.
            List<uint>? keywords = furn?.Keywordslist?.Keywords;
            if (keywords == null) return false;

            // Returns on the first matching keyword; an empty list falls through to false.
            foreach (uint kw in keywords)
            {
                if (kw == AnimFurnGenericFabricator) return true;
                if (kw == AnimFurnProtectronPod) return true;
                if (kw == AnimFurnAmbushRobotPod) return true;
                if (kw == AnimFurnEyebotPod) return true;
            }
            return false;
        }
    }
}
