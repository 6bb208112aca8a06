using System.Collections.Generic;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.BroadcastDisplayedSharedQuestsMsg)]
    public class BroadcastDisplayedSharedQuestsMsg : BaseGameNetworkMessage
    {
        public ushort Count { get; set; }
        public List<uint> Entries { get; set; } = new List<uint>();

        public BroadcastDisplayedSharedQuestsMsg(BitStream reader)
            : base(reader)
        {
            Count = reader.ReadUInt16();
            for (int i = 0; i < Count; i++)
            {
                Entries.Add(reader.ReadUInt32());
            }
        }

        public BroadcastDisplayedSharedQuestsMsg()
        {

        }

        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WriteUInt16((ushort)Entries.Count);
            foreach (uint item in Entries)
            {
                writer.WriteUInt32(item);
            }
            return writer.GetBytes();
        }


    }
}
