/*
 * Carries a launch result as an unsigned value packed into a bit width computed by
 * Exponents.GetBitSizeForMaxValue(4f, 23).
 */
using Server76.Common.Common;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.NukeLaunchResultMsg)]
public class NukeLaunchResultMsg : BaseGameNetworkMessage
{
    public uint Result { get; set; }

    public NukeLaunchResultMsg(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
        Result = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(4f, 23));
    }

    public NukeLaunchResultMsg() { }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        // Uses the same width call as the reader. If either side's arguments change alone, this
        // field and any bits after it are misread.
        writer.WriteUInt(Result, Exponents.GetBitSizeForMaxValue(4f, 23));
        return writer.GetBytes();
    }
}
