using System.Collections.Generic;

namespace Server76.Logic.Data.WebMessages.Routing
{
    /// <summary>
    /// One parsed web request as WebRoutingService.CallRoute hands it to a route method.
    /// </summary>
    public class HTTPRequestPacket
    {
        /// <summary>Lowercase method name ("get", "post", ...).</summary>
        public string Method { get; set; }
        /// <summary>Remote address of the caller.</summary>
        public string Origin { get; set; }
        /// <summary>Lowercased request path without the query string.</summary>
        public string Url { get; set; }
        public Dictionary<string, string> Headers { get; set; } = new();
        public string Body { get; set; } = string.Empty;
        /// <summary>Query and form parameters.</summary>
        public Dictionary<string, string> Parameters { get; set; } = new();
        public uint RequestNumber { get; set; }
    }
}
