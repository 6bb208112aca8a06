/*
 * Reports a keypad entry as the keypad id and the entered code. Both are full 32-bit unsigned
 * values, read and written in that order.
 */
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PlayerEnteredKeycodeMsg)]
public class PlayerEnteredKeycodeMsg : BaseGameNetworkMessage
{
    public uint KeypadID { get; set; }
    public uint EnteredCode { get; set; }

    public PlayerEnteredKeycodeMsg(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
        KeypadID = reader.ReadUInt32();
        EnteredCode = reader.ReadUInt32();
    }

    public PlayerEnteredKeycodeMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        writer.WriteUInt32(KeypadID);
        writer.WriteUInt32(EnteredCode);
        return writer.GetBytes();
    }
}
