/*
 * Forces a teleport to a location given as a Vector3, a 32-bit location id and a float heading.
 * Unlike TransportingForceMoveToTransformMsg, the id sits between position and heading, and both
 * the reader and GetBytes keep that order.
 */
using System.Numerics;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.Transporting_ForceTeleportToLocationMsg)]
public class TransportingForceTeleportToLocationMsg : BaseGameNetworkMessage
{
    public Vector3 Location { get; set; }
    public uint LocationId { get; set; }
    public float Heading { get; set; }

    public TransportingForceTeleportToLocationMsg(BitStream reader) : base(reader)
    {
        Location = reader.ReadVector3();
        LocationId = reader.ReadUInt32();
        Heading = reader.ReadFloat();
    }

    public TransportingForceTeleportToLocationMsg() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        b.WriteVector3(Location);
        b.WriteUInt32(LocationId);
        b.WriteFloat(Heading);

        return b.GetBytes();
    }
}
