/*
 * Describes a change in an item count for the HUD as two 32-bit values followed by three
 * single-bit flags. The reading constructor and GetBytes use the same order, so each decodes what
 * the other encodes.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;


namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.HUDItemUpdateEventMsg)]
public class HUDItemUpdateEventMsg : BaseGameNetworkMessage
{
    public uint FormID { get; set; }
    public uint Count { get; set; }
    public bool Added { get; set; }
    public bool PlaySound { get; set; }
    public bool ShowMessage { get; set; }

    public HUDItemUpdateEventMsg(BitStream reader) : base(reader)
    {
        FormID = reader.ReadUInt32();
        Count = reader.ReadUInt32();
        Added = reader.ReadBit();
        PlaySound = reader.ReadBit();
        ShowMessage = reader.ReadBit();
    }

    public HUDItemUpdateEventMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();

        writer.WriteUInt32(FormID);
        writer.WriteUInt32(Count);
        // Each of the three flags takes one bit. Reordering these writes without also reordering
        // the reads would swap what the flags mean.
        writer.WriteBit(Added);
        writer.WriteBit(PlaySound);
        writer.WriteBit(ShowMessage);

        return writer.GetBytes();
    }
}
