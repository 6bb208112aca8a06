/*
 * Describes acceptance of an offer through four 32-bit fields in one fixed order: machine id, item
 * id, item count and caps value. All four are unsigned, so counts and values cannot be negative on
 * the wire. Any new field must be added at the same place in both the reading constructor and
 * GetBytes.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.SecureTrading_RequestPlayerTradeAcceptOffer)]
public class SecureTradingRequestPlayerTradeAcceptOffer : BaseGameNetworkMessage
{
    public uint VendingMachineID { get; set; }
    public uint ItemServerId { get; set; }
    public uint ItemCount { get; set; }
    public uint CapsValue { get; set; }
    
    public SecureTradingRequestPlayerTradeAcceptOffer(BitStream reader) : base(reader)
    {
        VendingMachineID = reader.ReadUInt32();
        ItemServerId = reader.ReadUInt32();
        ItemCount = reader.ReadUInt32();
        CapsValue = reader.ReadUInt32();
        
    }

	public SecureTradingRequestPlayerTradeAcceptOffer(): base() {
	}
    
    public override byte[] GetBytes()
    {
        var bs = CreateStream();
        bs.WriteUInt32(VendingMachineID);
        bs.WriteUInt32(ItemServerId);
        bs.WriteUInt32(ItemCount);
        bs.WriteUInt32(CapsValue);
        
        return bs.GetBytes();
    }
}
