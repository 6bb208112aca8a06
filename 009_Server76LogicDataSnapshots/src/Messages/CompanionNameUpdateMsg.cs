using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{

    [MessageTypeId(MessageType.CompanionNameUpdateMsg)]
    public class CompanionNameUpdateMsg : BaseGameNetworkMessage
    {
        public ushort NameLength {  get; set; }
        public string CompanionName { get; set; }
        public uint CompanionID { get; set; }
        public CompanionNameUpdateMsg(BitStream reader) : base(reader)
        {
            NameLength = reader.ReadUInt16();
            CompanionName = reader.ReadString(NameLength);
            CompanionID = reader.ReadUInt32();
        }

        public CompanionNameUpdateMsg()
        {
            
        }

        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WriteUInt16((ushort)CompanionName.Length);
            writer.WriteString(CompanionName);
            writer.WriteUInt32(CompanionID);
            return writer.GetBytes();
        }
    }
}
