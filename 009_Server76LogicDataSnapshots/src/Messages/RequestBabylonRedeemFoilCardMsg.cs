/*
 * Carries one perk card index through the ReadPerkCardIndex/WritePerkCardIndex pair; its layout
 * matches RequestBabylonRedeemCardMsg, with a different MessageTypeId.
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
    [MessageTypeId(MessageType.RequestBabylonRedeemFoilCardMsg)]
    public class RequestBabylonRedeemFoilCardMsg : BaseGameNetworkMessage {
        public uint PerkCardIndex { get; set; }

        public RequestBabylonRedeemFoilCardMsg(BitStream reader) : base(reader) {
            // Only the base part precedes this field, so the index is the whole payload after it;
            // GetBytes writes nothing else.
            PerkCardIndex = reader.ReadPerkCardIndex();
        }

        public RequestBabylonRedeemFoilCardMsg() {
        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            w.WritePerkCardIndex(PerkCardIndex);
            return w.GetBytes();
        }
    }
}
