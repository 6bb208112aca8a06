/*
 * Reads a BTD terrain file and serves per-cell heights, land-texture indices, vertex colours and a
 * few header tables. ParseHeader checks the header and records the absolute byte offset of every
 * section. All later reads go through U16/U32/ReadBytes, which use either a memory-mapped view or
 * a caller-supplied byte array. A height or land-texture sample comes from a 1024×1024 tile
 * covering 8×8 cells. BuildTile seeds the tile with the coarse LOD4 grid, then refines it level by
 * level from zlib blocks down to the requested LOD. Tiles are kept in a small LRU cache shared by
 * all callers under one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using Server76.Logic.Common;
namespace Server76.Logic.ESM.Raw;
/// <summary>
/// Open and FromBytes fill the state through ParseHeader. A default-constructed instance has
/// neither a mapped view nor a buffer, so HasCell returns false for it and every cell getter fails.
/// </summary>
public sealed class BtdFile : IDisposable
{
    public const Int32 DefaultTargetLod = 0;

    private const Int32 TileCells = 8;

    /// <summary>
    /// Samples per tile side: 8 cells × 128 lattice samples. A tile is 1024×1024 UInt16, which is 2
    /// MiB.
    /// </summary>
    private const Int32 TileSamples = 1024;

    /// <summary>
    /// Lattice samples per cell side. LOD n keeps every 2^n-th sample, so LOD0 gives 129 samples
    /// per cell row including the shared edge and LOD4 gives 9.
    /// </summary>
    private const Int32 CellSamples = 128;

    /// <summary>
    /// Upper bound on cached tiles. At 2 MiB per tile, a full cache holds about 64 MiB.
    /// </summary>
    private const Int32 MaxTiles = 32;

    /// <summary>
    /// Added to per-cell lattice coordinates before sampling. TrySample turns whole multiples of
    /// 128 in the result into steps to neighbouring cells.
    /// </summary>
    private Int32 _latticeShiftX;
    private Int32 _latticeShiftY;
    private Int64 _nCellsX;
    private Int64 _nCellsY;
    /// <summary>
    /// Absolute byte offsets of the file sections, all derived by ParseHeader from the cell counts
    /// and the two counts stored in the header.
    /// </summary>
    private Int64 _cellMinMaxOffset;
    private Int64 _heightMapLOD4;
    private Int64 _landTexLOD4;
    private Int64 _vertexColorLOD4;
    private Int64 _ltexListOffset;
    private Int64 _ltexMapOffset;
    private Int32 _ltexCount;
    private Int64 _zlibTableLOD0;
    private Int64 _zlibTableLOD1;
    private Int64 _zlibTableLOD2;
    private Int64 _zlibTableLOD3;
    /// <summary>
    /// Offsets stored in the zlib tables are relative to this position.
    /// </summary>
    private Int64 _zlibDataOffs;
    private Int64 _length;
    private MemoryMappedFile _mmf;
    private MemoryMappedViewAccessor _accessor;
    /// <summary>
    /// Set only by FromBytes. When it is non-null, every read uses it instead of the memory-mapped
    /// accessor.
    /// </summary>
    private Byte[] _buf;

    private readonly Object _tileLock = new Object();
    /// <summary>
    /// Keyed by tile origin (relative cell coordinates, multiples of 8), LOD and plane. Holding a
    /// Lazy lets the decode run outside the lock while still happening once per slot.
    /// </summary>
    private readonly Dictionary<(Int32, Int32, Int32, Plane), Lazy<UInt16[]>> _tiles = new Dictionary<(Int32, Int32, Int32, Plane), Lazy<UInt16[]>>();
    /// <summary>
    /// Recency order for _tiles. The front is the most recently used key and the back is evicted
    /// first.
    /// </summary>
    private readonly LinkedList<(Int32, Int32, Int32, Plane)> _tileLru = new LinkedList<(Int32, Int32, Int32, Plane)>();

    /// <summary>
    /// Chooses the LOD4 section a tile is seeded from and which half of each decompressed block is
    /// copied.
    /// </summary>
    private enum Plane : Int32
    {
        Height = 0,
        LandTexture = 1,
    }

        public Int32 CellMinX { get; private set; }

        public Int32 CellMinY { get; private set; }

        public Int32 CellMaxX { get; private set; }

        public Int32 CellMaxY { get; private set; }

        public Single WorldMinHeight { get; private set; }

        public Single WorldMaxHeight { get; private set; }

        /// <summary>
        /// Returns null for a missing path, a header that fails validation, or any exception, and
        /// logs the last two cases. On success the whole file stays mapped read-only until Dispose.
        /// </summary>
        public static BtdFile Open(String path)
        {
            try {
                if (String.IsNullOrWhiteSpace(path) || !File.Exists(path)) {
                    return null;
                }
                BtdFile f = new BtdFile();
                f._length = new FileInfo(path).Length;
                // The header is checked through a plain stream first, so a file that fails
                // validation is never memory-mapped.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (BinaryReader br = new BinaryReader(fs)) {
                    if (!f.ParseHeader(br)) {
                        Logging.Write(LogLevel.Info, "BtdFile: '{0}' did not validate as a Fallout 76 BTD; terrain falls back to navmesh.", new Object[] { path });
                        return null;
                    }
                }
                f._mmf = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
                f._accessor = f._mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
                Logging.Write(LogLevel.Info, "BtdFile: opened {0} (cells X[{1}..{2}] Y[{3}..{4}], Z[{5:0.#}..{6:0.#}])", new Object[] { Path.GetFileName(path), f.CellMinX, f.CellMaxX, f.CellMinY, f.CellMaxY, f.WorldMinHeight, f.WorldMaxHeight });
                return f;
            } catch (Exception ex) {
                Logging.Write(LogLevel.Warn, "BtdFile: failed to open '{0}': {1}", new Object[] { path, ex.Message });
                return null;
            }
        }

        /// <summary>
        /// Keeps a reference to the caller's array as the data source. There is no try/catch here,
        /// so a read error during ParseHeader reaches the caller.
        /// </summary>
        public static BtdFile FromBytes(Byte[] data)
        {
            BtdFile f = new BtdFile();
            f._buf = data;
            f._length = data.Length;
            using (MemoryStream ms = new MemoryStream(data, false))
            using (BinaryReader br = new BinaryReader(ms)) {
                return f.ParseHeader(br) ? f : null;
            }
        }

        /// <summary>
        /// True only while a data source is attached and the cell lies inside the inclusive bounds
        /// read from the header.
        /// </summary>
        public Boolean HasCell(Int32 cellX, Int32 cellY)
        {
            return (_accessor != null || _buf != null) && cellX >= CellMinX && cellX <= CellMaxX && cellY >= CellMinY && cellY <= CellMaxY;
        }

        /// <summary>
        /// Reads the fixed header fields, rejects inconsistent values, and then walks the
        /// variable-size sections to compute their offsets. It returns false instead of throwing
        /// for a file that is too short or inconsistent.
        /// </summary>
        private Boolean ParseHeader(BinaryReader br)
        {
            Stream s = br.BaseStream;
            if (_length < 40) {
                return false;
            }
            // The version test accepts only 5 and 6. For 6, (6−5) & ~1 is 0. For 7 the result is
            // 2, and for 4 the subtraction wraps to 0xFFFFFFFF; both are rejected.
            if (br.ReadUInt32() != 0x42445442u || ((br.ReadUInt32() - 5) & ~1u) != 0) {
                return false;
            }
            WorldMinHeight = br.ReadSingle();
            WorldMaxHeight = br.ReadSingle();
            UInt32 latticeW = br.ReadUInt32();
            UInt32 latticeH = br.ReadUInt32();
            CellMinX = br.ReadInt32();
            CellMinY = br.ReadInt32();
            CellMaxX = br.ReadInt32();
            CellMaxY = br.ReadInt32();
            // A header whose four bounds are all zero is treated as invalid.
            if ((CellMinX | CellMinY | CellMaxX | CellMaxY) == 0) {
                return false;
            }
            if (!float.IsFinite(WorldMinHeight) || !float.IsFinite(WorldMaxHeight) || !(WorldMaxHeight > WorldMinHeight) ||
                CellMaxX < CellMinX || CellMaxY < CellMinY || CellMaxX - CellMinX >= 4096 || CellMaxY - CellMinY >= 4096) {
                return false;
            }
            _nCellsX = ((Int64)CellMaxX + 1) - CellMinX;
            _nCellsY = ((Int64)CellMaxY + 1) - CellMinY;
            // The lattice must hold exactly 128 samples per cell. Bounds X −5..14 give 20 cells,
            // so latticeW must be 2560.
            if (latticeW != _nCellsX * CellSamples || latticeH != _nCellsY * CellSamples) {
                return false;
            }
            Int64 nc = _nCellsX * _nCellsY;
            // For X −5..14, the shift is 2560/2 + (−5)·128 = 640, which TrySample folds into five
            // cells. The shift is always a multiple of 64, so every sample step up to 16 lands on
            // positions that BuildTile fills.
            _latticeShiftX = (Int32)(latticeW / 2) + CellMinX * CellSamples;
            _latticeShiftY = (Int32)(latticeH / 2) + CellMinY * CellSamples;
            UInt32 ltexCount = br.ReadUInt32();
            _ltexListOffset = s.Position;
            _ltexCount = (Int32)ltexCount;
            Int64 pos = s.Position + (Int64)ltexCount * 4;
            _cellMinMaxOffset = pos;
            pos += nc * 8;
            _ltexMapOffset = pos;
            pos += nc * 32;
            // Makes sure the following count word lies inside the file before the stream is moved
            // there.
            if (pos + 4 > _length) {
                return false;
            }
            s.Position = pos;
            UInt32 minh4Count = br.ReadUInt32();
            pos = s.Position + (Int64)minh4Count * 4;
            // The count word is followed by minh4Count four-byte entries and then 32 bytes per
            // cell, which are skipped.
            pos += nc * 32;
            // Each LOD4 plane stores 8×8 UInt16 samples per cell in one row-major grid that is
            // _nCellsX·8 samples wide.
            _heightMapLOD4 = pos;
            pos += nc * 8 * 8 * 2;
            _landTexLOD4 = pos;
            pos += nc * 8 * 8 * 2;
            _vertexColorLOD4 = pos;
            pos += nc * 8 * 8 * 2;
            // The zlib tables follow, 8 bytes per entry. LOD3 and LOD2 reserve two entries per 8-
            // or 4-cell block, LOD1 one entry per 2-cell block, and LOD0 one entry per cell. For
            // 20×20 cells, LOD3 takes 3×3×2×8 = 144 bytes.
            _zlibTableLOD3 = pos;
            pos += ((_nCellsY + 8 - 1) >> 3) * ((_nCellsX + 8 - 1) >> 3) * 2 * 8;
            _zlibTableLOD2 = pos;
            pos += ((_nCellsY + 4 - 1) >> 2) * ((_nCellsX + 4 - 1) >> 2) * 2 * 8;
            _zlibTableLOD1 = pos;
            pos += ((_nCellsY + 2 - 1) >> 1) * ((_nCellsX + 2 - 1) >> 1) * 8;
            _zlibTableLOD0 = pos;
            pos += _nCellsY * _nCellsX * 8;
            _zlibDataOffs = pos;
            // Only the LOD4 height plane and the start of the compressed data are bounds-checked
            // here. Each later read checks or catches its own range.
            return _heightMapLOD4 + nc * 8 * 8 * 2 <= _length && _zlibDataOffs <= _length;
        }

        /// <summary>
        /// Reads the per-cell pair of floats stored row-major with Y as the outer index. For X
        /// −5..14, Y from −3, cell (0,2) is entry 5·20+5 = 105, at byte 840 of the table. It fails
        /// if either value is NaN or infinite.
        /// </summary>
        public Boolean TryGetCellHeightBounds(Int32 cellX, Int32 cellY, out Single min, out Single max)
        {
            min = max = 0;
            if (!HasCell(cellX, cellY) || _cellMinMaxOffset <= 0) {
                return false;
            }
            Int64 a = _cellMinMaxOffset + (((Int64)cellY - CellMinY) * _nCellsX + (cellX - CellMinX)) * 8;
            if (a < 0 || a + 8 > _length) {
                return false;
            }
            min = BitConverter.Int32BitsToSingle((Int32)U32(a));
            max = BitConverter.Int32BitsToSingle((Int32)U32(a + 4));
            return float.IsFinite(min) && float.IsFinite(max);
        }

        public Boolean TryGetCell(Int32 cellX, Int32 cellY, out BtdCellHeights cell)
        {
            return TryGetCell(cellX, cellY, DefaultTargetLod, out cell);
        }

        /// <summary>
        /// Builds a (res)² height grid for one cell from cached tiles. The last row and column
        /// reach into the neighbour cell, or repeat the edge sample at the grid border. Any failed
        /// sample, exception or out-of-range result gives false and a null cell.
        /// </summary>
        public Boolean TryGetCell(Int32 cellX, Int32 cellY, Int32 targetLod, out BtdCellHeights cell)
        {
            cell = null;

            if (!HasCell(cellX, cellY) || targetLod < 0 || targetLod > 4) {
                return false;
            }
            Int32 step = 1 << targetLod;
            // LOD0 gives step 1 and res 129. LOD4 gives step 16 and res 9.
            Int32 res = (CellSamples >> targetLod) + 1;
            Single range = WorldMaxHeight - WorldMinHeight;
            Single[] heights = new Single[res * res];
            Single tileMin = Single.PositiveInfinity;
            Single tileMax = Single.NegativeInfinity;
            try {
                for (Int32 ty = 0; ty < res; ty++) {
                    Int32 ly = ty * step + _latticeShiftY;
                    for (Int32 tx = 0; tx < res; tx++) {
                        Int32 lx = tx * step + _latticeShiftX;
                        UInt16 raw;
                        if (!TrySample(cellX, cellY, lx, ly, targetLod, out raw)) {
                            return false;
                        }
                        // Maps the 16-bit value linearly onto the world range. With range
                        // −1000..3000, raw 16384 gives about −1000 + 0.25·4000 ≈ 0.
                        Single h = WorldMinHeight + ((Single)raw / 0xFFFF) * range;
                        heights[ty * res + tx] = h;
                        if (h < tileMin) {
                            tileMin = h;
                        }
                        if (h > tileMax) {
                            tileMax = h;
                        }
                    }
                }
            } catch (Exception e) {
                Logging.Write(LogLevel.Verbose, "BtdFile: tile decode failed at cell {0},{1}: {2}", new Object[] { cellX, cellY, e.Message });
                return false;
            }
            // Rejects a grid if any decoded height falls more than one unit outside the header
            // range.
            if (!float.IsFinite(tileMin) || tileMin < WorldMinHeight - 1.0f || tileMax > WorldMaxHeight + 1.0f) {
                return false;
            }
            cell = new BtdCellHeights {
                CellX = cellX,
                CellY = cellY,
                Resolution = res,
                Heights = heights,
                MinHeight = tileMin,
                MaxHeight = tileMax
            };
            return true;
        }

        /// <summary>
        /// Same sampling walk as TryGetCell, but over the land-texture plane, and the raw 16-bit
        /// values are returned unconverted.
        /// </summary>
        public Boolean TryGetCellLandTexture(Int32 cellX, Int32 cellY, Int32 targetLod, out UInt16[] map, out Int32 res)
        {
            map = null;
            res = 0;

            if (!HasCell(cellX, cellY) || targetLod < 0 || targetLod > 4) {
                return false;
            }
            Int32 step = 1 << targetLod;
            res = (CellSamples >> targetLod) + 1;
            UInt16[] m = new UInt16[res * res];
            try {
                for (Int32 ty = 0; ty < res; ty++) {
                    Int32 ly = ty * step + _latticeShiftY;
                    for (Int32 tx = 0; tx < res; tx++) {
                        Int32 lx = tx * step + _latticeShiftX;
                        UInt16 raw;
                        if (!TrySample(cellX, cellY, lx, ly, targetLod, Plane.LandTexture, out raw))
                        {
                            return false;
                        }
                        m[ty * res + tx] = raw;
                    }
                }
            } catch (Exception e) {
                Logging.Write(LogLevel.Verbose, "BtdFile: land-texture decode failed at cell {0},{1}: {2}", new Object[] { cellX, cellY, e.Message });
                return false;
            }
            map = m;
            return true;
        }

        /// <summary>
        /// Copies the cell's 8×8 block from the LOD4 land-texture grid without using the tile
        /// cache. It returns null if any offset leaves the file.
        /// </summary>
        public UInt16[] GetCellLandTexLod4(Int32 cellX, Int32 cellY)
        {
            if (!HasCell(cellX, cellY) || _landTexLOD4 <= 0) {
                return null;
            }
            Int64 W = _nCellsX * 8;
            UInt16[] m = new UInt16[64];
            for (Int32 ly = 0; ly < 8; ly++) {
                for (Int32 lx = 0; lx < 8; lx++) {
                    Int64 gx = ((Int64)cellX - CellMinX) * 8 + lx;
                    Int64 gy = ((Int64)cellY - CellMinY) * 8 + ly;
                    // Global sample (gx, gy) sits at row gy of a grid _nCellsX·8 wide, with 2
                    // bytes per sample.
                    Int64 off = _landTexLOD4 + ((gy * W + gx) << 1);
                    if (off < 0 || off + 2 > _length) {
                        return null;
                    }
                    m[ly * 8 + lx] = U16(off);
                }
            }
            return m;
        }

        /// <summary>
        /// One UInt32 per entry from the list that follows the header count. A zero count gives an
        /// empty array.
        /// </summary>
        public UInt32[] GetLtexPalette()
        {
            if (_ltexCount <= 0) {
                return Array.Empty<UInt32>();
            }
            UInt32[] palette = new UInt32[_ltexCount];
            for (Int32 i = 0; i < _ltexCount; i++) {
                palette[i] = U32(_ltexListOffset + (Int64)i * 4);
            }
            return palette;
        }

        /// <summary>
        /// Returns the cell's 32-byte record unparsed. Records follow the same row-major cell order
        /// as the min/max table.
        /// </summary>
        public Byte[] GetCellLtexMapRaw(Int32 cellX, Int32 cellY)
        {
            if (!HasCell(cellX, cellY) || _ltexMapOffset <= 0) {
                return null;
            }
            Int64 nc = ((Int64)cellY - CellMinY) * _nCellsX + (cellX - CellMinX);
            Int64 off = _ltexMapOffset + nc * 32;
            if (off < 0 || off + 32 > _length) {
                return null;
            }
            return ReadBytes(off, 32);
        }

        /// <summary>
        /// Samples a 9×9 grid from the LOD4 vertex-colour plane and expands each 16-bit value to
        /// three bytes.
        /// </summary>
        public Boolean TryGetCellColors(Int32 cellX, Int32 cellY, out Byte[] rgb, out Int32 res)
        {
            rgb = null;
            res = 0;

            if (!HasCell(cellX, cellY) || _vertexColorLOD4 <= 0) {
                return false;
            }
            // LOD4 samples are 16 lattice units apart (128/8), so the lattice shift is converted
            // to LOD4 units.
            Int32 oX = _latticeShiftX / 16;
            Int32 oY = _latticeShiftY / 16;
            const Int32 n = 8 + 1;
            Byte[] m = new Byte[n * n * 3];
            try {
                for (Int32 y = 0; y < n; y++) {
                    for (Int32 x = 0; x < n; x++) {
                        UInt16 raw;
                        if (!TrySampleColorLod4(cellX, cellY, x + oX, y + oY, out raw)) {
                            return false;
                        }
                        Int32 o = (y * n + x) * 3;
                        // Bit layout is 5-6-5 (red, green, blue), each scaled to 0..255. For
                        // 0xF800 the result is (255, 0, 0). A 5-bit value of 16 becomes 16·255/31
                        // = 131.
                        m[o + 0] = (Byte)(((raw >> 11) & 0x1F) * 255 / 31);
                        m[o + 1] = (Byte)(((raw >> 5) & 0x3F) * 255 / 63);
                        m[o + 2] = (Byte)((raw & 0x1F) * 255 / 31);
                    }
                }
            } catch {
                return false;
            }
            rgb = m;
            res = n;
            return true;
        }

        /// <summary>
        /// Same wrap-and-clamp logic as TrySample, but with 8 LOD4 samples per cell. It reads the
        /// vertex-colour plane directly, without the tile cache.
        /// </summary>
        private Boolean TrySampleColorLod4(Int32 cellX, Int32 cellY, Int32 lx4, Int32 ly4, out UInt16 sample)
        {
            sample = 0;
            for (; lx4 >= 8; lx4 -= 8) {
                cellX++;
            }
            for (; ly4 >= 8; ly4 -= 8) {
                cellY++;
            }
            for (; lx4 < 0; lx4 += 8) {
                cellX--;
            }
            for (; ly4 < 0; ly4 += 8) {
                cellY--;
            }
            // Past the grid edge, the nearest border sample is repeated.
            if (cellX > CellMaxX) {
                cellX = CellMaxX;
                lx4 = 7;
            }
            if (cellY > CellMaxY) {
                cellY = CellMaxY;
                ly4 = 7;
            }
            if (cellX < CellMinX) {
                cellX = CellMinX;
                lx4 = 0;
            }
            if (cellY < CellMinY) {
                cellY = CellMinY;
                ly4 = 0;
            }
            if (!HasCell(cellX, cellY)) {
                return false;
            }
            Int64 W = _nCellsX * 8;
            Int64 gx = ((Int64)cellX - CellMinX) * 8 + lx4;
            Int64 gy = ((Int64)cellY - CellMinY) * 8 + ly4;
            Int64 off = _vertexColorLOD4 + ((gy * W + gx) << 1);
            if (off < 0 || off + 2 > _length) {
                return false;
            }
            sample = U16(off);
            return true;
        }

        private Boolean TrySample(Int32 cellX, Int32 cellY, Int32 lx, Int32 ly, Int32 targetLod, out UInt16 sample)
        {
            return TrySample(cellX, cellY, lx, ly, targetLod, Plane.Height, out sample);
        }

        /// <summary>
        /// Normalises (lx, ly) into 0..127 by moving whole cells, then clamps to the grid border.
        /// For example, lx = 300 becomes lx = 44 two cells to the right.
        /// </summary>
        private Boolean TrySample(Int32 cellX, Int32 cellY, Int32 lx, Int32 ly, Int32 targetLod, Plane plane, out UInt16 sample)
        {
            sample = 0;
            for (; lx >= CellSamples; lx -= CellSamples) {
                cellX++;
            }
            for (; ly >= CellSamples; ly -= CellSamples) {
                cellY++;
            }
            for (; lx < 0; lx += CellSamples) {
                cellX--;
            }
            for (; ly < 0; ly += CellSamples) {
                cellY--;
            }
            // The upper clamps run before the lower ones. A coordinate that had wrapped below the
            // minimum cell is therefore pinned to sample 0 of that cell.
            if (cellX > CellMaxX) {
                cellX = CellMaxX;
                lx = CellSamples - 1;
            }
            if (cellY > CellMaxY) {
                cellY = CellMaxY;
                ly = CellSamples - 1;
            }
            if (cellX < CellMinX) {
                cellX = CellMinX;
                lx = 0;
            }
            if (cellY < CellMinY) {
                cellY = CellMinY;
                ly = 0;
            }
            if (!HasCell(cellX, cellY)) {
                return false;
            }
            UInt16[] tile = GetTile(cellX, cellY, targetLod, plane);
            if (tile == null) {
                return false;
            }
            // The position inside the tile is the cell's slot within its 8-cell group times 128,
            // plus the in-cell offset.
            Int32 sx = (((cellX - CellMinX) & 7) * CellSamples) + lx;
            Int32 sy = (((cellY - CellMinY) & 7) * CellSamples) + ly;
            sample = tile[sy * TileSamples + sx];
            return true;
        }

        private UInt16[] GetTile(Int32 cellX, Int32 cellY, Int32 targetLod)
        {
            return GetTile(cellX, cellY, targetLod, Plane.Height);
        }

        /// <summary>
        /// Returns the cached tile for the 8×8-cell group containing the cell, creating its slot on
        /// a miss and evicting the least recently used entries beyond MaxTiles.
        /// </summary>
        private UInt16[] GetTile(Int32 cellX, Int32 cellY, Int32 targetLod, Plane plane)
        {
            // Clears the low three bits of the relative cell index: relative 13 gives tile origin
            // 8.
            Int32 x0 = (cellX - CellMinX) & -8;
            Int32 y0 = (cellY - CellMinY) & -8;
            (Int32, Int32, Int32, Plane) key = (x0, y0, targetLod, plane);
            Lazy<UInt16[]> slot;
            lock (_tileLock) {
                if (_tiles.TryGetValue(key, out slot))
                {
                    // LinkedList.Remove(key) searches linearly, which is bounded by MaxTiles
                    // entries.
                    _tileLru.Remove(key);
                    _tileLru.AddFirst(key);
                }
                else
                {
                    // The thread-safe Lazy runs the decode once even if several threads read
                    // Value. An exception thrown by the decode stays cached in that slot.
                    slot = new Lazy<UInt16[]>(() => this.BuildTileTimed(x0, y0, targetLod, plane), true);
                    _tiles[key] = slot;
                    _tileLru.AddFirst(key);
                    // An evicted slot is only removed from the maps. A caller that already holds
                    // it still gets its value.
                    while (_tileLru.Count > MaxTiles)
                    {
                        (Int32, Int32, Int32, Plane) victim = _tileLru.Last.Value;
                        _tileLru.RemoveLast();
                        _tiles.Remove(victim);
                    }
                }
            }
            // Value is read outside the lock, so a long decode blocks only callers waiting on this
            // same tile.
            return slot.Value;
        }

        /// <summary>
        /// Calls BuildTile and logs its duration when profile logging is enabled.
        /// </summary>
        private UInt16[] BuildTileTimed(Int32 x0, Int32 y0, Int32 targetLod, Plane plane)
        {
            if (!Logging.IsEnabled(LogLevel.Profile))
            {
                return this.BuildTile(x0, y0, targetLod, plane);
            }
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            UInt16[] tile = this.BuildTile(x0, y0, targetLod, plane);
            sw.Stop();
            Logging.Write(LogLevel.Profile, "BtdTile decode ({0},{1}) lod{2} {3}: {4:0.0} ms", new Object[] { x0, y0, targetLod, plane, sw.Elapsed.TotalMilliseconds });
            return tile;
        }

        /// <summary>
        /// Builds one 1024×1024 tile. LOD4 samples are seeded every 16 positions. Then each level
        /// from 3 down to targetLod fills the positions at its stride that the coarser levels left
        /// empty. Cells past the grid edge are skipped and stay zero.
        /// </summary>
        private UInt16[] BuildTile(Int32 x0, Int32 y0, Int32 targetLod, Plane plane)
        {
            UInt16[] hmap = new UInt16[TileSamples * TileSamples];
            Int64 baseOffs = plane == Plane.Height ? _heightMapLOD4 : _landTexLOD4;
            Int32 wLod4 = (Int32)(_nCellsX * 8);
            // 64 LOD4 samples per side cover the tile's 8 cells.
            for (Int32 ye = 0; ye < 64; ye++) {
                if (CellMinY + ((ye >> 3) + y0) > CellMaxY) {
                    break;
                }
                for (Int32 xe = 0; xe < 64; xe++) {
                    if (CellMinX + ((xe >> 3) + x0) > CellMaxX) {
                        break;
                    }
                    Int64 n4 = (ye + (y0 << 3)) * (Int64)wLod4 + (xe + (x0 << 3));
                    // Sample (ye, xe) goes to tile index (ye·1024 + xe)·16. For example, (1, 2)
                    // lands at row 16, column 32.
                    hmap[(((ye << 10) + xe) << 4)] = U16(baseOffs + (n4 << 1));
                }
            }
            // Order matters: each level writes only the odd-stride rows and columns and relies on
            // the coarser levels for the rest.
            for (Int32 l = 3; l >= targetLod; l--) {
                Int32 n = 8 >> l;
                // Number of level-l blocks across the whole grid, rounded up. 20 cells at level 3
                // give 3 blocks.
                Int64 wl = (_nCellsX + (1L << l) - 1) >> l;
                Int64 hl = (_nCellsY + (1L << l) - 1) >> l;
                for (Int32 ye = 0; ye < n; ye++) {
                    Int64 yl = (y0 >> l) + ye;
                    if (yl >= hl) {
                        break;
                    }
                    for (Int32 xe = 0; xe < n; xe++) {
                        Int64 xl = (x0 >> l) + xe;
                        if (xl >= wl) {
                            break;
                        }
                        Int64 nn = yl * wl + xl;
                        // The block origin in the tile is (ye·1024 + xe)·128·2^l. At level 0,
                        // block (1, 2) starts at row 128, column 256.
                        LoadBlock(hmap, ((ye << 10) + xe) << (l + 7), nn, l, plane);
                    }
                }
            }
            return hmap;
        }

        /// <summary>
        /// Looks up block n in the table for level l, decompresses it, and copies one plane's 64
        /// line pairs into the tile. A missing or bad entry, or failed decompression, silently
        /// leaves those tile positions unchanged.
        /// </summary>
        private void LoadBlock(UInt16[] hmap, Int32 dataOffs, Int64 n, Int32 l, Plane plane)
        {
            if (l >= 2) {
                // Levels 3 and 2 have two table entries per block. The even entry 2n is the one
                // read.
                n <<= 1;
            }
            Int64 tbloff;
            switch (l) {
                case 3:
                    tbloff = _zlibTableLOD3;
                    break;
                case 2:
                    tbloff = _zlibTableLOD2;
                    break;
                case 1:
                    tbloff = _zlibTableLOD1;
                    break;
                default:
                    tbloff = _zlibTableLOD0;
                    break;
            }
            Int64 entry = tbloff + (n << 3);
            // Each 8-byte entry holds a data offset relative to _zlibDataOffs and a compressed
            // length.
            Int64 off = U32(entry) + _zlibDataOffs;
            Int32 clen = (Int32)U32(entry + 4);
            if (clen <= 0 || off + clen > _length) {
                return;
            }
            // A block inflates to exactly 49152 bytes. The height plane uses the first 24576 bytes
            // and the land-texture plane the second 24576.
            Byte[] raw = Decompress(ReadBytes(off, clen), 64 * 32 * 24);
            if (raw == null) {
                return;
            }
            Int32 xWL = 1 << l;
            // Together with the first loop's advance of 128·xd, this moves the destination exactly
            // 1024·2^l, which is one level-l row further down.
            Int32 xDL = 896 << l;
            Int32 source = plane == Plane.Height ? 0 : 24576;
            // 64 iterations of 384 bytes (192 samples) cover the plane's 24576 bytes and 128
            // level-l rows.
            for (Int32 i = 0; i < CellSamples; i += 2) {
                LoadBlockLines16(hmap, dataOffs + (i << (l + 10)), raw, source, xWL, xDL);
                source += 384;
            }
        }

        /// <summary>
        /// Writes one even row, 64 samples at odd multiples of xd, then the following odd row, 128
        /// samples every xd. The even-column samples of the even row come from coarser levels.
        /// </summary>
        private static void LoadBlockLines16(UInt16[] hmap, Int32 dst, Byte[] src, Int32 srcOff, Int32 xd, Int32 yd)
        {
            Int32 n = hmap.Length;
            for (Int32 x = 0; x < 64; x++) {
                dst += xd;
                // The unsigned compare skips both negative and too-large indices instead of
                // throwing.
                if ((UInt32)dst < (UInt32)n) {
                    hmap[dst] = (UInt16)(src[srcOff] | (src[srcOff + 1] << 8));
                }
                dst += xd;
                srcOff += 2;
            }
            // For l = 1 (xd 2, yd 1792), the destination moves 256 + 1792 = 2048, which is two
            // tile rows.
            dst += yd;
            for (Int32 x = 0; x < CellSamples; x++) {
                if ((UInt32)dst < (UInt32)n) {
                    hmap[dst] = (UInt16)(src[srcOff] | (src[srcOff + 1] << 8));
                }
                dst += xd;
                srcOff += 2;
            }
        }

        private Byte U8(Int64 off)
        {
            return _buf != null ? _buf[off] : _accessor.ReadByte(off);
        }

        private UInt16 U16(Int64 off)
        {
            // The array path assembles the value little-endian from consecutive bytes.
            return (_buf != null) ? (UInt16)(_buf[off] | (_buf[off + 1] << 8)) : _accessor.ReadUInt16(off);
        }

        private UInt32 U32(Int64 off)
        {
            return (_buf != null) ? (_buf[off] | ((UInt32)_buf[off + 1] << 8) | ((UInt32)_buf[off + 2] << 16) | ((UInt32)_buf[off + 3] << 24)) : _accessor.ReadUInt32(off);
        }

        /// <summary>
        /// Copies len bytes from the active source into a new array.
        /// </summary>
        private Byte[] ReadBytes(Int64 off, Int32 len)
        {
            Byte[] b = new Byte[len];
            if (_buf != null) {
                Array.Copy(_buf, off, b, 0, len);
            } else {
                _accessor.ReadArray(off, b, 0, len);
            }
            return b;
        }

        /// <summary>
        /// Inflates a zlib stream into a buffer of exactly expected bytes. It returns null on a
        /// decoding error or if the stream ends early. Output beyond expected is not read.
        /// </summary>
        private static Byte[] Decompress(Byte[] src, Int32 expected)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream(src, false))
                using (ZLibStream zs = new ZLibStream(ms, CompressionMode.Decompress))
                {
                    Byte[] data = new Byte[expected];
                    Int32 done = 0;
                    while (done < expected)
                    {
                        Int32 read = zs.Read(data, done, expected - done);
                        if (read <= 0)
                        {
                            break;
                        }
                        done += read;
                    }
                    return done == expected ? data : null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Releases the mapping and drops the buffer and cached tiles. Afterwards HasCell is false,
        /// so the cell getters return false or null.
        /// </summary>
        public void Dispose()
        {
            _accessor?.Dispose();
            _mmf?.Dispose();
            _accessor = null;
            _mmf = null;
            _buf = null;
            lock (_tileLock) {
                _tiles.Clear();
                _tileLru.Clear();
            }
        }
}
