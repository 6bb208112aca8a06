/*
 * Returns terminal evaluation results: a 32-bit terminal ref ID, a flag bit for extra menu items,
 * a 32-bit sequence number, then a 16-bit count of PackedResult entries. Each entry reads itself
 * in its own constructor and writes itself in WriteBytes, so the outer message only loops over the
 * list in both directions.
 */
using System.Collections.Generic;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.TerminalNet_ServerEvalResultsMessage)]
public class TerminalNetServerEvalResultsMessage : BaseGameNetworkMessage
{
    /// <summary>
    /// Fixed-layout entry of three 32-bit values, which its reader constructor and WriteBytes
    /// handle in the same order.
    /// </summary>
    public class PackedResult : ObjectToStringBase
    {
        public uint BaseTerminalId { get; set; }

        public uint BodyIndexAndMenuItemFlags { get; set; }

        public uint QuestInstanceId { get; set; }

        public PackedResult(BitStream reader)
        {
            BaseTerminalId = reader.ReadUInt32();
            BodyIndexAndMenuItemFlags = reader.ReadUInt32();
            QuestInstanceId = reader.ReadUInt32();
        }

        public PackedResult()
        {
        }

        public void WriteBytes(BitStream writer)
        {
            writer.WriteUInt32(BaseTerminalId);
            writer.WriteUInt32(BodyIndexAndMenuItemFlags);
            writer.WriteUInt32(QuestInstanceId);
        }
    }

    public uint TerminalRefId { get; set; }

    public bool HasExtraMenuItems { get; set; }

    public uint ExtraTextDataSequenceNumber { get; set; }

    /// <summary>
    /// Set only when decoding. GetBytes writes PackedResults.Count cast to ushort, so a list longer
    /// than 65535 would write a count that does not match the entries.
    /// </summary>
    public ushort PackedResultsCount { get; set; }

    public List<PackedResult> PackedResults { get; set; } = [];

    public TerminalNetServerEvalResultsMessage(BitStream reader)
        : base(reader)
    {
        TerminalRefId = reader.ReadUInt32();
        // A single bit between two 32-bit fields. The writer puts it in the same place so the
        // fields after it line up.
        HasExtraMenuItems = reader.ReadBit();
        ExtraTextDataSequenceNumber = reader.ReadUInt32();
        PackedResultsCount = reader.ReadUInt16();
        for (var i = 0; i < PackedResultsCount; i++)
        {
            PackedResults.Add(new PackedResult(reader));
        }
    }

    public TerminalNetServerEvalResultsMessage()
    {
    }

    public override byte[] GetBytes()
    {
        var message = CreateStream();
        message.WriteUInt32(TerminalRefId);
        message.WriteBit(HasExtraMenuItems);
        message.WriteUInt32(ExtraTextDataSequenceNumber);
        message.WriteUInt16((ushort)PackedResults.Count);
        foreach (var res in PackedResults)
        {
            // Entries are written in list order, the same order in which the reader adds them.
            res.WriteBytes(message);
        }

        return message.GetBytes();
    }
}
