/*
 * Names the entity whose lock is being picked, as a single 32-bit id. It is read after the base
 * part of the stream, and GetBytes writes it into the stream from CreateStream.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages; 

[MessageTypeId(MessageType.PlayerStartPickingLockMsg)]
public class PlayerStartPickingLockMsg : BaseGameNetworkMessage {
	public uint LockTargetEntityID { get; set; }


	public PlayerStartPickingLockMsg(BitStream reader) : base(reader) {
		LockTargetEntityID = reader.ReadUInt32();
	}

	public PlayerStartPickingLockMsg() {
	}

	public override byte[] GetBytes() {
		var stream = CreateStream();
		stream.WriteUInt32(LockTargetEntityID);
		return stream.GetBytes();
	}
}
