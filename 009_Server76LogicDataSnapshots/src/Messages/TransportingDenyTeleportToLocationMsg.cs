/*
 * Denies a teleport by sending one reason code as an unsigned value. Its width comes from
 * Exponents.GetBitSizeForMaxValue with a maximum of 4.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.Transporting_DenyTeleportToLocationMsg)]
public class TransportingDenyTeleportToLocationMsg : BaseGameNetworkMessage
{
    public uint DenialReason { get; set; }

    public TransportingDenyTeleportToLocationMsg(BitStream reader) : base(reader)
    {
        DenialReason = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(4, 23));
    }

    public TransportingDenyTeleportToLocationMsg() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        // This uses the same width call as the reader, so the two stay in step.
        b.WriteUInt(DenialReason, Exponents.GetBitSizeForMaxValue(4, 23));

        return b.GetBytes();
    }
}
