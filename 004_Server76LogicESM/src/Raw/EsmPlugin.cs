namespace Server76.Logic.ESM.Raw
{
    /// <summary>A plugin file found in a data folder.</summary>
    public sealed class EsmPlugin
    {
        /// <summary>
        /// Header is null when the header could not be read. IsMaster is also true for any .esm
        /// file.
        /// </summary>
        public string Path;
        public string Name;
        public bool IsMaster;
        public long Size;
        public Tes4Header Header;
    }
}
