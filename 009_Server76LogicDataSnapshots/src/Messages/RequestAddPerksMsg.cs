/*
 * Carries two perk ids with different encodings: the first as a plain UInt32, the second through
 * the ReadPerkIndex/WritePerkIndex helper pair.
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
    [MessageTypeId(MessageType.RequestAddPerksMsg)]
    public class RequestAddPerksMsg : BaseGameNetworkMessage {
        public uint PerkFormID { get; set; }
        public uint SecondPerkFormID { get; set; }

        public RequestAddPerksMsg(BitStream reader) : base(reader) {
            PerkFormID = reader.ReadUInt32();
            // GetBytes writes this field with WritePerkIndex to mirror ReadPerkIndex; the two perk
            // fields are not interchangeable in position or encoding.
            SecondPerkFormID = reader.ReadPerkIndex();
        }

        public RequestAddPerksMsg() {
        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            w.WriteUInt32(PerkFormID);
            w.WritePerkIndex(SecondPerkFormID);
            return w.GetBytes();
        }
    }
}
