/*
 * Requests a legendary perk card with a rank byte, a perk card value handled by the stream's own
 * perk card index routines, and an equip slot byte.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;


namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.LegendaryPerkCardRequest)]
public class LegendaryPerkCardRequest : BaseGameNetworkMessage
{
    public byte Rank { get; set; }
    public uint PerkCardFormID { get; set; }
    public byte EquipIndex { get; set; }

    public LegendaryPerkCardRequest() { }

    public LegendaryPerkCardRequest(BitStream reader) : base(reader)
    {
        Rank = reader.ReadByte();
        // PerkCardFormID is decoded with ReadPerkCardIndex and encoded with WritePerkCardIndex, so
        // those paired helpers decide its wire form, and both sides must keep using them.
        PerkCardFormID = reader.ReadPerkCardIndex();
        EquipIndex = reader.ReadByte();
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();

        writer.WriteByte(Rank);
        writer.WritePerkCardIndex(PerkCardFormID);
        writer.WriteByte(EquipIndex);

        return writer.GetBytes();
    }
}
