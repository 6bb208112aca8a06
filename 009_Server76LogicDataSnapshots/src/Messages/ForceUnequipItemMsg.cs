/*
 * Forces an item to be unequipped, naming it by a 32-bit server handle ID that is the only field
 * read after the base header and written by GetBytes.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.ForceUnequipItemMsg)]
public class ForceUnequipItemMsg : BaseGameNetworkMessage
{
    // ServerHandleId (UInt32)
    public uint ItemServerHandleID { get; set; }

    public ForceUnequipItemMsg(BitStream reader)
        : base(reader)
    {
        ItemServerHandleID = reader.ReadUInt32();
    }

    public ForceUnequipItemMsg() { }

    public override byte[] GetBytes()
    {
        BitStream writer = CreateStream();
        writer.WriteUInt32(ItemServerHandleID);
        return writer.GetBytes();
    }
}
