/*
 * Reads and writes a list of global entries on a BitStream: a 16-bit count, then each entry as an
 * enum index packed into a computed bit width followed by a float value. The reading constructors
 * consume the stream in that order, and WriteBytes emits the same layout so a read followed by a
 * write gives the same field sequence.
 */
using System;
using System.Collections.Generic;
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Common;

namespace Server76.Logic.Data.Snapshots.Messages.LargeDataTypes
{
    public class LargeDataGlobalInfo : LargeDataStreamBase
    {
        /// <summary>
        /// Holds the count read from the stream, but WriteBytes takes the count from Globals.Count,
        /// so changing size alone does not change the output.
        /// </summary>
        public ushort size { get; set; }
        public List<GlobalInfo> Globals { get; set; }
        public LargeDataGlobalInfo(BitStream reader)
        {
            size = reader.ReadUInt16();
            Globals = new List<GlobalInfo>();
            for (var i = 0; i < size; i++)
                Globals.Add(new GlobalInfo(reader));
        }

        public LargeDataGlobalInfo() : base()
        {
            Globals = new List<GlobalInfo>();
        }

        public override void WriteBytes(BitStream bs)
        {
            bs.WriteUInt16((ushort)Globals.Count);
            for (int i = 0; i < Globals.Count; i++)
            {
                Globals[i].WriteBytes(bs);
            }
        }

        public class GlobalInfo : ObjectToStringBase
        {
            public Server76.Logic.Common.FormIDRemapper.FormIndexLists.Globals GlobalIndex { get; set; }
            public float GlobalValue { get; set; }
            public GlobalInfo(BitStream reader)
            {
                // The bit width comes from GlobalFormIndex and 23, and WriteBytes uses the
                // identical expression; if the two ever differ, the float that follows is read
                // from the wrong bit offset.
                GlobalIndex = reader.ReadEnum<Server76.Logic.Common.FormIDRemapper.FormIndexLists.Globals>((byte)Exponents.GetBitSizeForMaxValue(FormIndexFloats.GlobalFormIndex, 23));
                GlobalValue = reader.ReadFloat();
            }

            public GlobalInfo() : base()
            {
            }

            public void WriteBytes(BitStream bs)
            {
                bs.WriteEnum<Server76.Logic.Common.FormIDRemapper.FormIndexLists.Globals>(GlobalIndex, (byte)Exponents.GetBitSizeForMaxValue(FormIndexFloats.GlobalFormIndex, 23));
                bs.WriteFloat(GlobalValue);
            }
        }
    }
}
