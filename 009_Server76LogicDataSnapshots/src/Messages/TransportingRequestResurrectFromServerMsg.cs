/*
 * Asks the server for a resurrection with a respawn location type, a request state and a
 * fast-travel marker id. The first two are packed in widths from Exponents.GetBitSizeForMaxValue
 * with maximums 8 and 2. The marker id is a full 32-bit value.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.Transporting_RequestResurrectFromServerMsg)]
public class TransportingRequestResurrectFromServerMsg : BaseGameNetworkMessage
{
    public uint RespawnLocationType { get; set; }
    public uint RequestResurrectState { get; set; }
    public uint FastTravelMarkerEID { get; set; }

    public TransportingRequestResurrectFromServerMsg(BitStream reader) : base(reader)
    {
        RespawnLocationType = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(8, 23));
        RequestResurrectState = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(2, 23));
        FastTravelMarkerEID = reader.ReadUInt32();
    }

    public TransportingRequestResurrectFromServerMsg() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        // The width calls and order match the constructor. If a maximum changes, both places must
        // change together.
        b.WriteUInt(RespawnLocationType, Exponents.GetBitSizeForMaxValue(8, 23));
        b.WriteUInt(RequestResurrectState, Exponents.GetBitSizeForMaxValue(2, 23));
        b.WriteUInt32(FastTravelMarkerEID);

        return b.GetBytes();
    }
}
