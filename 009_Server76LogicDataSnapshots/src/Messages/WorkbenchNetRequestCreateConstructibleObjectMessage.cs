/*
 * Serializes a create-or-repair request for a constructible object. The reader constructor
 * consumes the fields in the same order GetBytes writes them: object index, instance level, item
 * id, then a single repair bit.
 */
using Server76.Logic.Common.BitStream;
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkbenchNet_RequestCreateConstructibleObjectMessage)]
    public class WorkbenchNetRequestCreateConstructibleObjectMessage : BaseGameNetworkMessage
    {
        public uint ConstructibleObject_FormID { get; set; }
        public ushort ItemInstanceLevel { get; set; }
        public uint ItemId { get; set; }
        public bool Repair { get; set; }

        public WorkbenchNetRequestCreateConstructibleObjectMessage(BitStream reader) : base(reader) {
            // The form id uses the dedicated constructible-object index codec rather than a plain
            // 32-bit read. Its size on the wire therefore depends on that codec and not on the
            // uint type, and WriteConstructibleObjectIndex must stay its partner.
            ConstructibleObject_FormID = reader.ReadConstructibleObjectIndex();
            ItemInstanceLevel = reader.ReadUInt16();
            ItemId = reader.ReadUInt32();
            Repair = reader.ReadBit();
        }

        public WorkbenchNetRequestCreateConstructibleObjectMessage()
        {

        }
        public override byte[] GetBytes()
        {
            var bitStream = CreateStream();

            bitStream.WriteConstructibleObjectIndex(ConstructibleObject_FormID);
            bitStream.WriteUInt16(ItemInstanceLevel);
            bitStream.WriteUInt32(ItemId);
            bitStream.WriteBit(Repair);

            return bitStream.GetBytes();
        }
    }
}
