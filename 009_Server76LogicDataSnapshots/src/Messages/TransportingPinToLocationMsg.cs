/*
 * Pins the client to a position given as a Vector3, followed by a heading held as a 32-bit
 * unsigned integer rather than a float.
 */
using System.Numerics;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.Transporting_PinToLocationMsg)]
public class TransportingPinToLocationMsg : BaseGameNetworkMessage
{
    public Vector3 Position { get; set; }
    public uint Heading { get; set; }

    public TransportingPinToLocationMsg(BitStream reader) : base(reader)
    {
        Position = reader.ReadVector3();
        // ReadUInt32 here and WriteUInt32 in GetBytes keep the heading as an integer. A float
        // heading would need both sides changed.
        Heading = reader.ReadUInt32();
    }

    public TransportingPinToLocationMsg() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        b.WriteVector3(Position);
        b.WriteUInt32(Heading);

        return b.GetBytes();
    }
}
