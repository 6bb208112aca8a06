/*
 * Carries one console command string: the constructor reads it with ReadCString and GetBytes
 * writes it with WriteCString, passing 64.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
	[MessageTypeId(MessageType.AutomatedTesting_ExecuteBatchedConsoleCommands)]
	public class AutomatedTestingExecuteBatchedConsoleCommands : BaseGameNetworkMessage
	{
		public string Command { get; set; }

		public AutomatedTestingExecuteBatchedConsoleCommands(BitStream reader) : base(reader)
		{
			Command = reader.ReadCString();
		}

		/// <summary>
		/// Starts from an empty command, so GetBytes has a string even when nothing was assigned.
		/// </summary>
		public AutomatedTestingExecuteBatchedConsoleCommands()
		{
			Command = string.Empty;
		}

		public override byte[] GetBytes()
		{
			var writer = CreateStream();
			writer.WriteCString(Command, 64);
			return writer.GetBytes();
		}
	}
}
