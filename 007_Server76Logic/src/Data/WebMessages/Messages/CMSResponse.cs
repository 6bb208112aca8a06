/*
 * One v1 message entry, in which content holds the inner payload as already-serialized JSON text.
 */
namespace Server76.Logic.Data.WebMessages.Messages
{
    public class CMSResponse
    {
        public string lang { get; set; }
        public string cauthor { get; set; }
        public string content { get; set; }
        public string ctime { get; set; }
        public int message_id { get; set; }
        public int platform_id { get; set; }
        public int product_id { get; set; }
        /// <summary>
        /// The @ prefix lets the C# keyword serve as the property name public; CMS always sets it
        /// to 1.
        /// </summary>
        public int @public { get; set; }
        public string title { get; set; }
        public int type_id { get; set; }
        public string uauthor { get; set; }
        public string utime { get; set; }
        public string version { get; set; }
    }
}
