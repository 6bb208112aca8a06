/*
 * Asks to move all items from a source container entity into a player storage container. It
 * carries the 32-bit source id followed by the container type, packed to a computed bit width.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages; 

[MessageTypeId(MessageType.PlayerStorageContainer_TransferAllItemsToStorageContainerMsg)]
public class PlayerStorageContainerTransferAllItemsToStorageContainerMsg : BaseGameNetworkMessage {
	public uint SourceContainerEntityId { get; set; }
	public byte PlayerStorageContainerType { get; set; }


	public PlayerStorageContainerTransferAllItemsToStorageContainerMsg(BitStream reader) : base(reader) {
		SourceContainerEntityId = reader.ReadUInt32();
		// Uses the same GetBitSizeForMaxValue arguments as GetBytes, which keeps the two
		// directions aligned.
		PlayerStorageContainerType = reader.ReadByte(Exponents.GetBitSizeForMaxValue(2, 23));
	}

	public PlayerStorageContainerTransferAllItemsToStorageContainerMsg() {
	}

	public override byte[] GetBytes() {
		var stream = CreateStream();
		stream.WriteUInt32(SourceContainerEntityId);
		stream.WriteByte(PlayerStorageContainerType, Exponents.GetBitSizeForMaxValue(2, 23));
		return stream.GetBytes();
	}
}
