/*
 * Tells the client that fast travel to a map marker was denied. It carries one
 * FastTravelDenyReasons value packed into the bit width from
 * Exponents.GetBitSizeForMaxValue(19.0f, 23) on both read and write.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.FastTravel_DenyFastTravelToMapMarkerMsg)]
public class FastTravelDenyFastTravelToMapMarkerMsg : BaseGameNetworkMessage
{
    // m_denialReason: UInt<19, 23, ...>
    public FastTravelDenyReasons DenialReason { get; set; }

    public FastTravelDenyFastTravelToMapMarkerMsg(BitStream reader)
        : base(reader)
    {
        DenialReason = reader.ReadEnum<FastTravelDenyReasons>(Exponents.GetBitSizeForMaxValue(19.0f, 23));
    }

    public FastTravelDenyFastTravelToMapMarkerMsg() { }

    public override byte[] GetBytes()
    {
        BitStream writer = CreateStream();
        writer.WriteEnum(DenialReason, Exponents.GetBitSizeForMaxValue(19.0f, 23));
        return writer.GetBytes();
    }
}
