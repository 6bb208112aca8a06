/*
 * Carries one decoded packet sequence: its ack and sequence numbers, compression sizes,
 * components, timestamps, and both parsed and unprocessed messages. ToString and Report turn it
 * into text for logging.
 */
using System.Collections.Generic;
using System.Text;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;

namespace Server76.Logic.Data.Snapshots.Structs;

public class Sequence
{
    public string ErrorMessage { set; get; }
    public uint PacketSequenceNumber { set; get; } = 0;
    /// <summary>
    /// messageData starts null, unlike the list properties, which start empty, so any reader must
    /// check it for null first.
    /// </summary>
    public SequenceMessageData messageData { set; get; } = null;
    public bool ProcessedProperly { get; set; } = false;
    public byte AdditionalMessageFlags { set; get; } = 0;
    public uint MessageSequence { set; get; } = 0;
    public List<UnprocessedMessage> UnprocessedMessages { set; get; } = [];
    public List<BaseGameNetworkMessage> Messages { set; get; } = [];
    
    public int LastAck { get; set; } = 0;
    public uint AckBits { get; set; } = 0;
    public uint DeltaSequence { get; set; } = 0;
    public uint BaseSequence { get; set; } = 0;
    public int CompressedBodyMessageSizePreCompressionCheck { get; set; }
    public bool IsBodyCompressed { get; set; }
    public uint CompressedBodyMessageSize { get; set; }
    public uint UncompressedBodyMessageSize { get; set; } = 0;
    public ushort ComponentCount { get; set; } = 0;
    public uint Timestamp { get; set; } = 0;
    public byte[] ComponentData { get; set; } = null;
    public List<Component> Components { get; set; } = [];
    public uint ServerFrame { get; set; } = 0;
    public byte[] FullFragmentData { get; set; } = null;
    public bool IsOldMessage { get; set; } = false;
    public bool OnlyMessages { get; set; } = false;

    public long Id { set; get; } = 0;

    public override string ToString()
    {
        // ObjectToString.ToString builds the text from this instance's members, and Report embeds
        // that text.
        return ObjectToString.ToString(this);
    }
    
    /// <summary>
    /// Report puts a header before ToString's text that names the given type along with LastAck,
    /// DeltaSequence and BaseSequence. It ends with an end marker and two blank lines, so reports
    /// written one after another stay apart in one log.
    /// </summary>
    public string Report(string type)
    {
        StringBuilder report = new();
        report.AppendLine($"-SEQUENCE REPORT {type} - LastAck:{LastAck} Seq:{DeltaSequence} Base:{BaseSequence}");
        report.AppendLine(this.ToString());
        report.AppendLine("-SEQUENCE REPORT END-");
        report.AppendLine("");
        report.AppendLine("");

        return report.ToString();
    }
}
