/*
 * Describes a change to a list form: two 32-bit ids followed by a change type enum packed into the
 * number of bits that Exponents.GetBitSizeForMaxValue(3f, 23) returns.
 */
using Server76.Common.Common;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;


namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.ListFormScriptChangeMsg)]
public class ListFormScriptChangeMsg : BaseGameNetworkMessage
{
    public uint ListId { get; set; }
    public uint ChangeFormID { get; set; }
    public ListFormChangeType BGSListFormType { get; set; }

    public ListFormScriptChangeMsg(BitStream reader) : base(reader)
    {
        ListId = reader.ReadUInt32();
        ChangeFormID = reader.ReadUInt32();
        // GetBytes uses the same width call, so the enum's bit count matches on both sides.
        // Editing only one of the two calls would misalign every bit after it.
        BGSListFormType = reader.ReadEnum<ListFormChangeType>(Exponents.GetBitSizeForMaxValue(3f, 23));
    }

    public ListFormScriptChangeMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();

        writer.WriteUInt32(ListId);
        writer.WriteUInt32(ChangeFormID);
        writer.WriteEnum<ListFormChangeType>(BGSListFormType, Exponents.GetBitSizeForMaxValue(3f, 23));

        return writer.GetBytes();
    }
}
