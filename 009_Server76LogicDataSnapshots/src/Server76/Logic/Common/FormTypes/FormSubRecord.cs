namespace Server76.Logic.Common.FormTypes
{
    /// <summary>
    /// Sub record of a form record
    /// </summary>
    public class FormSubRecord
    {
        /// <summary>
        /// Four char hex value. We should presume there is a 4 characters (32 bit) limit. Do NOT assume a null termination in the array
        /// </summary>
        public string? Signature { get; set; }

        /// <summary>
        /// The size of the Data, uint
        /// </summary>
        public uint DataSize { get; set; }

        /// <summary>
        /// Derived from DataSize
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// default constructor
        /// </summary>
        public FormSubRecord() { }
    }
}
