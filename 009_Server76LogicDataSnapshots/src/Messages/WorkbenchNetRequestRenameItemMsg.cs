/*
 * Serializes a rename request: a new name, then the 32-bit server handle of the item. The name is
 * read with ReadBitMsgStringWithLengthInfo and written with WriteString using UseU16 length info.
 * These two calls must stay paired, and the handle always follows the string.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.Snapshots.Utilities;
using System.Text;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkbenchNet_RequestRenameItemMsg)]
    public class WorkbenchNetRequestRenameItemMsg : BaseGameNetworkMessage
    {
        public string Name { get; set; }
        public uint ItemServerHandleId { get; set; }

        public WorkbenchNetRequestRenameItemMsg(BitStream reader) : base(reader) {
            Name = reader.ReadBitMsgStringWithLengthInfo();
            ItemServerHandleId = reader.ReadUInt32();
        }

        public WorkbenchNetRequestRenameItemMsg() {

        }
        public override byte[] GetBytes()
        {
            var bitStream = CreateStream();

            bitStream.WriteString(Name, true, BitStream.LengthInfoType.UseU16);
            bitStream.WriteUInt32(ItemServerHandleId);

            return bitStream.GetBytes();
        }
    }
}
