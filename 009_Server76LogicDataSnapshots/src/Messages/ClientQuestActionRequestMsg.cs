using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Common.BitStream;
using Server76.Common.Common;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.ClientQuestActionRequestMsg)]
    public class ClientQuestActionRequestMsg : BaseGameNetworkMessage
    {
        public ClientQuestAction ActionType {
            get; set;
        }
        public uint Value {
            get; set;
        }

        public ClientQuestActionRequestMsg(BitStream reader) : base(reader)
        {
            ActionType = reader.ReadEnum<ClientQuestAction>(Exponents.GetBitSizeForMaxValue(4f, 23));
            Value = reader.ReadUInt32();
        }

        public ClientQuestActionRequestMsg()
        {

        }

        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WriteEnum(ActionType, Exponents.GetBitSizeForMaxValue(4f, 23));
            writer.WriteUInt32(Value);
            return writer.GetBytes();
        }
    }
}
