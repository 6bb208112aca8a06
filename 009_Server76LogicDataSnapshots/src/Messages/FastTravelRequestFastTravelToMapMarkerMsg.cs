/*
 * Requests fast travel to a map marker, with an event instance ID. Both IDs go on the wire as
 * 32-bit values, marker first, and are read and written in that order.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.FastTravel_RequestFastTravelToMapMarkerMsg)]
public class FastTravelRequestFastTravelToMapMarkerMsg : BaseGameNetworkMessage
{
    // m_mapMarkerID - SInt32 FormID
    public uint MapMarkerID { get; set; }

    // m_eventInstanceID - SInt32 FormID
    public uint EventInstanceID { get; set; }

    public FastTravelRequestFastTravelToMapMarkerMsg(BitStream reader)
        : base(reader)
    {
        // The comments above call these signed form IDs, but they are read into uint, so a
        // negative value shows up as a large unsigned number.
        MapMarkerID = reader.ReadUInt32();
        EventInstanceID = reader.ReadUInt32();
    }

    public FastTravelRequestFastTravelToMapMarkerMsg() { }

    public override byte[] GetBytes()
    {
        BitStream writer = CreateStream();
        writer.WriteUInt32(MapMarkerID);
        writer.WriteUInt32(EventInstanceID);
        return writer.GetBytes();
    }
}
