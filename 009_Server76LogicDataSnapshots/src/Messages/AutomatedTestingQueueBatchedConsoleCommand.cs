/*
 * Carries one command string, read with ReadCString and written with WriteCString, passing 64. The
 * parameterless constructor leaves command null.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
	[MessageTypeId(MessageType.AutomatedTesting_QueueBatchedConsoleCommand)]
	public class AutomatedTestingQueueBatchedConsoleCommand : BaseGameNetworkMessage
	{
		public string command { get; set; }

		public AutomatedTestingQueueBatchedConsoleCommand(BitStream reader) : base(reader)
		{
			command = reader.ReadCString();
		}

		public AutomatedTestingQueueBatchedConsoleCommand()
		{
		}

		public override byte[] GetBytes()
		{
			var writer = CreateStream();
			writer.WriteCString(command, 64);
			return writer.GetBytes();
		}
	}
}
