/*
 * Has no body. GetBytes returns an empty array without calling CreateStream.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
	[MessageTypeId(MessageType.BabylonStalemateMsg)]
	public class BabylonStalemateMsg : BaseGameNetworkMessage
	{
		public BabylonStalemateMsg(BitStream reader) : base(reader)
		{
		}

		public BabylonStalemateMsg()
		{
		}

		public override byte[] GetBytes()
		{
			return new byte[] {};
		}
	}
}
