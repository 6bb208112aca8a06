using System.Collections.Generic;

namespace Server76.Logic.Data.WebMessages.Routing
{
    /// <summary>
    /// What a route method answers: the body text, its mime type (JSON when empty), the status
    /// code and extra response headers.
    /// </summary>
    public class HTTPResponsePacket
    {
        public string Response { get; set; }
        public string MimeType { get; set; }
        public int StatusCode { get; set; } = 200;
        public Dictionary<string, string> Headers { get; set; }

        public HTTPResponsePacket()
        {
        }

        public HTTPResponsePacket(string response)
        {
            Response = response;
        }
    }
}
