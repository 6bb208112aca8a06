using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.BroadcastDisplayedSharedQuestsMsg)]
    public class BroadcastDisplayedSharedQuestsMsg : BaseGameNetworkMessage
    {
        public ushort Count { get; set; }
        public uint Entry { get; set; }

        public BroadcastDisplayedSharedQuestsMsg(BitStream reader)
            : base(reader)
        {
            Count = reader.ReadUInt16();
            Entry = reader.ReadUInt32();
        }

        public BroadcastDisplayedSharedQuestsMsg()
        {

        }

        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WriteUInt16(Count);
            writer.WriteUInt32(Entry);
            return writer.GetBytes();
        }


    }
}
