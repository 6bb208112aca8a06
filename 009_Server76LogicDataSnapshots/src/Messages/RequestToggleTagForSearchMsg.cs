/*
 * Carries a single 32-bit component form ID, which the reading constructor reads and GetBytes
 * writes after the stream from CreateStream.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestToggleTagForSearchMsg)]
    public class RequestToggleTagForSearchMsg: BaseGameNetworkMessage
    {
        public uint TaggedComponentFormID { get; set; }

        public RequestToggleTagForSearchMsg(BitStream reader) : base(reader) => this.TaggedComponentFormID = reader.ReadUInt32();

        public RequestToggleTagForSearchMsg()
        {
        }

        public override byte[] GetBytes()
        {
            BitStream bs = this.CreateStream();
            bs.WriteUInt32(this.TaggedComponentFormID);
            return bs.GetBytes();
        }
    }
}
