/*
 * Records an actor's power armor furniture and station ids plus an in-workbench flag as a snapshot
 * component, serialized as two 32-bit values and one bit.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components
{
	[ComponentTypeId(ComponentType.ActorPowerArmorWorkbenchComponent)]
	public class ActorPowerArmorWorkbenchComponent : Component
	{
		public uint PowerArmorFurnID { get; set; }
		public uint PowerArmorStationID { get; set; }
		public bool IsInWorkbench { get; set; }

		public ActorPowerArmorWorkbenchComponent(ComponentHeader header, BitStream reader)
			: base(header)
		{
			PowerArmorFurnID = reader.ReadUInt32();
			PowerArmorStationID = reader.ReadUInt32();
			IsInWorkbench = reader.ReadBit();
		}
		/// <summary>
		/// Leaves the header and every field at their defaults; the arguments are not used.
		/// </summary>
		public ActorPowerArmorWorkbenchComponent(ComponentActions action, uint entity, uint resource)
		{

		}

		public override byte[] GetBytes()
		{
			var bitStream = new BitStream(false);
			bitStream.WriteUInt32(PowerArmorFurnID);
			bitStream.WriteUInt32(PowerArmorStationID);
			bitStream.WriteBit(IsInWorkbench);
			return bitStream.GetBytes();
		}
	}
}
