/*
 * Carries a single unsigned 32-bit marker reference ID, read after the base header and written
 * back as the only body field.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
	[MessageTypeId(MessageType.BabylonBriefcasePickupMsg)]
	public class BabylonBriefcasePickupMsg : BaseGameNetworkMessage
	{
		public uint MarkerRefID { get; set; }

		public BabylonBriefcasePickupMsg(BitStream reader) : base(reader)
		{
			MarkerRefID = reader.ReadUInt32();
		}

		public BabylonBriefcasePickupMsg()
		{
		}

		public override byte[] GetBytes()
		{
			var writer = CreateStream();
			writer.WriteUInt32(MarkerRefID);
			return writer.GetBytes();
		}
	}
}
