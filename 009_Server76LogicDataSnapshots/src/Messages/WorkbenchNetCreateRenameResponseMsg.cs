/*
 * Serializes a workbench rename outcome as one enum value. The reader constructor and GetBytes
 * both size it with GetBitSizeForMaxValue(4.0f, 23), so changing either call alone misaligns every
 * bit that follows.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;
using System.Text;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkbenchNet_CreateRenameResponseMsg)]
    public class WorkbenchNetCreateRenameResponseMsg : BaseGameNetworkMessage
    {
        public WorkbenchRenameItemResponse ResultType { get; set; }

        public WorkbenchNetCreateRenameResponseMsg(BitStream reader) : base(reader) {
            ResultType = reader.ReadEnum<WorkbenchRenameItemResponse>(Exponents.GetBitSizeForMaxValue(4.0f, 23));
        }

        /// <summary>
        /// Leaves ResultType at its default so a reply can be filled in before calling GetBytes.
        /// </summary>
        public WorkbenchNetCreateRenameResponseMsg(){ 

        }
        public override byte[] GetBytes()
        {
            var bitStream = CreateStream();

            bitStream.WriteEnum(ResultType, Exponents.GetBitSizeForMaxValue(4.0f, 23));

            return bitStream.GetBytes();
        }
    }
}
