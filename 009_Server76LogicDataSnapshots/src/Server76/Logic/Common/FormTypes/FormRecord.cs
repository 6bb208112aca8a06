namespace Server76.Logic.Common.FormTypes
{
    /// <summary>
    /// Container used for all loaded records
    /// </summary>
    public class FormRecord : FormHeader
    {
        /// <summary>
        /// Derivative of DataSize, contains all data for the record
        /// </summary>
        public byte[] RecordData { get; set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public FormRecord() { }
    }
}
