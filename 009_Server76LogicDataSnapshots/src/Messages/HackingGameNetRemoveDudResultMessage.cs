/*
 * Carries a single byte, Index, as the whole payload. The stream constructor reads it and GetBytes
 * writes it back.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;


namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.HackingGameNet_RemoveDudResultMessage)]
public class HackingGameNetRemoveDudResultMessage : BaseGameNetworkMessage
{
    /// <summary>
    /// Because it is a byte, the index ranges from 0 to 255.
    /// </summary>
    public byte Index { get; set; }

    public HackingGameNetRemoveDudResultMessage(BitStream reader) : base(reader)
    {
        Index = reader.ReadByte();
    }

    public HackingGameNetRemoveDudResultMessage()
    {

    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();

        writer.WriteByte(Index);

        return writer.GetBytes();
    }

}
