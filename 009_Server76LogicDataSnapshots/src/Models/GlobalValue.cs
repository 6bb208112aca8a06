/*
 * Pairs a form id with a float value, read and written as a 32-bit id followed by the float, in
 * the same order both ways.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Models
{
    public class GlobalValue : ObjectToStringBase
    {
        public uint FormID { get; set; }
        public float Value { get; set; }

        public GlobalValue() { }

        public GlobalValue(BitStream reader)
        {
            FormID = reader.ReadUInt32();
            Value = reader.ReadFloat();
        }
        public void WriteBytes(BitStream bs)
        {
            bs.WriteUInt32(FormID);
            bs.WriteFloat(Value);
        }
    }
}
