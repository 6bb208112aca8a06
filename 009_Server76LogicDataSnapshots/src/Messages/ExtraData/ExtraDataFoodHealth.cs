/*
 * Holds a food item's base health as a 16-bit value and its last calculated health as a 32-bit
 * value. Both are read and written in that order.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages.ExtraData;

public class ExtraDataFoodHealth : ExtraDataBase
{
    public ushort BaseHealth { get; set; }
    public uint LastCalculatedHealth { get; set; }

    /// <summary>
    /// Base health must come first here and in WriteBytes. Swapping the order on one side would
    /// misalign both fields.
    /// </summary>
    public ExtraDataFoodHealth(BitStream reader, Logic.Data.Snapshots.Structs.ExtraData type) : base(type)
    {
        BaseHealth = reader.ReadUInt16();
        LastCalculatedHealth = reader.ReadUInt32();
    }

    public ExtraDataFoodHealth()
    {
        BaseHealth = 0;
        LastCalculatedHealth = 0;
        ExtraDataType = Logic.Data.Snapshots.Structs.ExtraData.Extra_Food_Health;
    }

    public override string ToString() => ObjectToString.ToString(this);

    public override void WriteBytes(BitStream writer)
    {
        writer.WriteUInt16(BaseHealth);
        writer.WriteUInt32(LastCalculatedHealth);
    }
}
