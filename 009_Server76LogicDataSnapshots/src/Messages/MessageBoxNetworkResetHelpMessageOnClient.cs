/*
 * Asks the client to reset one help message, identified only by its event name. The name is a
 * single C string, read with ReadCString and written with WriteCString.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;


namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.MessageBoxNetwork_ResetHelpMessageOnClient)]
public class MessageBoxNetworkResetHelpMessageOnClient : BaseGameNetworkMessage
{
    public string sEventName { get; set; }

    public MessageBoxNetworkResetHelpMessageOnClient(BitStream reader) : base(reader)
    {
        sEventName = reader.ReadCString();
    }

    public MessageBoxNetworkResetHelpMessageOnClient()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();

        writer.WriteCString(sEventName, 64);

        return writer.GetBytes();
    }
}
