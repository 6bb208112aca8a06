/*
 * Reports a transmitter detection as five fields in one fixed order: a detection bit, two 32-bit
 * ids, a float frequency and a removal bit. The constructor and GetBytes must keep that order in
 * step, because the stream holds no field tags.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.TransmitterDetectionMessage)]
public class TransmitterDetectionMessage : BaseGameNetworkMessage
{
    public bool StationDetected { get; set; }
    public uint StationSourceFormID { get; set; }
    public uint StationNameID { get; set; }
    public float StationFreq { get; set; }
    public bool StationFullRemove { get; set; }

    public TransmitterDetectionMessage(BitStream reader) : base(reader)
    {
        StationDetected = reader.ReadBit();
        StationSourceFormID = reader.ReadUInt32();
        StationNameID = reader.ReadUInt32();
        StationFreq = reader.ReadFloat();
        StationFullRemove = reader.ReadBit();
    }

    public TransmitterDetectionMessage() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        // The writes follow the same order as the reading constructor, so moving any of them
        // shifts every field after it.
        b.WriteBit(StationDetected);
        b.WriteUInt32(StationSourceFormID);
        b.WriteUInt32(StationNameID);
        b.WriteFloat(StationFreq);
        b.WriteBit(StationFullRemove);

        return b.GetBytes();
    }
}
