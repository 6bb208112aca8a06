/*
 * Has no fields of its own. Both constructors and GetBytes defer entirely to
 * BaseRequestEquipUnequipItemsMsg, so its wire layout is whatever that base class defines.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestUnequipItemsMsg)]
    public class RequestUnequipItemsMsg: BaseRequestEquipUnequipItemsMsg
    {
        public RequestUnequipItemsMsg(BitStream reader) : base(reader)
        {
        }

        public RequestUnequipItemsMsg()
        {
        }

        public override byte[] GetBytes() => base.GetBytes();
    }
}
