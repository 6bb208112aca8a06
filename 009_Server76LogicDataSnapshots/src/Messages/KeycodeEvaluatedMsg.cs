/*
 * Reports the result of a keypad code check as a 32-bit keypad id followed by one bit for whether
 * the code was correct, in the same order for reading and writing.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;


namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.KeycodeEvaluatedMsg)]

public class KeycodeEvaluatedMsg : BaseGameNetworkMessage
{
    public uint KeypadID { get; set; }
    public bool Correct { get; set; }

    public KeycodeEvaluatedMsg(BitStream reader) : base(reader)
    {
        KeypadID = reader.ReadUInt32();
        Correct = reader.ReadBit();
    }

    public KeycodeEvaluatedMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();

        writer.WriteUInt32(KeypadID);
        writer.WriteBit(Correct);

        return writer.GetBytes();
    }
}
