/*
 * Receipt reporting whether entitlement mappings were refreshed, carried as one bit that the
 * reading constructor decodes after the base header and GetBytes writes back.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.EntitlementMappingsRefreshReceiptMsg)]
public class EntitlementMappingsRefreshReceiptMsg : BaseGameNetworkMessage
{
    public bool WasRefreshed { get; set; }

    public EntitlementMappingsRefreshReceiptMsg(BitStream reader)
        : base(reader)
    {
        WasRefreshed = (bool)reader.ReadBit();
    }

    public EntitlementMappingsRefreshReceiptMsg() { }

    public override byte[] GetBytes()
    {
        BitStream writer = CreateStream();
        writer.WriteBit(WasRefreshed);
        return writer.GetBytes();
    }
}
