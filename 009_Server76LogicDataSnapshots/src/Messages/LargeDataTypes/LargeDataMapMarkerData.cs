/*
 * Reads and writes map marker entries as a 16-bit count followed by that many records, each a
 * 32-bit form ID then one flag byte. Each reading constructor and its WriteBytes must keep the
 * same field order so written data reads back.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using System;
using System.Collections.Generic;

namespace Server76.Logic.Data.Snapshots.Messages.LargeDataTypes
{
    public class LargeDataMapMarkerData : LargeDataStreamBase
    {
        /// <summary>
        /// Set only by the reading constructor; WriteBytes uses the list's count instead, so this
        /// can go stale once the list changes.
        /// </summary>
        public ushort size { get; set; }
        public List<MapMarkerFlags> MapMarkerFlagList { get; set; }
        public LargeDataMapMarkerData(BitStream reader)
        {
            size = reader.ReadUInt16();
            MapMarkerFlagList = new List<MapMarkerFlags>();
            for (var i = 0; i < size; ++i)
                MapMarkerFlagList.Add(new MapMarkerFlags(reader));
        }
        public LargeDataMapMarkerData() : base()
        {
            MapMarkerFlagList = new List<MapMarkerFlags>();
        }

        public override void WriteBytes(BitStream bs)
        {
            // The cast keeps the low 16 bits, so 65536 entries would write a count of 0.
            bs.WriteUInt16((ushort)MapMarkerFlagList.Count);
            for (int i = 0; i < MapMarkerFlagList.Count; i++)
            {
                MapMarkerFlagList[i].WriteBytes(bs);
            }
        }

        public class MapMarkerFlags : ObjectToStringBase
        {
            public uint FormID { get; set; }
            public byte Flags { get; set; }
            /// <summary>
            /// Form ID comes before the flag byte, matching WriteBytes below.
            /// </summary>
            public MapMarkerFlags(BitStream reader)
            {
                FormID = reader.ReadUInt32();
                Flags = reader.ReadByte();
            }

            public MapMarkerFlags() : base()
            {
            }

            public void WriteBytes(BitStream bs)
            {
                bs.WriteUInt32(FormID);
                bs.WriteByte(Flags);
            }
        }
    }
}
