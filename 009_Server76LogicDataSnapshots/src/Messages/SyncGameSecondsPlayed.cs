/*
 * Carries one float of game seconds played, written and read back with the BitStream float
 * helpers.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.SyncGameSecondsPlayed)]
public class SyncGameSecondsPlayed : BaseGameNetworkMessage
{
    public float Seconds { get; set; }

    public SyncGameSecondsPlayed(BitStream reader)
        : base(reader)
    {
        Seconds = reader.ReadFloat();
    }

    public SyncGameSecondsPlayed()
    {
    }

    public override byte[] GetBytes()
    {
        var message = CreateStream();
        message.WriteFloat(Seconds);
        return message.GetBytes();
    }
}
