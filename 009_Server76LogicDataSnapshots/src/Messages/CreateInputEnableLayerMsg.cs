/*
 * Holds a single 32-bit ServerID after the CreateStream output. The reading constructor takes
 * exactly this one field, so both sides stay in step only while each handles it alone.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.CreateInputEnableLayerMsg)]
public class CreateInputEnableLayerMsg : BaseGameNetworkMessage
{
    public uint ServerID { get; set; }

    public CreateInputEnableLayerMsg(BitStream reader) : base(reader)
    {
        ServerID = reader.ReadUInt32();
    }
    public CreateInputEnableLayerMsg(){}
    public override byte[] GetBytes()
    {
        BitStream b = CreateStream();
        b.WriteUInt32(ServerID);
        return b.GetBytes();
    }
}
