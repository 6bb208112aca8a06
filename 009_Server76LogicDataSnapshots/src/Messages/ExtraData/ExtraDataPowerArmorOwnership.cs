/*
 * Power armor owner entry: a 32-bit owner entity id followed by a beacon id byte. This class has
 * no ToString override of its own.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages.ExtraData;

public class ExtraDataPowerArmorOwnership : ExtraDataBase
{
	public uint mOwnerEntityId { get; set; }
	public byte mBeaconId { get; set; }


	public ExtraDataPowerArmorOwnership(BitStream reader, Logic.Data.Snapshots.Structs.ExtraData Type) : base(Type)
	{
		mOwnerEntityId = reader.ReadUInt32();
		mBeaconId = reader.ReadByte();
	}

	public ExtraDataPowerArmorOwnership()
	{
		base.ExtraDataType = Logic.Data.Snapshots.Structs.ExtraData.Extra_Power_Armor_Ownership;
	}

	public override void WriteBytes(BitStream writer)
	{
		writer.WriteUInt32(mOwnerEntityId);
		writer.WriteByte(mBeaconId);
	}
}
