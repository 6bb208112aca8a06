/*
 * Plain container for one cell's heights, holding its grid coordinates, resolution, samples and
 * minimum and maximum.
 */
using Server76.Logic.ESM.BA2;
using Server76.Logic.ESM.Signatures;

namespace Server76.Logic.ESM.Raw;

    public sealed class BtdCellHeights
    {
        public int CellX;
        public int CellY;
        public int Resolution;
        public float[] Heights;
        public float MinHeight;
        public float MaxHeight;
    }
