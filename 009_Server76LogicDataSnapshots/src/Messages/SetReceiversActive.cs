/*
 * Toggles a receiver using a 32-bit ReceiverID followed by one DesiredState bit. The reading
 * constructor and GetBytes use the same order and widths, so the bool costs one bit on the wire,
 * not a byte.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.SetReceiversActive)]
public class SetReceiversActive : BaseGameNetworkMessage
{
    public uint ReceiverID { get; set; }
    public bool DesiredState { get; set; }
    
    public SetReceiversActive(BitStream reader) : base(reader)
    {
        ReceiverID = reader.ReadUInt32();
        DesiredState = reader.ReadBit();
        
    }

	public SetReceiversActive(): base() {
	}
    
    public override byte[] GetBytes()
    {
        var bs = CreateStream();
        bs.WriteUInt32(ReceiverID);
        bs.WriteBit(DesiredState);
        
        return bs.GetBytes();
    }
}
