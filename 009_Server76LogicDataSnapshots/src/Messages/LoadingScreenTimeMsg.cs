/*
 * Carries a single 32-bit server time value, serverTimeMS, which is read and written as the whole
 * payload.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;


namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.LoadingScreenTimeMsg)]
public class LoadingScreenTimeMsg : BaseGameNetworkMessage
{
    /// <summary>
    /// As a uint it holds up to 4294967295, which as milliseconds covers about 49.7 days.
    /// </summary>
    public uint serverTimeMS { get; set; }

    public LoadingScreenTimeMsg(BitStream reader) : base(reader)
    {
        serverTimeMS = reader.ReadUInt32();
    }

    public LoadingScreenTimeMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();

        writer.WriteUInt32(serverTimeMS);

        return writer.GetBytes();
    }
}
