/*
 * Updates the client's static setting with a 32-bit requested value and an allow flag packed as
 * one bit, read and written in that order.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.UpdateClientPipboyStatic)]
public class UpdateClientPipboyStatic : BaseGameNetworkMessage
{
    public uint RequestedStatic { get; set; }
    public bool AllowStatic { get; set; }

    public UpdateClientPipboyStatic(BitStream reader) : base(reader)
    {
        RequestedStatic = reader.ReadUInt32();
        AllowStatic = reader.ReadBit();
    }

    public UpdateClientPipboyStatic() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        b.WriteUInt32(RequestedStatic);
        // The flag follows the uint here, just as ReadBit follows ReadUInt32 in the constructor.
        b.WriteBit(AllowStatic);

        return b.GetBytes();
    }
}
