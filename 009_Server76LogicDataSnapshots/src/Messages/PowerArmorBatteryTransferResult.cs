/*
 * Reports the outcome of a battery transfer as a single flag, moved with ReadBit and WriteBit
 * after the base class has handled its part of the stream.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PowerArmorBatteryTransferResult)]
public class PowerArmorBatteryTransferResult : BaseGameNetworkMessage
{
    public bool bResult { get; set; }

    public PowerArmorBatteryTransferResult(BitStream reader) : base(reader)
    {
        bResult = reader.ReadBit();
    }

    public PowerArmorBatteryTransferResult()
    {

    }

    public override byte[] GetBytes()
    {
        var stream = CreateStream();
        stream.WriteBit(bResult);
        return stream.GetBytes();
    }
}
