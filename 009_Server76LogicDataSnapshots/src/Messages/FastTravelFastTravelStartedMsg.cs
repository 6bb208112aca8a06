/*
 * Announces that fast travel has started, carrying one 32-bit server time value that is read after
 * the base header and written back alone.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.FastTravel_FastTravelStartedMsg)]
public class FastTravelFastTravelStartedMsg : BaseGameNetworkMessage
{
    // m_serverTimeMS - UInt32
    public uint serverTimeMS { get; set; }

    public FastTravelFastTravelStartedMsg(BitStream reader)
        : base(reader)
    {
        serverTimeMS = reader.ReadUInt32();
    }

    public FastTravelFastTravelStartedMsg() { }

    public override byte[] GetBytes()
    {
        BitStream writer = CreateStream();
        writer.WriteUInt32(serverTimeMS);
        return writer.GetBytes();
    }
}
