/*
 * Carries a list of 3D waypoint positions and a path flag. The reader constructor reads a byte
 * count, then that many Vector3 values, then one bit. GetBytes writes the same fields in the same
 * order, so the two must change together.
 */
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.NotifyClientOfWaypoints)]
public class NotifyClientOfWaypoints : BaseGameNetworkMessage
{
    public byte WaypointCount { get; set; }
    public List<System.Numerics.Vector3> Locations { get; set; }
    public bool PathTarget { get; set; }

    public NotifyClientOfWaypoints(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
        WaypointCount = reader.ReadByte();

        // Capacity is preset from the count just read. A count of zero gives an empty list, and no
        // vectors are read before the flag.
        Locations = new List<System.Numerics.Vector3>(WaypointCount);
        for (int _ = 0; _ < WaypointCount; _++)
        {
            Locations.Add(reader.ReadVector3());
        }

        PathTarget = reader.ReadBit();
    }

    public NotifyClientOfWaypoints() { Locations = []; }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();

        // The count sent comes from Locations.Count, not from WaypointCount, so that property is
        // not consulted when sending.
        writer.WriteByte((byte)Locations.Count);
        foreach (var loc in Locations)
        {
            writer.WriteVector3(loc);
        }

        writer.WriteBit(PathTarget);
        
        return writer.GetBytes();
    }
}
