/*
 * Announces a cast vote with the map index and the voting player's entity id, both 32-bit. The
 * cast-vote request, by contrast, uses a one-byte index. The order is index, then player.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages; 

[MessageTypeId(MessageType.QuickPlayMapVotingVoteCastedMsg)]
public class QuickPlayMapVotingVoteCastedMsg : BaseGameNetworkMessage {
	public uint VotedMapIndex { get; set; }
	public uint PlayerEntityID { get; set; }


	public QuickPlayMapVotingVoteCastedMsg(BitStream reader) : base(reader) {
		VotedMapIndex = reader.ReadUInt32();
		PlayerEntityID = reader.ReadUInt32();
	}

	public QuickPlayMapVotingVoteCastedMsg() {
	}

	public override byte[] GetBytes() {
		var stream = CreateStream();
		stream.WriteUInt32(VotedMapIndex);
		stream.WriteUInt32(PlayerEntityID);
		return stream.GetBytes();
	}
}
