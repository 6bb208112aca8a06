/*
 * Carries one perk card index, read with ReadPerkCardIndex and written with WritePerkCardIndex;
 * the payload layout is the same as RequestBabylonRedeemFoilCardMsg, and the two classes differ in
 * their MessageTypeId attribute.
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
    [MessageTypeId(MessageType.RequestBabylonRedeemCardMsg)]
    public class RequestBabylonRedeemCardMsg : BaseGameNetworkMessage {
        public uint PerkCardIndex { get; set; }

        public RequestBabylonRedeemCardMsg(BitStream reader) : base(reader) {
            PerkCardIndex = reader.ReadPerkCardIndex();
        }

        /// <summary>
        /// Leaves PerkCardIndex at zero until a sender sets it.
        /// </summary>
        public RequestBabylonRedeemCardMsg() {
        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            w.WritePerkCardIndex(PerkCardIndex);
            return w.GetBytes();
        }
    }
}
