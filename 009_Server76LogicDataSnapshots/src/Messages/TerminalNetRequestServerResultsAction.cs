/*
 * Requests the results of a terminal menu action: a terminal value through the terminal index
 * helpers, a 16-bit menu item ID and a 32-bit quest instance ID.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.TerminalNet_RequestServerResultsAction)]
public class TerminalNetRequestServerResultsAction : BaseGameNetworkMessage
{
    public uint TerminalIndex { get; set; }

    public ushort MenuItemId { get; set; }

    public uint QuestInstanceId { get; set; }

    public TerminalNetRequestServerResultsAction(BitStream reader)
        : base(reader)
    {
        TerminalIndex = reader.ReadTerminalIndex();
        MenuItemId = reader.ReadUInt16();
        QuestInstanceId = reader.ReadUInt32();
    }

    public TerminalNetRequestServerResultsAction()
    {
    }

    /// <summary>
    /// The write order must mirror the reader constructor, because nothing on the wire labels the
    /// fields.
    /// </summary>
    public override byte[] GetBytes()
    {
        var message = CreateStream();
        message.WriteTerminalIndex(TerminalIndex);
        message.WriteUInt16(MenuItemId);
        message.WriteUInt32(QuestInstanceId);
        return message.GetBytes();
    }
}
