/*
 * Equip request whose payload layout is entirely that of BaseRequestEquipUnequipItemsMsg; this
 * class adds only its MessageTypeId.
 */
using System.Text;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestEquipItemsMsg)]
    public class RequestEquipItemsMsg : BaseRequestEquipUnequipItemsMsg {
        /// <summary>
        /// Reads nothing itself; any payload is consumed by the base constructor.
        /// </summary>
        public RequestEquipItemsMsg(BitStream reader) : base(reader) {
        }

        public RequestEquipItemsMsg() {
        }

        public override byte[] GetBytes() {
            return base.GetBytes();
        }
    }
}
