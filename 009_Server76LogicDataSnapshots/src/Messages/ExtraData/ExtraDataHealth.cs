/*
 * Holds one extra-data entry carrying a health value as a float. The reading constructor and
 * WriteBytes both use the stream's float encoding.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages.ExtraData;

public class ExtraDataHealth : ExtraDataBase
{
    public float health { get; set; }

    public ExtraDataHealth(BitStream reader, Logic.Data.Snapshots.Structs.ExtraData type) : base(type)
    {
        health = reader.ReadFloat();
    }

    /// <summary>
    /// Entries built in code start at zero health with the Extra_Health tag.
    /// </summary>
    public ExtraDataHealth()
    {
        health = 0.0f;
        ExtraDataType = Logic.Data.Snapshots.Structs.ExtraData.Extra_Health;
    }

    public override string ToString() => ObjectToString.ToString(this);

    public override void WriteBytes(BitStream writer)
    {
        writer.WriteFloat(health);
    }
}
