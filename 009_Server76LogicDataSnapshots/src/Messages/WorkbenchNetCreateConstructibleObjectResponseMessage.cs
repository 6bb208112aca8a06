/*
 * Serializes the result of a constructible-object creation as one enum value. Both the reader
 * constructor and GetBytes size it with GetBitSizeForMaxValue(3.0f, 23). If only one side's
 * arguments change, the two widths differ and the value decodes wrongly.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;
using System.Text;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkbenchNet_CreateConstructibleObjectResponseMessage)]
    public class WorkbenchNetCreateConstructibleObjectResponseMessage : BaseGameNetworkMessage
    {
        public CreateConstructibleObjectResponse Result { get; set; }

        public WorkbenchNetCreateConstructibleObjectResponseMessage(BitStream reader) : base(reader) {
            Result = reader.ReadEnum<CreateConstructibleObjectResponse>(Exponents.GetBitSizeForMaxValue(3.0f, 23));
        }

        public WorkbenchNetCreateConstructibleObjectResponseMessage() {

        }

        public override byte[] GetBytes()
        {
            var bitStream = CreateStream();

            bitStream.WriteEnum(Result, Exponents.GetBitSizeForMaxValue(3.0f, 23));

            return bitStream.GetBytes();
        }
    }
}
