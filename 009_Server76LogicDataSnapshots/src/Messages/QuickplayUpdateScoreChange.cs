/*
 * Converts a quickplay score-change message between a bit stream and typed properties: two scores,
 * a source id, a target id and a message form.
 */
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;
using Server76.Common.Common;
using Server76.Common;
using System.Numerics;
using Server76.Logic.Data.Snapshots.Messages;
using System.Reflection.Emit;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.QuickplayUpdateScoreChange)]
    public class QuickplayUpdateScoreChange : BaseGameNetworkMessage {
        public uint Score1 { get; set; }
        public uint Score2 { get; set; }
        public ulong SourceId { get; set; }
        public ulong TargetId { get; set; }
        public MessagesForms Message { get; set; }

        /// <summary>
        /// The base constructor consumes the reader first, so these fields are read from wherever
        /// it leaves off, in the exact order GetBytes writes them.
        /// </summary>
        public QuickplayUpdateScoreChange(BitStream reader) : base(reader) {
            Score1 = reader.ReadUInt32();
            Score2 = reader.ReadUInt32();
            SourceId = reader.ReadUInt64(false);
            TargetId = reader.ReadUInt64(false);
            Message = reader.ReadMessage();
        }

        public QuickplayUpdateScoreChange() {
        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            w.WriteUInt32(Score1);
            w.WriteUInt32(Score2);
            w.WriteUInt64(SourceId);
            w.WriteUInt64(TargetId);
            // Message goes last through the WriteMessage/ReadMessage pair, matching the read side.
            w.WriteMessage(Message);
            return w.GetBytes();
        }
    }
}
