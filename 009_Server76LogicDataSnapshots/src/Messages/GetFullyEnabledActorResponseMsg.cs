/*
 * Answers with actor counts on the server: fully enabled actors, total high actors and total
 * distant high actors. These are three 32-bit values read after the base header and written by
 * GetBytes in that same order.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.GetFullyEnabledActorResponseMsg)]
public class GetFullyEnabledActorResponseMsg : BaseGameNetworkMessage
{
    // m_fullyEnabledActors
    public uint FullyEnabledActors { get; set; }

    // m_totalHighActors
    public uint TotalHighActors { get; set; }

    // m_totalDistantHighActors
    public uint TotalDistantHighActors { get; set; }

    public GetFullyEnabledActorResponseMsg(BitStream reader)
        : base(reader)
    {
        // All three fields share one type, so swapping their order would still decode but put each
        // count in the wrong property.
        FullyEnabledActors = reader.ReadUInt32();
        TotalHighActors = reader.ReadUInt32();
        TotalDistantHighActors = reader.ReadUInt32();
    }

    public GetFullyEnabledActorResponseMsg() { }

    public override byte[] GetBytes()
    {
        BitStream writer = CreateStream();
        writer.WriteUInt32(FullyEnabledActors);
        writer.WriteUInt32(TotalHighActors);
        writer.WriteUInt32(TotalDistantHighActors);
        return writer.GetBytes();
    }
}
