/*
 * The v2 status block, which holds a single response object rather than a list.
 */
namespace Server76.Logic.Data.WebMessages.Messages
{
    public class CMSV2Platform
    {
        public string message { get; set; }
        public int code { get; set; }
        public CMSV2Response response { get; set; }
    }
}
