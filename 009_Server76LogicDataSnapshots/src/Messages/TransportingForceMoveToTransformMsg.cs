/*
 * Forces the client to a position and heading: a Vector3 then a float, in that order both when
 * reading and when writing.
 */
using System.Numerics;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.Transporting_ForceMoveToTransformMsg)]
public class TransportingForceMoveToTransformMsg : BaseGameNetworkMessage
{
    public Vector3 Position { get; set; }
    public float Heading { get; set; }

    public TransportingForceMoveToTransformMsg(BitStream reader) : base(reader)
    {
        Position = reader.ReadVector3();
        Heading = reader.ReadFloat();
    }

    public TransportingForceMoveToTransformMsg() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        // Position is written first to match the constructor. Swapping these lines would make the
        // reader take part of the vector as the heading.
        b.WriteVector3(Position);
        b.WriteFloat(Heading);

        return b.GetBytes();
    }
}
