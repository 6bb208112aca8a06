/*
 * Vending price entry: a MachineType packed into a width from Exponents.GetBitSizeForMaxValue(7f,
 * 23), then the price, the machine id, and a stackable bit.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages.ExtraData;

public class ExtraDataPlayerVendingPrice : ExtraDataBase
{
	public MachineType MachineType { get; set; }
	public uint Price { get; set; }
	public uint MachineID { get; set; }
	public bool IsStackable { get; set; }


	public ExtraDataPlayerVendingPrice(BitStream reader, Logic.Data.Snapshots.Structs.ExtraData type) : base(type)
	{
		// The enum is read as an unsigned value of the computed width and cast. WriteBytes uses
		// the identical width, so values that fit that width round-trip.
		MachineType = (MachineType)reader.ReadUInt(Exponents.GetBitSizeForMaxValue(7f, 23));
		Price = reader.ReadUInt32();
		MachineID = reader.ReadUInt32();
		IsStackable = reader.ReadBit();
	}

	public ExtraDataPlayerVendingPrice()
	{
		base.ExtraDataType = Logic.Data.Snapshots.Structs.ExtraData.Extra_Player_Vending_Price;
	}

	public override string ToString()
	{
		return ObjectToString.ToString(this);
	}

	public override void WriteBytes(BitStream writer)
	{
		writer.WriteUInt((uint)MachineType, Exponents.GetBitSizeForMaxValue(7f, 23));
		writer.WriteUInt32(Price);
		writer.WriteUInt32(MachineID);
		writer.WriteBit(IsStackable);
	}
}
