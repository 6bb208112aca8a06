/*
 * Carries two 32-bit flag words for an inventory wait, the item flag and then the resource flag.
 * The reading constructor decodes them and GetBytes re-encodes them in the same order, and their
 * individual bits are not interpreted here.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

public class StartInventoryWaitMsg : BaseGameNetworkMessage
{
    public uint EquipInventoryItemFlag { get; set; }
    public uint EquipInventoryResourceFlag { get; set; }
    
    public StartInventoryWaitMsg(BitStream reader) : base(reader)
    {
        EquipInventoryItemFlag = reader.ReadUInt32();
        EquipInventoryResourceFlag = reader.ReadUInt32();
        
    }

	public StartInventoryWaitMsg(): base() {
	}
    
    public override byte[] GetBytes()
    {
        var bs = CreateStream();
        bs.WriteUInt32(EquipInventoryItemFlag);
        bs.WriteUInt32(EquipInventoryResourceFlag);
        
        return bs.GetBytes();
    }
}
