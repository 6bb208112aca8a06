/*
 * Asks the client to show a help message. The fields are two C strings for the event name and the
 * context menu, a message form id, a duration and an interval in seconds, a maximum show count and
 * a signed relative priority. They are read and written in the same order.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;


namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.MessageBoxNetwork_DisplayHelpMessageOnClient)]
public class MessageBoxNetworkDisplayHelpMessageOnClient : BaseGameNetworkMessage
{
    public string sEventName { get; set; }
    public string sContextMenu { get; set; }
    public uint MessageFormID { get; set; }
    public ushort uiDurationInSeconds { get; set; }
    public ushort uiIntervalInSeconds { get; set; }
    public byte uiMaxTimesShown { get; set; }
    /// <summary>
    /// The signed byte allows priorities from -128 to 127. The two ushort time fields cap at 65535
    /// seconds.
    /// </summary>
    public sbyte iRelativePriority { get; set; }

    public MessageBoxNetworkDisplayHelpMessageOnClient(BitStream reader) : base(reader)
    {
        sEventName = reader.ReadCString();
        sContextMenu = reader.ReadCString();
        MessageFormID = reader.ReadUInt32();
        uiDurationInSeconds = reader.ReadUInt16();
        uiIntervalInSeconds = reader.ReadUInt16();
        // uiMaxTimesShown is a byte, so it ranges from 0 to 255.
        uiMaxTimesShown = reader.ReadByte();
        iRelativePriority = reader.ReadSByte();
    }

    public MessageBoxNetworkDisplayHelpMessageOnClient()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();

        writer.WriteCString(sEventName, 64);
        writer.WriteCString(sContextMenu, 64);
        writer.WriteUInt32(MessageFormID);
        writer.WriteUInt16(uiDurationInSeconds);
        writer.WriteUInt16(uiIntervalInSeconds);
        writer.WriteByte(uiMaxTimesShown);
        writer.WriteSByte(iRelativePriority);

        return writer.GetBytes();
    }
}
