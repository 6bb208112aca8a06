/*
 * Holds one extra-data entry carrying an ammo count as an unsigned 32-bit value. The reading
 * constructor and WriteBytes use the same width, so an entry round-trips unchanged.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages.ExtraData;

public class ExtraDataAmmo : ExtraDataBase
{
    public uint AmmoCount { get; set; }

    public ExtraDataAmmo(BitStream reader, Logic.Data.Snapshots.Structs.ExtraData type) : base(type)
    {
        AmmoCount = reader.ReadUInt32();
    }

    /// <summary>
    /// Entries built in code get the Extra_Ammo tag.
    /// </summary>
    public ExtraDataAmmo()
    {
        ExtraDataType = Logic.Data.Snapshots.Structs.ExtraData.Extra_Ammo;
    }

    public override string ToString() => ObjectToString.ToString(this);

    public override void WriteBytes(BitStream writer) => writer.WriteUInt32(AmmoCount);
}
