/*
 * Serializes two unsigned 32-bit values followed by a C-style alias string, read in that order.
 * GetBytes writes the string through WriteCString with 64. The parameterless constructor leaves
 * aliasName null.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
	[MessageTypeId(MessageType.AutomatedTesting_RequestQuestAlias)]
	public class AutomatedTestingRequestQuestAlias : BaseGameNetworkMessage
	{
		public uint uiqid { get; set; }
		public uint uicolIndex { get; set; }
		public string aliasName { get; set; }

		public AutomatedTestingRequestQuestAlias(BitStream reader) : base(reader)
		{
			uiqid = reader.ReadUInt32();
			uicolIndex = reader.ReadUInt32();
			aliasName = reader.ReadCString();
		}

		public AutomatedTestingRequestQuestAlias()
		{
		}

		public override byte[] GetBytes()
		{
			var writer = CreateStream();
			writer.WriteUInt32(uiqid);
			writer.WriteUInt32(uicolIndex);
			writer.WriteCString(aliasName, 64);
			return writer.GetBytes();
		}
	}
}
