/*
 * Enables or disables an event type for a server, carrying event flags and the sender ID. The wire
 * order is server ID, event type, flags, the one-bit Enable flag, then sender ID, and both the
 * reading constructor and GetBytes follow it.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.EnableEventMsg)]
public class EnableEventMsg : BaseGameNetworkMessage
{
    public uint ServerID { get; set; }
    public uint EventType { get; set; }
    public uint EventFlags { get; set; }
    public bool Enable { get; set; }
    public uint SenderID { get; set; }

    public EnableEventMsg(BitStream reader)
        : base(reader)
    {
        ServerID = reader.ReadUInt32();
        EventType = reader.ReadUInt32();
        EventFlags = reader.ReadUInt32();
        Enable = (bool)reader.ReadBit();
        SenderID = reader.ReadUInt32();
    }

    public EnableEventMsg() { }

    /// <summary>
    /// Parameter order differs from wire order: senderID comes before enable here, but Enable is
    /// written before SenderID.
    /// </summary>
    public EnableEventMsg(
        uint serverID,
        uint eventType,
        uint eventFlags,
        uint senderID,
        bool enable
    )
    {
        ServerID = serverID;
        EventType = eventType;
        EventFlags = eventFlags;
        Enable = enable;
        SenderID = senderID;
    }

    public override byte[] GetBytes()
    {
        BitStream writer = CreateStream();
        writer.WriteUInt32(ServerID);
        writer.WriteUInt32(EventType);
        writer.WriteUInt32(EventFlags);
        writer.WriteBit(Enable);
        writer.WriteUInt32(SenderID);
        return writer.GetBytes();
    }
}
