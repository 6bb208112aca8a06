/*
 * Carries a targeting-map move point plus a 32-bit value and a flag. The coordinates are packed as
 * 16-bit values, as in the Babylon variant, followed by Value as a full uint and HasValue as one
 * bit.
 */
using System.Numerics;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.OnTargetingMapDoneMsg)]
public class OnTargetingMapDoneMsg : BaseGameNetworkMessage
{
    public Vector2 DesiredMovePt { get; set; }
    public uint Value { get; set; }
    public bool HasValue { get; set; }

    public OnTargetingMapDoneMsg(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
        DesiredMovePt = new Vector2(reader.ReadPackedFloatUnsigned(1.5259022e-05f, 16), reader.ReadPackedFloatUnsigned(1.5259022e-05f, 16));
        Value = reader.ReadUInt32();
        // HasValue is read after Value and does not gate it. Value is present on the wire whatever
        // the flag holds.
        HasValue = reader.ReadBit();
    }

    public OnTargetingMapDoneMsg() { }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        writer.WritePackedFloat(DesiredMovePt.X, 65535f, 16, 0, 65535);
        writer.WritePackedFloat(DesiredMovePt.Y, 65535f, 16, 0, 65535);
        writer.WriteUInt32(Value);
        writer.WriteBit(HasValue);
        return writer.GetBytes();
    }
}
