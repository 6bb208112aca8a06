/*
 * Wraps one subrecord's raw bytes in a reader so decoding code can pull typed values in sequence,
 * keeping the field's signature, declared length and the signature of the record that holds it.
 * BaseFormComponent carries a signature, while its offset and length are marked to be left out of
 * serialized output.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using Server76.Common.Storage;

namespace Server76.Logic.ESM.ESMProcessor
{
    public class BaseFormComponent
    {
        [IgnoreDataMember]
        [JsonIgnore]
        [Ignore]
        public long Offset { get; set; }

        public string Signature { get; set; }

        [IgnoreDataMember]
        [JsonIgnore]
        [Ignore]
        public uint Length { get; set; }
    }

    public class FieldData
    {
        public FieldData(string signature, int length, byte[] bytes, string parentSignature)
        {
            Signature = signature;
            Length = length;
            // The stream starts at position zero over just these bytes, so every read is relative
            // to the start of the field.
            Reader = new BinaryReader(new MemoryStream(bytes));
            ParentSignature = parentSignature;
        }

        public string Signature { get; }

        public int Length { get; }

        public BinaryReader Reader { get; }

        public string ParentSignature { get; }

        public void Check()
        {
            var expectedOffset = Reader.BaseStream.Position;
            var actualOffset = Length;
        }

        public override string ToString()
        {
            return $"{Signature} {ParentSignature} {Length}";
        }
    }
}
