/*
 * Carries a 32-bit request ID followed by three strings: action, channel and domain, each through
 * the BitMsgString read and write calls. All three strings share one encoding, so the order must
 * match on both sides; a swap would not be detected.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestVivoxToken)]
    public class RequestVivoxToken: BaseGameNetworkMessage
    {
        public uint RequestId { get; set; }

        public string Action { get; set; }

        public string VivoxChannel { get; set; }

        public string Domain { get; set; }

        public RequestVivoxToken(BitStream reader) : base(reader)
        {
            this.RequestId = reader.ReadUInt32();
            this.Action = reader.ReadBitMsgString();
            this.VivoxChannel = reader.ReadBitMsgString();
            this.Domain = reader.ReadBitMsgString();
        }

        public RequestVivoxToken()
        {
        }

        public override byte[] GetBytes()
        {
            BitStream bs = this.CreateStream();
            bs.WriteUInt32(this.RequestId);
            bs.WriteBitMsgString(this.Action);
            bs.WriteBitMsgString(this.VivoxChannel);
            bs.WriteBitMsgString(this.Domain);
            return bs.GetBytes();
        }
    }
}
