/*
 * Holds one 32-bit ServerID, the same payload shape as CreateInputEnableLayerMsg, and only the
 * MessageTypeId attribute differs between the two classes. The payload is fixed at 32 bits.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DestroyInputEnableLayerMsg)]
public class DestroyInputEnableLayerMsg : BaseGameNetworkMessage
{
    public uint ServerID { get; set; }

    public DestroyInputEnableLayerMsg(BitStream reader) : base(reader)
    {
        ServerID = reader.ReadUInt32();
    }

    public DestroyInputEnableLayerMsg()
    {
    }

    public override byte[] GetBytes()
    {
        BitStream b=CreateStream();
        b.WriteUInt32(ServerID);
        return b.GetBytes();
    }
    
}
