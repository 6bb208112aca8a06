/*
 * Reports a single reference id, RefrID, as one 32-bit value. The reading constructor and GetBytes
 * are exact mirrors, and a message built with the parameterless constructor carries 0.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.SeenLootMsg)]
public class SeenLootMsg : BaseGameNetworkMessage
{
    public uint RefrID { get; set; }
    
    public SeenLootMsg(BitStream reader) : base(reader)
    {
        RefrID = reader.ReadUInt32();
        
    }

	public SeenLootMsg(): base() {
	}
    
    public override byte[] GetBytes()
    {
        var bs = CreateStream();
        bs.WriteUInt32(RefrID);
        
        return bs.GetBytes();
    }
}
