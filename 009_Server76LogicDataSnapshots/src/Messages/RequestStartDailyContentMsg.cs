/*
 * Carries one quest value typed as Quests. It is encoded through the BitStream ReadQuest and
 * WriteQuest helpers rather than as a raw uint.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestStartDailyContentMsg)]
    public class RequestStartDailyContentMsg : BaseGameNetworkMessage
    {
        public Quests QuestFormID { get; set; }

        public RequestStartDailyContentMsg(BitStream reader) : base(reader)
        {
            // The Quests helpers own the encoding, so the constructor and GetBytes must keep using
            // them as a pair for round trips to hold.
            QuestFormID = reader.ReadQuest();
        }
        
        public RequestStartDailyContentMsg() { }
        
        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            
            writer.WriteQuest(QuestFormID);
            
            return writer.GetBytes();
        }
    }
}
