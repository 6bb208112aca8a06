/*
 * Uses the same one-byte m_commandType layout as DebugConnectionCommandMsg but with its own
 * MessageTypeId attribute, so only that attribute separates the two. Its constructor and GetBytes
 * must change together.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DebugConnectionCommandMsgMirror)]
public class DebugConnectionCommandMsgMirror : BaseGameNetworkMessage
{
    public byte m_commandType { get; set; }

    public DebugConnectionCommandMsgMirror(BitStream reader) : base(reader)
    {
        m_commandType = reader.ReadByte();
    }
    public DebugConnectionCommandMsgMirror(){}

    public override byte[] GetBytes()
    {
        BitStream b = CreateStream();
        b.WriteByte(m_commandType);
        return b.GetBytes();
    }
}
