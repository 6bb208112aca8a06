/*
 * Holds one extra-data entry carrying a 32-bit flags word. It is read and written as a single
 * unsigned 32-bit value, so every bit round-trips unchanged.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages.ExtraData;

public class ExtraDataFlags : ExtraDataBase
{
    public uint uiFlags { get; set; }
    public ExtraDataFlags(BitStream reader, Logic.Data.Snapshots.Structs.ExtraData Type) : base(Type)
    {
        uiFlags = reader.ReadUInt32();
    }

    /// <summary>
    /// Entries built in code get the Extra_Flags tag and a zero flags word.
    /// </summary>
    public ExtraDataFlags()
    {
        ExtraDataType = Logic.Data.Snapshots.Structs.ExtraData.Extra_Flags;
    }

    public override string ToString() => ObjectToString.ToString(this);

    public override void WriteBytes(BitStream writer)
    {
        writer.WriteUInt32(uiFlags);
    }
}
