/*
 * Holds m_TargetID as one 32-bit value. Reading and writing each handle exactly that field after
 * the stream returned by CreateStream.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DebugSetClientConsoleTarget)]
public class DebugSetClientConsoleTarget : BaseGameNetworkMessage
{
    public uint m_TargetID { get; set; }

    public DebugSetClientConsoleTarget(BitStream reader) : base(reader)
    {
        m_TargetID=reader.ReadUInt32();
    }
    public DebugSetClientConsoleTarget(){}

    public override byte[] GetBytes()
    {
        BitStream b=CreateStream();
        b.WriteUInt32(m_TargetID);
        return b.GetBytes();
    }
}
