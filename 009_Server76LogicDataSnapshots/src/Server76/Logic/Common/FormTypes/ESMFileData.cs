namespace Server76.Logic.Common.FormTypes
{
    /// <summary>
    /// Data derived from reading the content of a single .esm file.
    /// </summary>
    public class ESMFileData
    {
        /// <summary>
        /// The name of the esm
        /// </summary>
        public string? FileName { get; set; }

        /// <summary>
        /// The type of the esm
        /// </summary>
        public string? FileType { get; set; }
    }
}
