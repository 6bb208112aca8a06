/*
 * Carries one byte, m_commandType, with no range check on either side. The reading constructor
 * takes exactly that byte, and GetBytes writes it after the CreateStream output.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DebugConnectionCommandMsg)]
public class DebugConnectionCommandMsg : BaseGameNetworkMessage
{
    public byte m_commandType { get; set; }

    public DebugConnectionCommandMsg(BitStream reader) : base(reader)
    {
        m_commandType = reader.ReadByte();
    }
    public DebugConnectionCommandMsg(){}

    public override byte[] GetBytes()
    {
        BitStream b = CreateStream();
        b.WriteByte(m_commandType);
        return b.GetBytes();
    }
}
