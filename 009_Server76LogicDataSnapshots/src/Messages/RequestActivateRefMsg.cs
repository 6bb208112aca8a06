/*
 * Serializes an activation request: a target object id, a choice index byte and a force flag,
 * handled in the same order by the reading constructor and GetBytes.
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
    [MessageTypeId(MessageType.RequestActivateRefMsg)]
    public class RequestActivateRefMsg : BaseGameNetworkMessage {
        public uint targetObjectEID { get; set; }
        public byte choiceIndex { get; set; }
        public bool forceActivation { get; set; }

        public RequestActivateRefMsg(BitStream reader) : base(reader) {
            targetObjectEID = reader.ReadUInt32();
            choiceIndex = reader.ReadByte();
            // The flag is a single bit via ReadBit/WriteBit and comes after choiceIndex on both
            // sides; reordering only one side would shift every later bit.
            forceActivation = reader.ReadBit();
        }

        public RequestActivateRefMsg() {
        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            w.WriteUInt32(targetObjectEID);
            w.WriteByte(choiceIndex);
            w.WriteBit(forceActivation);
            return w.GetBytes();
        }
    }
}
