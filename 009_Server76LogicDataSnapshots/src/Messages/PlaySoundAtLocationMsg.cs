/*
 * Pairs a sound descriptor with a world position. The reader constructor reads the descriptor
 * through ReadSoundDescriptor and then a Vector3. GetBytes writes the two with the matching
 * writers in the same order.
 */
using System.Numerics;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages; 

[MessageTypeId(MessageType.PlaySoundAtLocationMsg)]
public class PlaySoundAtLocationMsg : BaseGameNetworkMessage {
	public SoundDescriptors FormID { get; set; }
	public Vector3 Position { get; set; }


	public PlaySoundAtLocationMsg(BitStream reader) : base(reader) {
		FormID = reader.ReadSoundDescriptor();
		Position = reader.ReadVector3();
	}

	public PlaySoundAtLocationMsg() {
	}

	public override byte[] GetBytes() {
		var stream = CreateStream();
		stream.WriteSoundDescriptor(FormID);
		stream.WriteVector3(Position);
		return stream.GetBytes();
	}
}
