/*
 * Power link entry: a 32-bit form id, then a link type packed to a width from
 * GetBitSizeForMaxValue(4f, 23), which both directions share.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages.ExtraData;

public class ExtraDataPowerLinks : ExtraDataBase
{
	public uint FormID { get; set; }
	public uint LinkType { get; set; }


	public ExtraDataPowerLinks(BitStream reader, Logic.Data.Snapshots.Structs.ExtraData Type) : base(Type)
	{
		FormID = reader.ReadUInt32();
		// Stored as a plain uint, not an enum, and must fit the computed width to survive
		// WriteBytes.
		LinkType = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(4f, 23));
	}

	public ExtraDataPowerLinks()
	{
		base.ExtraDataType = Logic.Data.Snapshots.Structs.ExtraData.Extra_Power_Links;
	}

	public override string ToString()
	{
		return ObjectToString.ToString(this);
	}

	public override void WriteBytes(BitStream writer)
	{
		writer.WriteUInt32(FormID);
		writer.WriteUInt(LinkType, Exponents.GetBitSizeForMaxValue(4f, 23));
	}
}
