/*
 * Holds m_succeeded as a single bit, so the payload after the CreateStream output is one bit. The
 * reading constructor's ReadBit pairs with the WriteBit in GetBytes.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DebugGameplayAutoTestComplete)]
public class DebugGameplayAutoTestComplete : BaseGameNetworkMessage
{
    public bool m_succeeded { get; set; }

    public DebugGameplayAutoTestComplete(BitStream reader) : base(reader)
    {
        m_succeeded = reader.ReadBit();
    }
    public DebugGameplayAutoTestComplete(){}

    public override byte[] GetBytes()
    {
       BitStream b=CreateStream();
       b.WriteBit(m_succeeded);
       return b.GetBytes();
    }
}
