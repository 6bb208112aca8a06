/*
 * Serializes a quest instance id and a shutdown reason, reading them in the constructor and
 * writing them in the same order in GetBytes.
 */
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;
using Server76.Common.Common;
using Server76.Common;
using System.Numerics;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.QuickplayWaitForQuestToExitMsg)]
    public class QuickplayWaitForQuestToExitMsg : BaseGameNetworkMessage {
        public uint QuestInstanceId { get; set; }
        public uint QuickplayShutdownReason { get; set; }

        public QuickplayWaitForQuestToExitMsg(BitStream reader) : base(reader) {
            QuestInstanceId = reader.ReadUInt32();
            // The reason is packed into a width computed by GetBitSizeForMaxValue rather than a
            // full 32 bits; the write in GetBytes uses the identical expression, so both sides
            // agree on how many bits the field takes.
            QuickplayShutdownReason = reader.ReadUInt(4f.GetBitSizeForMaxValue(23));
        }

        public QuickplayWaitForQuestToExitMsg() {
        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            w.WriteUInt32(QuestInstanceId);
            w.WriteUInt(QuickplayShutdownReason, 4f.GetBitSizeForMaxValue(23));
            return w.GetBytes();
        }
    }
}
