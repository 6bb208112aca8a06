/*
 * Asks to scrap a quantity of one item into a player storage container. The fields are a source
 * container entity id, a container type packed to a computed bit width, an item handle id and a
 * count, read and written in that order.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PlayerStorageContainer_ScrapItemToStorageContainerMsg)]
public class PlayerStorageContainerScrapItemToStorageContainerMsg : BaseGameNetworkMessage
{
    public uint SourceContainerEntityId { get; set; }
    public byte PlayerStorageContainerType { get; set; }
    public uint mItemServerHandleId { get; set; }
    public uint mCount { get; set; }

    public PlayerStorageContainerScrapItemToStorageContainerMsg(BitStream reader) : base(reader)
    {
        SourceContainerEntityId = reader.ReadUInt32();
        // The width comes from Exponents.GetBitSizeForMaxValue with the same arguments as in
        // GetBytes. If the two calls ever differ, the handle id and count after it are read from
        // the wrong bits.
        PlayerStorageContainerType = reader.ReadByte(Exponents.GetBitSizeForMaxValue(2, 23));
        mItemServerHandleId = reader.ReadUInt32();
        mCount = reader.ReadUInt32();
    }

    public PlayerStorageContainerScrapItemToStorageContainerMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var stream = CreateStream();
        stream.WriteUInt32(SourceContainerEntityId);
        stream.WriteByte(PlayerStorageContainerType, Exponents.GetBitSizeForMaxValue(2, 23));
        stream.WriteUInt32(mItemServerHandleId);
        stream.WriteUInt32(mCount);
        return stream.GetBytes();
    }
}
