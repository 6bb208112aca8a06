/*
 * Serializes a terminal menu: an owner ID, a 32-bit item count, then each TerminalMenuItem. Each
 * item holds its IDs, a counted list of form IDs, and a counted set of key/value pairs. Both
 * WriteBytes methods take their counts from the live collections. The formCount, valueCount and
 * numItems properties therefore only describe what was last read.
 */
using Server76.Logic.Common.BitStream;
using System;
using System.Collections.Generic;

namespace Server76.Logic.Data.Snapshots.Messages.LargeDataTypes
{
    public class LargeDataDynamicTerminal : LargeDataStreamBase
    {
        /// <summary>
        /// Has no parameterless constructor, so items come only from a stream, and forms and values
        /// are always non-null after construction.
        /// </summary>
        public class TerminalMenuItem : Common.ObjectToStringBase
        {
            public uint terminalSourceID { get; set; }
            public uint uiMenuItemListIndex { get; set; }
            public ushort usItemID { get; set; }
            public uint formCount { get; set; }
            public List<uint> forms { get; set; }
            public uint valueCount { get; set; }
            public Dictionary<uint, uint> values { get; set; }

            public TerminalMenuItem(BitStream reader)
            {
                terminalSourceID = reader.ReadUInt32();
                uiMenuItemListIndex = reader.ReadUInt32();
                usItemID = reader.ReadUInt16();
                formCount = reader.ReadUInt32();
                forms = new List<uint>();
                for (ulong i = 0; i < formCount; i++)
                {
                    forms.Add(reader.ReadUInt32());
                }
                valueCount = reader.ReadUInt32();
                values = new Dictionary<uint, uint>();
                for (ulong i = 0; i < valueCount; i++)
                {
                    // The key is read before the value because C# evaluates arguments left to
                    // right. A key that repeats in the stream makes Dictionary.Add throw, which
                    // aborts the whole read.
                    values.Add(reader.ReadUInt32(), reader.ReadUInt32());
                }
            }

            public void WriteBytes(BitStream bs)
            {
                bs.WriteUInt32(terminalSourceID);
                bs.WriteUInt32(uiMenuItemListIndex);
                bs.WriteUInt16(usItemID);
                bs.WriteUInt32((uint)forms.Count);
                for (int i = 0; i < forms.Count; i++)
                {
                    bs.WriteUInt32(forms[i]);
                }
                bs.WriteUInt32((uint)values.Count);
                // Pairs go out in the dictionary's enumeration order. The reader rebuilds them by
                // key, so that order does not change the result.
                foreach (var item in values)
                {
                    bs.WriteUInt32(item.Key);
                    bs.WriteUInt32(item.Value); 
                }
            }
        }

        public uint OwnerID { get; set; }
        public uint numItems { get; set; }
        public List<TerminalMenuItem> menuItems { get; set; }

        /// <summary>
        /// Also has no parameterless constructor. Every instance is built by consuming the owner
        /// ID, the count and then the items, in that order.
        /// </summary>
        public LargeDataDynamicTerminal(BitStream reader)
        {
            OwnerID = reader.ReadUInt32();
            numItems = reader.ReadUInt32();
            menuItems = new List<TerminalMenuItem>();
            for (ulong i = 0; i < numItems; i++)
            {
                menuItems.Add(new TerminalMenuItem(reader));
            }
        }

        public override void WriteBytes(BitStream bs)
        {
            bs.WriteUInt32(OwnerID);
            bs.WriteUInt32((uint)menuItems.Count);
            for (int i = 0; i < menuItems.Count; i++)
            {
                menuItems[i].WriteBytes(bs);
            }
        }
    }
}
