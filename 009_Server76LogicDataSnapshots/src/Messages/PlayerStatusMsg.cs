/*
 * Carries a status kind and an on/off flag. The kind is read and written with a bit width computed
 * by Exponents.GetBitSizeForMaxValue, and the flag follows as one bit.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PlayerStatusMsg)]
public class PlayerStatusMsg : BaseGameNetworkMessage
{
    public byte StatusMsgKind { get; set; }
    public bool Enable { get; set; }

    public PlayerStatusMsg(BitStream reader) : base(reader)
    {
        // The writer computes the width from the same arguments. Changing only one side would
        // misplace the Enable bit that follows.
        StatusMsgKind = reader.ReadByte(Exponents.GetBitSizeForMaxValue(2.0f, 23));
        Enable = reader.ReadBit();
    }

    public PlayerStatusMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var stream = CreateStream();
        stream.WriteByte(StatusMsgKind, Exponents.GetBitSizeForMaxValue(2.0f, 23));
        stream.WriteBit(Enable);
        return stream.GetBytes();
    }
}
