/*
 * Asks for perk card changes to be fetched from the server; it has no payload, so only the base
 * header is read and GetBytes returns an empty array.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.ForceGetPerkCardChangesFromServerMsg)]
public class ForceGetPerkCardChangesFromServerMsg : BaseGameNetworkMessage
{
    public ForceGetPerkCardChangesFromServerMsg(BitStream reader)
        : base(reader) { }

    public ForceGetPerkCardChangesFromServerMsg() { }

    public override byte[] GetBytes()
    {
        // No data, just serialize empty payload
        return [];
    }
}
