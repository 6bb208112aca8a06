/*
 * Carries a world-space editor ID and a cell coordinate over the network. The reading constructor
 * consumes a 32-bit ID and then two 16-bit fields, and GetBytes writes them back in the same
 * order.
 */
using System.Numerics;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.Transporting_CenterOnWorldMsg)]
public class TransportingCenterOnWorldMsg : BaseGameNetworkMessage
{
    public uint WorldSpaceEditorID { get; set; }
    public Vector2 Cell { get; set; }

    public TransportingCenterOnWorldMsg(BitStream reader) : base(reader)
    {
        WorldSpaceEditorID = reader.ReadUInt32();
        Cell = new(
            reader.ReadInt(16),
            reader.ReadInt(16)
        );
    }

    public TransportingCenterOnWorldMsg() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        b.WriteUInt32(WorldSpaceEditorID);
        // Each float is truncated toward zero to a short, and its bit pattern is written
        // unchanged: -3.7 becomes -3, sent as 0xFFFD.
        b.WriteUInt16((ushort)(short)Cell.X);
        b.WriteUInt16((ushort)(short)Cell.Y);

        return b.GetBytes();
    }
}
