/*
 * Asks for info on two actor references to be dumped to a log, along with a reason string. The
 * reason is read as a C string and written with 64 as the second argument to WriteCString. The two
 * 32-bit reference IDs follow it.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DumpActorInfoToLog)]
public class DumpActorInfoToLog : BaseGameNetworkMessage
{
    // m_logReason
    public string m_logReason { get; set; }

    // m_actorRefID1
    public uint ActorRefID1 { get; set; }

    // m_actorRefID2
    public uint ActorRefID2 { get; set; }

    public DumpActorInfoToLog(BitStream reader)
        : base(reader)
    {
        m_logReason = reader.ReadCString();
        ActorRefID1 = reader.ReadUInt32();
        ActorRefID2 = reader.ReadUInt32();
    }

    public DumpActorInfoToLog() { }

    public override byte[] GetBytes()
    {
        BitStream writer = CreateStream();
        writer.WriteCString(m_logReason, 64);
        writer.WriteUInt32(ActorRefID1);
        writer.WriteUInt32(ActorRefID2);
        return writer.GetBytes();
    }
}
