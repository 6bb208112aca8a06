/*
 * Denies a resurrection request with two enums, a spawn error and a denial reason. Each is packed
 * in a width that Exponents.GetBitSizeForMaxValue derives from a maximum value.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.Transporting_DenyResurrectRequestMsg)]
public class TransportingDenyResurrectRequestMsg : BaseGameNetworkMessage
{
    public SpawnError SpawnErrorType { get; set; }
    public FastTravelDenyReasons DenialReason { get; set; }

    public TransportingDenyResurrectRequestMsg(BitStream reader) : base(reader)
    {
        // The maximum is 5 here and 19 for the reason. GetBytes repeats the same calls, so
        // changing a maximum on one side alone would misalign the stream.
        SpawnErrorType = reader.ReadEnum<SpawnError>(Exponents.GetBitSizeForMaxValue(5, 23));
        DenialReason = reader.ReadEnum<FastTravelDenyReasons>(Exponents.GetBitSizeForMaxValue(19, 23));
    }

    public TransportingDenyResurrectRequestMsg() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        b.WriteEnum(SpawnErrorType, Exponents.GetBitSizeForMaxValue(5, 23));
        b.WriteEnum(DenialReason, Exponents.GetBitSizeForMaxValue(19, 23));

        return b.GetBytes();
    }
}
