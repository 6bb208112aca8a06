/*
 * Pairs a text-variable id with a float value, read and written as a 32-bit id followed by the
 * float, in the same order both ways.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Models
{
    public class TextVarVal : ObjectToStringBase
    {
        public uint Id { get; set; }
        public float Value { get; set; }
        public TextVarVal() { }
        public TextVarVal(BitStream reader)
        {
            Id = reader.ReadUInt32();
            Value = reader.ReadFloat();
        }
        public void WriteBytes(BitStream bs)
        {
            bs.WriteUInt32(Id);
            bs.WriteFloat(Value);
        }
    }
}
