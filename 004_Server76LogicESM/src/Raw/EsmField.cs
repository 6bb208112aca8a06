/*
 * Pairs a record field's four-byte tag, packed little-endian into a uint, with its raw payload,
 * and turns the tag into text for display.
 */
namespace Server76.Logic.ESM.Raw
{
    using System;

    public readonly struct EsmField
    {
        /// <summary>Four-letter tag encoded little-endian.</summary>
        public readonly uint Type;

        /// <summary>Raw field payload.</summary>
        public readonly byte[] Data;

        public string Tag => EsmSig.ToText(Type);

        public override string ToString() => $"{Tag}[{Data.Length}]";
     
        public EsmField(uint type, byte[] data) { Type = type; this.Data = data; }
    }
}
