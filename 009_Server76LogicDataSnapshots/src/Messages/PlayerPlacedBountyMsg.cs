/*
 * Reports a bounty placed by a player: the benefactor id followed by the caps amount, both 32-bit
 * unsigned values read and written in that order.
 */
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PlayerPlacedBountyMsg)]
public class PlayerPlacedBountyMsg : BaseGameNetworkMessage
{
    public uint Benefactor { get; set; }
    public uint Caps { get; set; }

    public PlayerPlacedBountyMsg(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
        Benefactor = reader.ReadUInt32();
        Caps = reader.ReadUInt32();
    }

    public PlayerPlacedBountyMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        writer.WriteUInt32(Benefactor);
        writer.WriteUInt32(Caps);
        return writer.GetBytes();
    }
}
