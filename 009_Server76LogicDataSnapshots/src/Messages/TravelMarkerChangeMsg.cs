/*
 * Announces a travel marker change. It sends a MapMarkerTypes value packed with a width from
 * Exponents.GetBitSizeForMaxValue for maximum 6, then a 32-bit marker reference id.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.TravelMarkerChangeMsg)]
public class TravelMarkerChangeMsg : BaseGameNetworkMessage
{
    public MapMarkerTypes MarkerType { get; set; }
    public uint MarkerRefID { get; set; }

    public TravelMarkerChangeMsg(BitStream reader) : base(reader)
    {
        MarkerType = reader.ReadEnum<MapMarkerTypes>(Exponents.GetBitSizeForMaxValue(6, 23));
        MarkerRefID = reader.ReadUInt32();
    }

    public TravelMarkerChangeMsg() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        // The width call and field order match the reading constructor; the enum must come before
        // the id.
        b.WriteEnum(MarkerType, Exponents.GetBitSizeForMaxValue(6, 23));
        b.WriteUInt32(MarkerRefID);

        return b.GetBytes();
    }
}
