/*
 * Requests a targeting map using four flag bits, three 32-bit values and then the MapTexture
 * string. The reading constructor and GetBytes follow that order exactly.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.ShowTargetingMapRequestMsg)]
public class ShowTargetingMapRequestMsg : BaseGameNetworkMessage
{
    public bool TargetingMode { get; set; }
    public bool arValue1 { get; set; }
    public bool arValue2 { get; set; }
    public bool arValue3 { get; set; }
    public uint arValue4 { get; set; }
    public uint arValue5 { get; set; }
    public uint arValue6 { get; set; }
    public string MapTexture { get; set; }
    
    public ShowTargetingMapRequestMsg(BitStream reader) : base(reader)
    {
        TargetingMode = reader.ReadBit();
        arValue1 = reader.ReadBit();
        arValue2 = reader.ReadBit();
        arValue3 = reader.ReadBit();
        arValue4 = reader.ReadUInt32();
        arValue5 = reader.ReadUInt32();
        arValue6 = reader.ReadUInt32();
        // The fields before the string add up to 4 + 3 × 32 = 100 bits, which is not a whole
        // number of bytes, so the reader aligns before reading the string. GetBytes pairs this
        // step with WriteBitMsgStringAligned.
        reader.ByteAlign();
        MapTexture = reader.ReadBitMsgString();
        
    }

	public ShowTargetingMapRequestMsg(): base() {
	}
    
    public override byte[] GetBytes()
    {
        var bs = CreateStream();
        bs.WriteBit(TargetingMode);
        bs.WriteBit(arValue1);
        bs.WriteBit(arValue2);
        bs.WriteBit(arValue3);
        bs.WriteUInt32(arValue4);
        bs.WriteUInt32(arValue5);
        bs.WriteUInt32(arValue6);
        bs.WriteBitMsgStringAligned(MapTexture);
        
        return bs.GetBytes();
    }
}
