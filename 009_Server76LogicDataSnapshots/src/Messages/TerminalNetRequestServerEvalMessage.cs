/*
 * Asks the server to evaluate a terminal. It sends a terminal value through the terminal index
 * helpers, a 32-bit quest instance ID and a top-level flag bit, in that order.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.TerminalNet_RequestServerEvalMessage)]
public class TerminalNetRequestServerEvalMessage : BaseGameNetworkMessage
{
    /// <summary>
    /// All three properties have private setters, so only decoded messages carry values; the
    /// parameterless constructor leaves them at their defaults.
    /// </summary>
    public uint TerminalIndex { get; private set; }

    public uint QuestInstanceId { get; private set; }

    public bool IsTopLevel { get; private set; }

    public TerminalNetRequestServerEvalMessage(BitStream reader)
        : base(reader)
    {
        TerminalIndex = reader.ReadTerminalIndex();
        QuestInstanceId = reader.ReadUInt32();
        IsTopLevel = reader.ReadBit();
    }

    public TerminalNetRequestServerEvalMessage()
    {
    }

    public override byte[] GetBytes()
    {
        var message = CreateStream();
        message.WriteTerminalIndex(TerminalIndex);
        message.WriteUInt32(QuestInstanceId);
        message.WriteBit(IsTopLevel);
        return message.GetBytes();
    }
}
