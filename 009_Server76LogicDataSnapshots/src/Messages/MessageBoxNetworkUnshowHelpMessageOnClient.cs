/*
 * Asks the client to hide a help message identified by its 32-bit message form id. That id is the
 * only field, read and written as one uint.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;


namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.MessageBoxNetwork_UnshowHelpMessageOnClient)]
public class MessageBoxNetworkUnshowHelpMessageOnClient : BaseGameNetworkMessage
{
    /// <summary>
    /// This uint is the whole payload of the message.
    /// </summary>
    public uint MessageFormID { get; set; }

    public MessageBoxNetworkUnshowHelpMessageOnClient(BitStream reader) : base(reader)
    {
        MessageFormID = reader.ReadUInt32();
    }

    public MessageBoxNetworkUnshowHelpMessageOnClient()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();

        writer.WriteUInt32(MessageFormID);

        return writer.GetBytes();
    }
}
