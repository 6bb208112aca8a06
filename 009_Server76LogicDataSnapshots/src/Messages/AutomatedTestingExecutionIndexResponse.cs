/*
 * Has no body. The reading constructor consumes only the base header, and GetBytes returns an
 * empty array without calling CreateStream, so it produces no stream output.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
	[MessageTypeId(MessageType.AutomatedTesting_ExecutionIndexResponse)]
	public class AutomatedTestingExecutionIndexResponse : BaseGameNetworkMessage
	{
		public AutomatedTestingExecutionIndexResponse(BitStream reader) : base(reader)
		{
		}

		public AutomatedTestingExecutionIndexResponse()
		{
		}

		public override byte[] GetBytes()
		{
			return new byte[] {};
		}
	}
}
