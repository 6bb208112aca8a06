/*
 * Requests a teleport to a location with a rotation and a form id. The rotation travels as only
 * two floats, X and Z.
 */
using System.Numerics;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.Transporting_RequestTeleportToLocationMsg)]
public class TransportingRequestTeleportToLocationMsg : BaseGameNetworkMessage
{
    public Vector3 Location { get; set; }
    public Vector3 Rotation { get; set; }
    public uint FormID { get; set; }

    public TransportingRequestTeleportToLocationMsg(BitStream reader) : base(reader)
    {
        Location = reader.ReadVector3();
        // Y is fixed at 0 because only X and Z are on the wire. For example, a sent (1.5, 0.3)
        // becomes Rotation (1.5, 0, 0.3).
        Rotation = new(
            reader.ReadFloat(),
            0,
            reader.ReadFloat()
        );
        FormID = reader.ReadUInt32();
    }

    public TransportingRequestTeleportToLocationMsg() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        b.WriteVector3(Location);
        // Any Y value set on Rotation is dropped here.
        b.WriteVector2(new Vector2(Rotation.X, Rotation.Z));
        b.WriteUInt32(FormID);

        return b.GetBytes();
    }
}
