/*
 * Approves a resurrection by carrying a target player id, a respawn vector, a heading and a
 * location id. Reading and writing walk the same four fields in the same order: uint, Vector3,
 * float, uint.
 */
using System.Numerics;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.Transporting_ApproveResurrectMsg)]
public class TransportingApproveResurrectMsg : BaseGameNetworkMessage
{
    public uint TargetPlayerId { get; set; }
    public Vector3 RespawnData { get; set; }
    public float Heading { get; set; }
    public uint LocationId { get; set; }

    public TransportingApproveResurrectMsg(BitStream reader) : base(reader)
    {
        TargetPlayerId = reader.ReadUInt32();
        // It is read with ReadVector3 and written with WriteVector3, so both sides agree on its
        // layout.
        RespawnData = reader.ReadVector3();
        Heading = reader.ReadFloat();
        LocationId = reader.ReadUInt32();
    }

    public TransportingApproveResurrectMsg() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        b.WriteUInt32(TargetPlayerId);
        b.WriteVector3(RespawnData);
        b.WriteFloat(Heading);
        b.WriteUInt32(LocationId);

        return b.GetBytes();
    }
}
