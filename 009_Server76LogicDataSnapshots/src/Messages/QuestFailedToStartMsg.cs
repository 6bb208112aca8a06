/*
 * Reports a quest that failed to start by its 32-bit id. Here QuestID is a public field rather
 * than a property, but it is read and written the same way.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.QuestFailedToStartMsg)]
    public class QuestFailedToStartMsg : BaseGameNetworkMessage
    {
        public uint QuestID;

        public QuestFailedToStartMsg(BitStream reader) : base(reader)
        {
            QuestID = reader.ReadUInt32();
        }

        public QuestFailedToStartMsg()
        {

        }

        public override byte[] GetBytes()
        {
            var stream = CreateStream();
            stream.WriteUInt32(QuestID);
            return stream.GetBytes();
        }
    }
}
