/*
 * Answers an exit request with a granted flag, a furniture form id and an entity id. The flag goes
 * first as one bit and the two 32-bit ids follow, in the same order in the reader constructor and
 * in GetBytes.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PowerArmorRequestExitResult)]
public class PowerArmorRequestExitResult : BaseGameNetworkMessage
{
    public bool bRequestGranted { get; set; }
    public uint FurnitureFormID { get; set; }
    public uint EntityId { get; set; }

    public PowerArmorRequestExitResult(BitStream reader) : base(reader)
    {
        bRequestGranted = reader.ReadBit();
        FurnitureFormID = reader.ReadUInt32();
        EntityId = reader.ReadUInt32();
    }

    public PowerArmorRequestExitResult()
    {
    }

    public override byte[] GetBytes()
    {
        var stream = CreateStream();
        stream.WriteBit(bRequestGranted);
        stream.WriteUInt32(FurnitureFormID);
        stream.WriteUInt32(EntityId);
        return stream.GetBytes();
    }
}
