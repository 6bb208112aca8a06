/*
 * Reads and writes a camp-placed-on-load workshop message: a byte-valued code and a quick-camp
 * flag that follow the base message fields in a bit stream.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using System.Text;

namespace Server76.Logic.Data.Snapshots.Messages
{
    public class WorkshopNetworkCampPlacedOnLoadMessage : BaseGameNetworkMessage
    {
        public byte WorkshopCodes { get; set; }
        public bool IsQuickCamp { get; set; }

        public WorkshopNetworkCampPlacedOnLoadMessage(BitStream reader) : base(reader) {
            // The same bit width is passed here and in GetBytes, so a change to one must be
            // matched in the other.
            WorkshopCodes = reader.ReadByte(Exponents.GetBitSizeForMaxValue(byte.MaxValue, 23));
            IsQuickCamp = reader.ReadBit();
        }

        public WorkshopNetworkCampPlacedOnLoadMessage()
        {

        }

        public override byte[] GetBytes()
        {
            var bitStream = CreateStream();

            bitStream.WriteByte(WorkshopCodes, Exponents.GetBitSizeForMaxValue(byte.MaxValue, 23));
            bitStream.WriteBit(IsQuickCamp);

            return bitStream.GetBytes();
        }
    }
}
