/*
 * Serializes a 64-bit blueprint ID followed by a 32-bit workshop ID. The ID is read with
 * ReadUInt64(false) and written with WriteUInt64, and the field order is the same on both sides.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
	[MessageTypeId(MessageType.Blueprints_DeleteBlueprintMessage)]
	public class BlueprintsDeleteBlueprintMessage : BaseGameNetworkMessage
	{
		public ulong BlueprintID { get; set; }
		public uint WorkshopID { get; set; }

		public BlueprintsDeleteBlueprintMessage(BitStream reader) : base(reader)
		{
			BlueprintID = reader.ReadUInt64(false);
			WorkshopID = reader.ReadUInt32();
		}

		public BlueprintsDeleteBlueprintMessage()
		{
		}

		public override byte[] GetBytes()
		{
			var writer = CreateStream();
			writer.WriteUInt64(BlueprintID);
			writer.WriteUInt32(WorkshopID);
			return writer.GetBytes();
		}
	}
}
