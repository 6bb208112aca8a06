/*
 * Power armor inventory flags: a beacon id byte followed by one visibility bit, 9 bits in total,
 * in the same order for reading and writing.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages.ExtraData;

public class ExtraDataPowerArmorInventoryItem : ExtraDataBase
{
	public byte BeaconId { get; set; }
	public bool VisibleInventory { get; set; }


	public ExtraDataPowerArmorInventoryItem(BitStream reader, Logic.Data.Snapshots.Structs.ExtraData type) : base(type)
	{
		BeaconId = reader.ReadByte();
		VisibleInventory = reader.ReadBit();
	}

	public ExtraDataPowerArmorInventoryItem()
	{
		base.ExtraDataType = Logic.Data.Snapshots.Structs.ExtraData.Extra_Power_Armor_Inventory_Item;
	}

	public override string ToString()
	{
		return ObjectToString.ToString(this);
	}

	public override void WriteBytes(BitStream writer)
	{
		writer.WriteByte(BeaconId);
		writer.WriteBit(VisibleInventory);
	}
}
