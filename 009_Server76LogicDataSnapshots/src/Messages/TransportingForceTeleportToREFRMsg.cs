/*
 * Forces a teleport to a reference using the target's form id, a fallback position and the cell's
 * form id, read and written in that order.
 */
using System.Numerics;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.Transporting_ForceTeleportToREFRMsg)]
public class TransportingForceTeleportToREFRMsg : BaseGameNetworkMessage
{
    public uint TargetFormID { get; set; }
    public Vector3 TargetFallbackPosition { get; set; }
    public uint CellFormID { get; set; }

    public TransportingForceTeleportToREFRMsg(BitStream reader) : base(reader)
    {
        TargetFormID = reader.ReadUInt32();
        TargetFallbackPosition = reader.ReadVector3();
        CellFormID = reader.ReadUInt32();
    }

    /// <summary>
    /// This constructor builds an outgoing message; all three fields start at zero until set.
    /// </summary>
    public TransportingForceTeleportToREFRMsg() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        b.WriteUInt32(TargetFormID);
        b.WriteVector3(TargetFallbackPosition);
        b.WriteUInt32(CellFormID);

        return b.GetBytes();
    }
}
