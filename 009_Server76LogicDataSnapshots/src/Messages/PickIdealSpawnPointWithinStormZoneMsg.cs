/*
 * Carries two signed byte zone values and a 32-bit offset distance, read and written in that fixed
 * order.
 */
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PickIdealSpawnPointWithinStormZoneMsg)]
public class PickIdealSpawnPointWithinStormZoneMsg : BaseGameNetworkMessage
{
    public sbyte OutsideZone { get; set; }
    public sbyte InsideZone { get; set; }
    public uint OffsetDistance { get; set; }

    public PickIdealSpawnPointWithinStormZoneMsg(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
        // Both zone fields are signed, so they can hold negative values. OutsideZone comes before
        // InsideZone on the wire, and swapping the two lines would silently exchange their values.
        OutsideZone = reader.ReadSByte();
        InsideZone = reader.ReadSByte();
        OffsetDistance = reader.ReadUInt32();
    }

    public PickIdealSpawnPointWithinStormZoneMsg() { }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        writer.WriteSByte(OutsideZone);
        writer.WriteSByte(InsideZone);
        writer.WriteUInt32(OffsetDistance);
        return writer.GetBytes();
    }
}
