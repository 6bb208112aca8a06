namespace Server76.Logic.ESM.Raw
{
    using System;
    using System.Collections.Concurrent;

    /// <summary>
    /// Signature constants hold four-letter tags packed little-endian, as they appear in file data.
    /// </summary>
    public static class EsmSig
    {
        /// <summary>Signatures of the record-level containers.</summary>
        public const uint TES4 = 0x34534554;
        public const uint GRUP = 0x50555247;

        public const uint XXXX = 0x58585858;

        /// <summary>Common field signatures used by the file-level parser.</summary>
        public const uint EDID = 0x44494445;
        public const uint HEDR = 0x52444548;
        public const uint MAST = 0x5453414D;
        public const uint DATA = 0x41544144;
        public const uint CNAM = 0x4D414E43;
        public const uint SNAM = 0x4D414E53;

        /// <summary>
        /// These bits are tested against record header flags. For example, EsmNode.Compressed
        /// checks RecordFlagCompressed.
        /// </summary>
        public const uint RecordFlagMaster = 0x00000001;
        public const uint RecordFlagLocalized = 0x00000080;
        public const uint RecordFlagCompressed = 0x00040000;
        public const uint RecordFlagPersistent = 0x00000400;

        /// <summary>Signature as its four ASCII characters, or as hex when any byte is not printable.</summary>
        public static string ToText(uint s)
        {
            Span<byte> b = stackalloc byte[4];
            b[0] = (byte)s; b[1] = (byte)(s >> 8); b[2] = (byte)(s >> 16); b[3] = (byte)(s >> 24);
            // Non-printable signatures are formatted fresh on each call and are never pooled.
            for (int i = 0; i < 4; i++) if (b[i] < 0x20 || b[i] > 0x7E) return "0x" + s.ToString("X8");
            // Convert once per signature, not once per field.
            if (TextPool.TryGetValue(s, out var t)) return t;
            // If two threads race, GetOrAdd keeps one string, and both calls return that stored
            // one.
            return TextPool.GetOrAdd(s, System.Text.Encoding.ASCII.GetString(b));
        }

        static readonly ConcurrentDictionary<uint, string> TextPool = new ConcurrentDictionary<uint, string>();
    }
}
