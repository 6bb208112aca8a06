/*
 * Serializes two 64-bit account IDs (player, then killer), a reason field and a one-bit team flag.
 * The IDs are read with ReadUInt64(false) and written with WriteUInt64 without that argument.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
	[MessageTypeId(MessageType.BabylonEndMatchForPlayerMsg)]
	public class BabylonEndMatchForPlayerMsg : BaseGameNetworkMessage
	{
		public ulong PlayerAccountId { get; set; }
		public ulong KillerAccountId { get; set; }
		public uint EndMatchReason { get; set; }
		public bool TeamGame { get; set; }

		public BabylonEndMatchForPlayerMsg(BitStream reader) : base(reader)
		{
			PlayerAccountId = reader.ReadUInt64(false);
			KillerAccountId = reader.ReadUInt64(false);
			// The width comes from Exponents.GetBitSizeForMaxValue(7, 23), and GetBytes repeats
			// the same call, so reader and writer agree on the width.
			EndMatchReason = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(7, 23));
			TeamGame = reader.ReadBit();
		}

		public BabylonEndMatchForPlayerMsg()
		{
		}

		public override byte[] GetBytes()
		{
			var writer = CreateStream();
			writer.WriteUInt64(PlayerAccountId);
			writer.WriteUInt64(KillerAccountId);
			writer.WriteUInt(EndMatchReason, Exponents.GetBitSizeForMaxValue(7, 23));
			writer.WriteBit(TeamGame);
			return writer.GetBytes();
		}
	}
}
