/*
 * Updates a dispenser reference using a 32-bit affected item id followed by a single RestoreRefr
 * bit.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.UpdateDispenserRefMsg)]
public class UpdateDispenserRefMsg : BaseGameNetworkMessage
{
    public uint AffectedItemID { get; set; }
    public bool RestoreRefr { get; set; }

    public UpdateDispenserRefMsg(BitStream reader) : base(reader)
    {
        AffectedItemID = reader.ReadUInt32();
        RestoreRefr = reader.ReadBit();
    }

    public UpdateDispenserRefMsg() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        b.WriteUInt32(AffectedItemID);
        // The bit is written after the id to match the reading order.
        b.WriteBit(RestoreRefr);

        return b.GetBytes();
    }
}
