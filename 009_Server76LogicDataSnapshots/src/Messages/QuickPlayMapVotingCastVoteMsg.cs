/*
 * Casts a map vote as a single byte index, so only indices 0 to 255 fit. GetBytes writes back the
 * same byte.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages; 

[MessageTypeId(MessageType.QuickPlayMapVotingCastVoteMsg)]
public class QuickPlayMapVotingCastVoteMsg : BaseGameNetworkMessage {
	public byte VotedMapIndex { get; set; }


	public QuickPlayMapVotingCastVoteMsg(BitStream reader) : base(reader) {
		VotedMapIndex = reader.ReadByte();
	}

	public QuickPlayMapVotingCastVoteMsg() {
	}

	public override byte[] GetBytes() {
		var stream = CreateStream();
		stream.WriteByte(VotedMapIndex);
		return stream.GetBytes();
	}
}
