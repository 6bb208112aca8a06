/*
 * Reads a subrecord header of a four-character signature followed by a 16-bit length.
 */
using System.IO;
using Server76.Logic.Services.ServiceClasses.ESMProcessor.Extensions;

namespace Server76.Logic.ESM.ESMProcessor
{
    public class RecordField
    {
        public string Signature { get; set; }
        public ushort Length { get; set; }//UInt16
        public int ExtendedLength { get; set; } //UInt32

        public RecordField(BinaryReader reader)
        {
            Signature = reader.ReadString(4);
            Length = reader.ReadUInt16();
            // For the XXXX marker a 32-bit length follows the 16-bit one, ten header bytes in all,
            // and Length is reset to zero.
            if (Signature == "XXXX")
            {
                ExtendedLength = (int)reader.ReadUInt32();
                Length = 0;
            }
        }
    }
}
