using System;

namespace Server76.Logic.Data.WebMessages.Routing
{
    /// <summary>
    /// Marks a public method as the handler of every request whose path starts with URI and whose
    /// lowercase method equals Method. WebRoutingService scans for it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class Route : Attribute
    {
        public string URI { get; }
        public string Method { get; }

        public Route(string uri, string method)
        {
            URI = uri;
            Method = method;
        }
    }
}
