namespace Server76.Logic.ESM.Raw
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Parsed TES4 header of one plugin.
    /// </summary>
    public sealed class Tes4Header
    {
        public float Version;
        public uint NumRecords;
        public uint NextObjectId;
        public string Author;
        public string Description;

        /// <summary>Flags on the TES4 record itself: bit 0 ESM, bit 7 localized strings.</summary>
        public uint RecordFlags;
        /// <summary>
        /// This reads only the flag bit. Discover also treats any .esm extension as a master.
        /// </summary>
        public bool IsMaster => (RecordFlags & EsmSig.RecordFlagMaster) != 0;
        public bool Localized => (RecordFlags & EsmSig.RecordFlagLocalized) != 0;

        /// <summary>Master file names this plugin requires.</summary>
        public readonly List<string> Masters = new();
        /// <summary>DATA subrecord of every master, parallel to Masters.</summary>
        public readonly List<ulong> MasterSizes = new();
    }
}
