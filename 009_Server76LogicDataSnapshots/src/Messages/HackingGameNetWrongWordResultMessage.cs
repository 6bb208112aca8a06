/*
 * Answers a wrong guess with a single byte, Hint, which is the only field. It is read and written
 * as one byte, so it ranges from 0 to 255.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;


namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.HackingGameNet_WrongWordResultMessage)]
public class HackingGameNetWrongWordResultMessage : BaseGameNetworkMessage
{
    public byte Hint { get; set; }

    public HackingGameNetWrongWordResultMessage(BitStream reader) : base(reader)
    {
        Hint = reader.ReadByte();
    }

    public HackingGameNetWrongWordResultMessage()
    {

    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();

        writer.WriteByte(Hint);

        return writer.GetBytes();
    }

}
