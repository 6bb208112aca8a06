/*
 * Shares the single 32-bit m_TargetID layout of DebugSetClientConsoleTarget and differs only in
 * its MessageTypeId. The constructor and GetBytes must keep that one field in step.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DebugSetServerConsoleTarget)]
public class DebugSetServerConsoleTarget : BaseGameNetworkMessage
{
    public uint m_TargetID { get; set; }

    public DebugSetServerConsoleTarget(BitStream reader) : base(reader)
    {
        m_TargetID = reader.ReadUInt32();
    }
    public DebugSetServerConsoleTarget(){}

    public override byte[] GetBytes()
    {
        BitStream b = CreateStream();
        b.WriteUInt32(m_TargetID);
        return b.GetBytes();
    }
}
