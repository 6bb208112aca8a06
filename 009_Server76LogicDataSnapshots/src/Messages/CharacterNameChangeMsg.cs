using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using System;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.CharacterNameChangeMsg)]
    public class CharacterNameChangeMsg : BaseGameNetworkMessage
    {
        public Byte Header { get; set; }
        public MessagePayload Payload { get; set; }

        public CharacterNameChangeMsg(BitStream reader) : base(reader)
        {
            Header = reader.ReadByte(Exponents.GetBitSizeForMaxValue(2f, 23));
            if (Header == 1)
            {
                Payload = new ResponsePayload(reader);
            }
            else
            {
                Payload = new RequestPayload(reader);
            }
        }

        public CharacterNameChangeMsg()
        {
            Payload = new ResponsePayload();
        }

        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WriteByte(Header, Exponents.GetBitSizeForMaxValue(2f, 23));
            Payload.WriteBytes(writer);
            return writer.GetBytes();
        }

        public abstract class MessagePayload : ObjectToStringBase
        {
            public abstract void WriteBytes(BitStream bs);
            protected MessagePayload()
            {
                
            }
        }

        public class ResponsePayload : MessagePayload
        {
            public uint ServerResponse { get; set; }

            public ResponsePayload(BitStream reader)
            {
                ServerResponse = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(2f, 23));
            }

            public ResponsePayload()
            {
                
            }

            public override void WriteBytes(BitStream bs)
            {
                bs.WriteInt(ServerResponse, Exponents.GetBitSizeForMaxValue(2f, 23));
            }
        }

        public class RequestPayload : MessagePayload
        {
            public string RequestedName { get; set; }

            public RequestPayload(BitStream reader)
            {
                RequestedName = reader.ReadString(32U);
            }

            public override void WriteBytes(BitStream bs)
            {
                bs.WriteString(RequestedName, 32);
            }
        }
    }
}
