/*
 * Carries a single unsigned 32-bit achievement ID. It is read right after the base header and
 * written back by GetBytes as the only body field.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
	[MessageTypeId(MessageType.AwardAchievementMsg)]
	public class AwardAchievementMsg : BaseGameNetworkMessage
	{
		public uint AchievementID { get; set; }

		public AwardAchievementMsg(BitStream reader) : base(reader)
		{
			AchievementID = reader.ReadUInt32();
		}

		public AwardAchievementMsg()
		{
		}

		public override byte[] GetBytes()
		{
			var writer = CreateStream();
			writer.WriteUInt32(AchievementID);
			return writer.GetBytes();
		}
	}
}
