/*
 * Tells the client the vendor is busy. The message has no fields, so GetBytes returns only the
 * bytes of a fresh CreateStream stream.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.VendorBusyClientMsg)]
public class VendorBusyClientMsg : BaseGameNetworkMessage
{
    public VendorBusyClientMsg(BitStream reader) : base(reader) { }

    public VendorBusyClientMsg() { }

    public override byte[] GetBytes()
    {
        return CreateStream().GetBytes();
    }
}
