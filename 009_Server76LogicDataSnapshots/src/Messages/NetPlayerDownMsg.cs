/*
 * Reports a player-down event as the killer id and then the victim id. Both are 64-bit values,
 * read with ReadUInt64(false) and written with WriteUInt64 in the same order.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.NetPlayerDownMsg)]
public class NetPlayerDownMsg : BaseGameNetworkMessage
{
    public ulong KillerId { get; set; }
    public ulong VictimId { get; set; }

    public NetPlayerDownMsg(BitStream reader) : base(reader)
    {

        KillerId = reader.ReadUInt64(false);
        VictimId = reader.ReadUInt64(false);
    }

    public NetPlayerDownMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();

        writer.WriteUInt64(KillerId);
        writer.WriteUInt64(VictimId);

        return writer.GetBytes();
    }
}
