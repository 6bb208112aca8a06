/*
 * Carries one 32-bit Reasons value as the whole payload. The stream constructor reads it and
 * GetBytes writes it.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;


namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.MoveServerReasonsMsg)]

public class MoveServerReasonsMsg : BaseGameNetworkMessage
{
    /// <summary>
    /// This is kept as a plain uint, and no bit meanings are decoded here.
    /// </summary>
    public uint Reasons { get; set; }

    public MoveServerReasonsMsg(BitStream reader) : base(reader)
    {
        Reasons = reader.ReadUInt32();
    }

    public MoveServerReasonsMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();

        writer.WriteUInt32(Reasons);

        return writer.GetBytes();
    }
}
