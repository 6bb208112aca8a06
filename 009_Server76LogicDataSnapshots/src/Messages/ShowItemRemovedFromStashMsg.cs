/*
 * Reports an item removed from the stash as a form id and a count, both 32-bit unsigned values.
 * The reading constructor decodes them and GetBytes writes them in the same order.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.ShowItemRemovedFromStashMsg)]
public class ShowItemRemovedFromStashMsg : BaseGameNetworkMessage
{
    public uint ItemRemovedFormID { get; set; }
    public uint Count { get; set; }
    
    public ShowItemRemovedFromStashMsg(BitStream reader) : base(reader)
    {
        ItemRemovedFormID = reader.ReadUInt32();
        Count = reader.ReadUInt32();
        
    }

	public ShowItemRemovedFromStashMsg(): base() {
	}
    
    public override byte[] GetBytes()
    {
        var bs = CreateStream();
        bs.WriteUInt32(ItemRemovedFormID);
        bs.WriteUInt32(Count);
        
        return bs.GetBytes();
    }
}
