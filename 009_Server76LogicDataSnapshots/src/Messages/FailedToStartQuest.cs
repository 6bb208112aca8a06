/*
 * Reports why a quest failed to start for a player target. It carries the quest and keyword form
 * IDs, alias failure details, a timeout flag, a create-failure reason, a visited flag and the
 * stopped node ID. Most fields are 32-bit values, but the two reason codes are packed into widths
 * from Exponents.GetBitSizeForMaxValue, and the two flags take one bit each. The reading
 * constructor and GetBytes must keep the same order and widths, since nothing on the wire marks
 * where a field ends.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.FailedToStartQuest)]
public class FailedToStartQuest : BaseGameNetworkMessage
{
    // m_playerTarget
    public uint PlayerTarget { get; set; }

    // m_questID (FormID)
    public uint QuestId { get; set; }

    // m_keywordID (FormID)
    public uint KeywordId { get; set; }

    // m_aliasFailID
    public uint AliasFailId { get; set; }

    // m_aliasRejectEntityID
    public uint AliasRejectEntityId { get; set; }

    // m_failedDueFillAliasMatchID
    public uint FailedDueFillAliasMatchId { get; set; }

    // m_aliasFailReasonType: UInt<19, 23, ...>
    // Enum type: alias_fail_reason (exps[23])
    public uint AliasFailReasonType { get; set; }

    // m_failedDueToTimeOut
    public bool FailedDueToTimeOut { get; set; }

    // m_questFailedToCreateReason: UInt<9, 23, ...>
    // Enum type: quest_failed_to_create_reason (exps[23])
    public uint QuestFailedToCreateReason { get; set; }

    // m_visited
    public bool Visited { get; set; }

    // m_stoppedNodeId
    public uint StoppedNodeId { get; set; }

    public FailedToStartQuest(BitStream reader)
        : base(reader)
    {
        PlayerTarget = reader.ReadUInt32();
        QuestId = reader.ReadUInt32();
        KeywordId = reader.ReadUInt32();
        AliasFailId = reader.ReadUInt32();
        AliasRejectEntityId = reader.ReadUInt32();
        FailedDueFillAliasMatchId = reader.ReadUInt32();
        // The reason codes are kept as raw uint, and their values must fit the width from
        // GetBitSizeForMaxValue, the same call GetBytes makes.
        AliasFailReasonType = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(19.0f, 23));
        FailedDueToTimeOut = (bool)reader.ReadBit();
        QuestFailedToCreateReason = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(9.0f, 23));
        Visited = (bool)reader.ReadBit();
        StoppedNodeId = reader.ReadUInt32();
    }

    public FailedToStartQuest() { }

    public override byte[] GetBytes()
    {
        BitStream writer = CreateStream();
        writer.WriteUInt32(PlayerTarget);
        writer.WriteUInt32(QuestId);
        writer.WriteUInt32(KeywordId);
        writer.WriteUInt32(AliasFailId);
        writer.WriteUInt32(AliasRejectEntityId);
        writer.WriteUInt32(FailedDueFillAliasMatchId);
        // These widths repeat the reading constructor's calls with the same arguments (19.0f or
        // 9.0f, with 23), so change both sides together.
        writer.WriteUInt(AliasFailReasonType, Exponents.GetBitSizeForMaxValue(19.0f, 23));
        writer.WriteBit(FailedDueToTimeOut);
        writer.WriteUInt(QuestFailedToCreateReason, Exponents.GetBitSizeForMaxValue(9.0f, 23));
        writer.WriteBit(Visited);
        writer.WriteUInt32(StoppedNodeId);
        return writer.GetBytes();
    }
}
