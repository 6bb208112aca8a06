/*
 * Carries twelve signed 64-bit stats, read and written in index order 0 to 11, with no count on
 * the wire.
 */
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

public class StatRecapMessage : BaseGameNetworkMessage
{
    /// <summary>
    /// Must hold at least 12 entries when sent: a shorter array throws, and entries after index 11
    /// are not written.
    /// </summary>
    public long[] arStats { get; set; } = new long[12];

    public StatRecapMessage(BitStream reader)
        : base(reader)
    {
        for (var i = 0; i < 12; i++)
        {
            arStats[i] = reader.ReadInt64();
        }
    }

    public StatRecapMessage()
    {
    }

    public override byte[] GetBytes()
    {
        var message = CreateStream();
        for (var i = 0; i < 12; i++)
        {
            message.WriteInt64(arStats[i]);
        }

        return message.GetBytes();
    }
}
