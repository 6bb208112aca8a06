/*
 * Announces a pending quickplay teleport with one 32-bit root object id. It is read after the base
 * constructor's share of the stream and written after CreateStream.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.Transporting_PendingQuickplayTeleportMsg)]
public class TransportingPendingQuickplayTeleportMsg : BaseGameNetworkMessage
{
    public uint RootTESObjectId { get; set; }

    public TransportingPendingQuickplayTeleportMsg(BitStream reader) : base(reader)
    {
        RootTESObjectId = reader.ReadUInt32();
    }

    /// <summary>
    /// RootTESObjectId stays at zero for the caller to set.
    /// </summary>
    public TransportingPendingQuickplayTeleportMsg() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        b.WriteUInt32(RootTESObjectId);

        return b.GetBytes();
    }
}
