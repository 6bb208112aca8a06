/*
 * Carries one flag, m_ignoreReqs, packed as a single bit after whatever the base constructor reads
 * or CreateStream writes.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.TogglePerkCardReqsMsg)]
public class TogglePerkCardReqsMsg : BaseGameNetworkMessage
{
    public bool m_ignoreReqs { get; set; }

    public TogglePerkCardReqsMsg(BitStream reader) : base(reader)
    {
        // This is a single bit, matched by WriteBit in GetBytes.
        m_ignoreReqs = reader.ReadBit();
    }

    public TogglePerkCardReqsMsg() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        b.WriteBit(m_ignoreReqs);

        return b.GetBytes();
    }
}
