/*
 * Carries a single unsigned 32-bit form ID, read after the base header and written back as the
 * only body field by GetBytes.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
	[MessageTypeId(MessageType.AutomatedTesting_QuestAliasResponse)]
	public class AutomatedTestingQuestAliasResponse : BaseGameNetworkMessage
	{
		public uint uiformID { get; set; }

		public AutomatedTestingQuestAliasResponse(BitStream reader) : base(reader)
		{
			uiformID = reader.ReadUInt32();
		}

		public AutomatedTestingQuestAliasResponse()
		{
		}

		public override byte[] GetBytes()
		{
			var writer = CreateStream();
			writer.WriteUInt32(uiformID);
			return writer.GetBytes();
		}
	}
}
