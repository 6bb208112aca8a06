using Server76.Logic.Common.FormTypes;

namespace Server76.Logic.Common.FormTypes
{
    /// <summary>
    /// SubRecord {0x49, 0x48, 0x45, 0x44 /* HEDR */}
    /// </summary>
    public class ESMHeader : TESForm
    {
        /// <summary>
        /// Float
        /// <para>Not "true" version</para>
        /// <para>Fallout4 / SkyrimSE = 1.00f</para>
        /// </summary>
        public float ESMVersion { get; set; }

        /// <summary>
        /// Number of records
        /// </summary>
        public uint RecordCount { get; set; }

        /// <summary>
        /// see also https://falloutck.uesp.net/wiki/0.94_-_TES4ModHeader
        /// </summary>
        public uint NextObjectID { get; set; }

        /// <summary>
        /// The author of the plugin
        /// </summary>
        public string? AuthorName { get; set; }
    }
}
