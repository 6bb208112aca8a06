/*
 * Requests a client disconnect with no payload: the reading constructor reads only the base
 * header, and GetBytes returns an empty array.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DisconnectClientRequestMessage)]
public class DisconnectClientRequestMessage : BaseGameNetworkMessage
{
    public DisconnectClientRequestMessage(BitStream reader)
        : base(reader) { }

    public DisconnectClientRequestMessage() { }

    public override byte[] GetBytes()
    {
        return [];
    }
}
