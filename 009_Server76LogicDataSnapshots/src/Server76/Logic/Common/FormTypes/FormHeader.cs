namespace Server76.Logic.Common.FormTypes
{
    /// <summary>
    /// This generic object is used by every record type
    /// </summary>
    public class FormHeader
    {
        /// <summary>
        /// Four char hex value. We should presume there is a 4 characters (32 bit) limit. Do NOT assume a null termination in the array
        /// </summary>
        public string? Signature { get; set; }

        /// <summary>
        /// The size of the data, uint (minus header size)
        /// </summary>
        public uint DataSize { get; set; }

        /// <summary>
        /// uint
        /// </summary>
        public uint RecordFlags { get; set; }

        /// <summary>
        /// FormID: uint
        /// </summary>
        public uint FormID { get; set; }

        /// <summary>
        /// VersionControlInfo1: uint
        /// <para>https://en.uesp.net/wiki/Skyrim_Mod:Mod_File_Format#Deleted_Records</para>
        /// </summary>
        public uint VersionControlInfo1 { get; set; }

        /// <summary>
        /// FormVersion: ushort
        /// </summary>
        public ushort FormVersion { get; set; }

        /// <summary>
        /// VersionControlInfo2: ushort
        /// <para>https://en.uesp.net/wiki/Skyrim_Mod:Mod_File_Format#Deleted_Records</para>
        /// </summary>
        public ushort VersionControlInfo2 { get; set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public FormHeader() { }
    }
}
