/*
 * Reports the client's transport state as a ClientStates value, packed with a width argument of 3
 * on both read and write.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.Transporting_ClientStateMsg)]
public class TransportingClientStateMsg : BaseGameNetworkMessage
{
    public ClientStates ClientState { get; set; }

    public TransportingClientStateMsg(BitStream reader) : base(reader)
    {
        // This width of 3 must stay equal to the one in GetBytes for the value to round-trip.
        ClientState = reader.ReadEnum<ClientStates>(3);
    }

    public TransportingClientStateMsg() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        b.WriteEnum(ClientState, 3);

        return b.GetBytes();
    }
}
