/*
 * Reports one player killing another, carrying the murderer and victim ids as 32-bit values. The
 * murderer comes first on the wire, so swapping the order would reverse the roles.
 */
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PlayerMurderMsg)]
public class PlayerMurderMsg : BaseGameNetworkMessage
{
    public uint Murderer { get; set; }
    public uint Victim { get; set; }

    public PlayerMurderMsg(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
        Murderer = reader.ReadUInt32();
        Victim = reader.ReadUInt32();
    }

    public PlayerMurderMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        writer.WriteUInt32(Murderer);
        writer.WriteUInt32(Victim);
        return writer.GetBytes();
    }
}
