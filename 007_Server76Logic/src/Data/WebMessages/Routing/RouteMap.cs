using System;

namespace Server76.Logic.Data.WebMessages.Routing
{
    /// <summary>
    /// One scanned route. A struct, so a lookup that finds nothing yields a default with a null URI.
    /// </summary>
    public struct RouteMap
    {
        public string URI;
        public string Method;
        public Func<HTTPRequestPacket, HTTPResponsePacket> MethodReference;
    }
}
