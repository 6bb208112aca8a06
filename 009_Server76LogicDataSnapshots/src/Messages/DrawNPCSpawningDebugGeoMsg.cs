/*
 * Asks for NPC-spawning debug geometry to be drawn at a position for a given display time. The
 * payload is a Vector3 followed by a 16-bit time, and both are read and written in that order.
 */
using System.Numerics;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DrawNPCSpawningDebugGeoMsg)]
public class DrawNPCSpawningDebugGeoMsg : BaseGameNetworkMessage
{
    // s_coordinates
    public Vector3 Coordinates { get; set; }

    // m_timeToDisplay
    public ushort TimeToDisplay { get; set; }

    public DrawNPCSpawningDebugGeoMsg(BitStream reader)
        : base(reader)
    {
        Coordinates = reader.ReadVector3();
        TimeToDisplay = reader.ReadUInt16();
    }

    public DrawNPCSpawningDebugGeoMsg() { }

    public override byte[] GetBytes()
    {
        BitStream writer = CreateStream();
        writer.WriteVector3(Coordinates);
        writer.WriteUInt16(TimeToDisplay);
        return writer.GetBytes();
    }
}
