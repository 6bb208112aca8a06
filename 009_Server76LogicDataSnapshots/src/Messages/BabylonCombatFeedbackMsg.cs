/*
 * Serializes a one-bit kill flag followed by a 32-bit player ID. Both sides use this order, so the
 * ID starts one bit after the flag.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
	[MessageTypeId(MessageType.BabylonCombatFeedbackMsg)]
	public class BabylonCombatFeedbackMsg : BaseGameNetworkMessage
	{
		public bool wasKill { get; set; }
		public uint playerId { get; set; }

		public BabylonCombatFeedbackMsg(BitStream reader) : base(reader)
		{
			wasKill = reader.ReadBit();
			playerId = reader.ReadUInt32();
		}

		public BabylonCombatFeedbackMsg()
		{
		}

		public override byte[] GetBytes()
		{
			var writer = CreateStream();
			writer.WriteBit(wasKill);
			writer.WriteUInt32(playerId);
			return writer.GetBytes();
		}
	}
}
