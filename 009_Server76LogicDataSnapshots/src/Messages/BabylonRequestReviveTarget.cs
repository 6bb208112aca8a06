/*
 * Serializes a 32-bit target entity ID followed by a one-bit revive flag. GetBytes writes them in
 * the same order as the constructor reads them.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
	[MessageTypeId(MessageType.BabylonRequestReviveTarget)]
	public class BabylonRequestReviveTarget : BaseGameNetworkMessage
	{
		public uint ReviveTargetEntityID { get; set; }
		public bool Revive { get; set; }

		public BabylonRequestReviveTarget(BitStream reader) : base(reader)
		{
			ReviveTargetEntityID = reader.ReadUInt32();
			Revive = reader.ReadBit();
		}

		public BabylonRequestReviveTarget()
		{
		}

		public override byte[] GetBytes()
		{
			var writer = CreateStream();
			writer.WriteUInt32(ReviveTargetEntityID);
			writer.WriteBit(Revive);
			return writer.GetBytes();
		}
	}
}
