using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.Snapshots.Messages;
using System;
using System.Collections.Generic;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.CommitLoadoutMsg)]
    public class CommitLoadoutMsg : BaseGameNetworkMessage
    {
        public byte numEquippedSlots { get; set; }
        public List<EquippedSlot> EquippedSlots { get; set; } = new List<EquippedSlot>();
        public CommitLoadoutMsg(BitStream reader) : base(reader)
        {
            numEquippedSlots = reader.ReadByte();
            for (int i = 0; i < numEquippedSlots; ++i)
            {
                EquippedSlots.Add(new EquippedSlot(reader));
            }
        }

        public CommitLoadoutMsg()
        {

        }

        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WriteByte((byte)EquippedSlots.Count);
            foreach (EquippedSlot slot in EquippedSlots)
            {
                slot.WriteBytes(writer);
            }

            return writer.GetBytes();
        }
        public class EquippedSlot : ObjectToStringBase
        {
            public uint FormID {
                get; set;
            }
            public ushort Size {
                get; set;
            }
            public List<uint> Remaps {
                get; set;
            }

            public EquippedSlot(BitStream reader)
            {
                FormID = reader.ReadKeywordIndex();
                Size = reader.ReadUInt16();
                Remaps = new(Size);
                for (int i = 0; i < Size; ++i)
                {
                    Remaps.Add(reader.ReadEntitlementIndex());
                }
            }

            public EquippedSlot()
            {
                Remaps = new List<uint>();
            }

            public void WriteBytes(BitStream writer)
            {
                writer.WriteKeywordIndex(FormID);
                writer.WriteUInt16((ushort)Remaps.Count);
                for (int i = 0; i < Remaps.Count; ++i)
                {
                    writer.WriteEntitlementIndex(Remaps[i]);
                }

            }
        }
    }
}
