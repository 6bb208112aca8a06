/*
 * Requests that the player's Pipboy be enabled or disabled; the payload is the single Enable bit,
 * read after the base header and written back alone.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.EnablePlayerPipboyRequest)]
public class EnablePlayerPipboyRequest : BaseGameNetworkMessage
{
    // m_enable
    public bool Enable { get; set; }

    public EnablePlayerPipboyRequest(BitStream reader)
        : base(reader)
    {
        Enable = (bool)reader.ReadBit();
    }

    public EnablePlayerPipboyRequest() { }

    public override byte[] GetBytes()
    {
        BitStream writer = CreateStream();
        writer.WriteBit(Enable);
        return writer.GetBytes();
    }
}
