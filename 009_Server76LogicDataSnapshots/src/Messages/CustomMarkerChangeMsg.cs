/*
 * Sends a change to a custom map marker. The marker type goes first as an enum in a computed bit
 * width, followed by four 32-bit reference ids, a position and a removal bit.
 */
using System.Numerics;
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.CustomMarkerChangeMsg)]
public class CustomMarkerChangeMsg : BaseGameNetworkMessage
{
    public uint MarkerRefID { get; set; }
    public uint MarkerOwnerRefID { get; set; }
    public uint WorldTrackingRefID { get; set; }
    public uint LocalTrackingRefID { get; set; }
    public bool RemoveMarker { get; set; }
    /// <summary>
    /// These defaults last only for instances built with the parameterless constructor, because the
    /// reading constructor overwrites both.
    /// </summary>
    public MapMarkerTypes MarkerType { get; set; } = MapMarkerTypes.MapMarker_Type3_Staff;
    public Vector3 MarkerPosition { get; set; } = Vector3.Zero;

    public CustomMarkerChangeMsg(BitStream reader) : base(reader)
    {
        // Both sides compute the enum width with Exponents.GetBitSizeForMaxValue(138f, 23). The
        // two calls must keep identical arguments, or every later field shifts.
        MarkerType = reader.ReadEnum<MapMarkerTypes>(Exponents.GetBitSizeForMaxValue(138f, 23));
        MarkerRefID = reader.ReadUInt32();
        MarkerOwnerRefID=reader.ReadUInt32();
        WorldTrackingRefID=reader.ReadUInt32();
        LocalTrackingRefID= reader.ReadUInt32();
        MarkerPosition=reader.ReadVector3();
        RemoveMarker=reader.ReadBit();
    }

    public CustomMarkerChangeMsg()
    {
    }

    public override byte[] GetBytes()
    {
        BitStream writer = CreateStream();
        writer.WriteEnum<MapMarkerTypes>(MarkerType, Exponents.GetBitSizeForMaxValue(138f, 23));
        writer.WriteUInt32(MarkerRefID);
        writer.WriteUInt32(MarkerOwnerRefID);
        writer.WriteUInt32(WorldTrackingRefID);
        writer.WriteUInt32(LocalTrackingRefID);
        writer.WriteVector3(MarkerPosition);
        writer.WriteBit(RemoveMarker);
        return writer.GetBytes();
    }
}
