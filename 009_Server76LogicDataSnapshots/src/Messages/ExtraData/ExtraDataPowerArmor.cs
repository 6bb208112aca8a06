/*
 * Power armor entry: a 32-bit id, an ArmorState packed to a width from GetBitSizeForMaxValue(10f,
 * 23), an exit-allowed bit, and an equipment count byte, read and written in this order.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages.ExtraData;

public class ExtraDataPowerArmor : ExtraDataBase
{
	public uint id { get; set; }
	public ArmorState ArmorState { get; set; }
	public bool AllowExit { get; set; }
	public byte EquipmentCount { get; set; }


	public ExtraDataPowerArmor(BitStream reader, Logic.Data.Snapshots.Structs.ExtraData Type) : base(Type)
	{
		id = reader.ReadUInt32();
		// The state width comes from the same call used in WriteBytes; the two must change
		// together or every later field shifts.
		ArmorState = (ArmorState)reader.ReadUInt(Exponents.GetBitSizeForMaxValue(10f, 23));
		AllowExit = reader.ReadBit();
		EquipmentCount = reader.ReadByte();
	}

	public ExtraDataPowerArmor()
	{
		base.ExtraDataType = Logic.Data.Snapshots.Structs.ExtraData.Extra_Power_Armor;
	}

	public override string ToString()
	{
		return ObjectToString.ToString(this);
	}

	public override void WriteBytes(BitStream writer)
	{
		writer.WriteUInt32(id);
		writer.WriteUInt((uint)ArmorState, Exponents.GetBitSizeForMaxValue(10f, 23));
		writer.WriteBit(AllowExit);
		writer.WriteByte(EquipmentCount);
	}
}
