/*
 * Serializes a blueprint receipt: a 64-bit blueprint ID, a 16-bit request type and then one
 * branch. An Error request carries an 8-bit error code, and any other request carries a success
 * flag. GetBytes takes the same branch as the constructor, so the two stay in step.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
	[MessageTypeId(MessageType.Blueprints_BlueprintReceiptMessage)]
	public class BlueprintsBlueprintReceiptMessage : BaseGameNetworkMessage
	{
		public ulong BlueprintID { get; set; }
		public BlueprintRecieptRequestType RequestType { get; set; }
		public bool Success { get; set; }
		public WorkshopPlacementErrors ErrorCode { get; set; }

		public BlueprintsBlueprintReceiptMessage(BitStream reader) : base(reader)
		{
			BlueprintID = reader.ReadUInt64(false);
			RequestType = reader.ReadEnum<BlueprintRecieptRequestType>(16);

			if (RequestType == BlueprintRecieptRequestType.Error)
			{
				ErrorCode = reader.ReadEnum<WorkshopPlacementErrors>(8);
				// For errors, Success is derived rather than read. It is true only for None or
				// RenameContinguousSave; for example, any other code yields false.
				Success = ErrorCode == WorkshopPlacementErrors.None || ErrorCode == WorkshopPlacementErrors.RenameContinguousSave;
			}
			else
			{
				Success = reader.ReadBool();
			}
		}

		public BlueprintsBlueprintReceiptMessage()
		{
		}

		public override byte[] GetBytes()
		{
			var writer = CreateStream();
			writer.WriteUInt64(BlueprintID);
			writer.WriteEnum(RequestType, 16);
			// Only one of ErrorCode and Success goes on the wire. An Error message loses any
			// Success set by hand, and other types never write ErrorCode.
			if (RequestType == BlueprintRecieptRequestType.Error)
			{
				writer.WriteEnum(ErrorCode, 8);
			}
			else
			{
				writer.WriteBool(Success);
			}
			return writer.GetBytes();
		}
	}
}
