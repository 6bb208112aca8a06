/*
 * Power armor beacon entry: the reference id comes first on the wire, then the beacon byte, then
 * the state packed to a width from GetBitSizeForMaxValue(4f, 23).
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages.ExtraData;

public class ExtraDataPowerArmorBeacon : ExtraDataBase
{
	public byte BeaconId { get; set; }
	public PowerArmorBeaconState BeaconState { get; set; }

	/// <summary>
	/// An instance built with the parameterless constructor starts with all 32 bits set; the
	/// reading constructor overwrites this value.
	/// </summary>
	public uint ReferenceId { get; set; } = 4294967295u;


	public ExtraDataPowerArmorBeacon(BitStream reader, Logic.Data.Snapshots.Structs.ExtraData type) : base(type)
	{
		ReferenceId = reader.ReadUInt32();
		BeaconId = reader.ReadByte();
		BeaconState = (PowerArmorBeaconState)reader.ReadUInt(Exponents.GetBitSizeForMaxValue(4f, 23));
	}

	public ExtraDataPowerArmorBeacon()
	{
		base.ExtraDataType = Logic.Data.Snapshots.Structs.ExtraData.Extra_Power_Armor_Beacon;
	}

	public override string ToString()
	{
		return ObjectToString.ToString(this);
	}

	public override void WriteBytes(BitStream writer)
	{
		writer.WriteUInt32(ReferenceId);
		writer.WriteByte(BeaconId);
		writer.WriteUInt((uint)BeaconState, Exponents.GetBitSizeForMaxValue(4f, 23));
	}
}
