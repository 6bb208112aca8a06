/*
 * Carries one byte, Index, as the whole payload. The stream constructor reads it and GetBytes
 * writes it back in a single step.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;


namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.HackingGameNet_WordGuessMessage)]
public class HackingGameNetWordGuessMessage : BaseGameNetworkMessage
{
    /// <summary>
    /// Because it is a byte, the index ranges from 0 to 255.
    /// </summary>
    public byte Index { get; set; }

    public HackingGameNetWordGuessMessage(BitStream reader) : base(reader)
    {
        Index = reader.ReadByte();
    }

    public HackingGameNetWordGuessMessage()
    {

    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();

        writer.WriteByte(Index);

        return writer.GetBytes();
    }

}
