/*
 * Carries one flag, m_showLight, encoded as a single bit. Each side converts between Bit and bool.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestShowPipboyLightFromServerMsg)]
    public class RequestShowPipboyLightFromServerMsg : BaseGameNetworkMessage
    {
        public bool m_showLight { get; set; }

        public RequestShowPipboyLightFromServerMsg(BitStream reader) : base(reader)
        {
            // The whole payload past the base is this one bit. GetBytes writes it back with the
            // matching Bit cast.
            m_showLight = (bool)reader.ReadBit();
        }
        
        public RequestShowPipboyLightFromServerMsg() { }
        
        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WriteBit((Bit)m_showLight);
            return writer.GetBytes();
        }
    }
}
