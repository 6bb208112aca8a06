/*
 * Ownership entry written as two 32-bit ids followed by one NoCrime bit, 65 bits in total, in the
 * same order for reading and writing.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages.ExtraData;

public class ExtraDataOwnership : ExtraDataBase
{
	public uint FormID { get; set; }
	public uint RefOwnerID { get; set; }
	public bool NoCrime { get; set; }


	public ExtraDataOwnership(BitStream reader, Logic.Data.Snapshots.Structs.ExtraData Type) : base(Type)
	{
		FormID = reader.ReadUInt32();
		RefOwnerID = reader.ReadUInt32();
		NoCrime = reader.ReadBit();
	}

	public ExtraDataOwnership()
	{
		base.ExtraDataType = Logic.Data.Snapshots.Structs.ExtraData.Extra_Ownership;
	}

	public override string ToString()
	{
		return ObjectToString.ToString(this);
	}

	public override void WriteBytes(BitStream writer)
	{
		writer.WriteUInt32(FormID);
		writer.WriteUInt32(RefOwnerID);
		writer.WriteBit(NoCrime);
	}
}
