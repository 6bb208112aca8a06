/*
 * Holds one extra-data entry that refers to an ash pile by a 32-bit entity id. The id is read in
 * the constructor and written back in WriteBytes with the same width.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages.ExtraData;

public class ExtraDataAshPileRef : ExtraDataBase
{
    public uint AshPileEntityID { get; set; }

    public ExtraDataAshPileRef(BitStream reader, Logic.Data.Snapshots.Structs.ExtraData Type) : base(Type)
    {
        AshPileEntityID = reader.ReadUInt32();
    }

    /// <summary>
    /// Entries built in code get the Extra_Ashpile_Ref tag. Entries read from a stream take
    /// whatever tag the caller passes.
    /// </summary>
    public ExtraDataAshPileRef()
    {
        ExtraDataType = Logic.Data.Snapshots.Structs.ExtraData.Extra_Ashpile_Ref;
    }

    public override string ToString() => ObjectToString.ToString(this);

    public override void WriteBytes(BitStream writer)
    {
        writer.WriteUInt32(AshPileEntityID);
    }
}
