/*
 * Reads and writes one inventory entry from a bit stream: a timestamp, a count, two ids, a set of
 * quest-instance alias pairs and a desired count. The reading constructor and ToBytes use the same
 * field order and widths, so a change to one must be matched in the other.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Utilities;

namespace Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;

public class InventoryResourceComponent
{
    public uint LastUpdateTimestamp { get; set; }
    public byte Count { get; set; }
    public uint ServerId { get; set; }
    public uint FormID { get; set; }
    public byte QuestInstanceIDCount { get; set; }
    public bool IsQuickSwap { get; set; }
    public Dictionary<uint, uint> QuestInstanceAlias { get; set; }
    public uint DesiredCount { get; set; }
    public InventoryResourceComponent(BitStream bitstream)
    {
        LastUpdateTimestamp = bitstream.ReadDynamicUInt();
        Count = bitstream.ReadByte();
        ServerId = bitstream.ReadUInt32();
        FormID = bitstream.ReadUInt32();
        // The pair count occupies two bits of the stream. Arguments are evaluated left to right,
        // so each pair is read key first, and a repeated key throws from Dictionary.Add.
        QuestInstanceIDCount = (byte)bitstream.ReadInt(2);
        IsQuickSwap = bitstream.ReadBit();
        QuestInstanceAlias = new Dictionary<uint, uint>();
        for (int i = 0; i < QuestInstanceIDCount; i++)
        {
            QuestInstanceAlias.Add(bitstream.ReadUInt32(), bitstream.ReadUInt32());
        }
        DesiredCount = bitstream.ReadUInt32();
    }

    public InventoryResourceComponent()
    {
       
    }

    public void ToBytes(BitStream writer)
    {
        writer.WriteDynamicUInt(LastUpdateTimestamp);
        writer.WriteByte(Count);
        writer.WriteUInt32(ServerId);
        writer.WriteUInt32(FormID);
        // Writes the stored count but then every dictionary entry, so the two must agree, and
        // QuestInstanceAlias must be assigned when the parameterless constructor was used.
        writer.WriteInt(QuestInstanceIDCount, 2);
        writer.WriteBit(IsQuickSwap);
        foreach (var i in QuestInstanceAlias)
        {
            writer.WriteUInt32(i.Key);
            writer.WriteUInt32(i.Value);
        }
        writer.WriteUInt32(DesiredCount);
    }

    public override string ToString()
    {
        return ObjectToString.ToString(this);
    }
}
