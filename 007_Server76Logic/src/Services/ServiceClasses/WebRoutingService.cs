/*
 * Turns raw request text into routed handler calls. Init builds the handler objects and Scan adds
 * a routeMap entry for each public method that carries a Route attribute. ParseURL splits a raw
 * message into method, path, parameters, body and headers. CallRoute picks the entry whose method
 * matches exactly and whose URI is the longest prefix of the lowercased path, then invokes it.
 * Init must run before CallRoute, because routeMap is only created there and Dispose sets it back
 * to null.
 */
using Server76.Logic.Common;
using Server76.Logic.Data;
using Server76.Logic.Data.WebMessages.Messages;
using Server76.Logic.Data.WebMessages.Routing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Server76.Logic.Services.ServiceClasses
{
    class WebRoutingService : ServiceBase
    {
        /// <summary>
        /// The same instance is also placed in messageRouteHandlers, so its routes and this
        /// property share one object.
        /// </summary>
        public Systems Systems { get; private set; }

        private List<RouteMap> routeMap;
        private object[] messageRouteHandlers;

        /// <summary>
        /// Static, so it is shared across instances; only a request that found a route sets it.
        /// </summary>
        public static string LastCall { get; private set; }

        /// <summary>
        /// All three are fixed JSON replies; EmptyFailResponse is what CallRoute returns when no
        /// route matches.
        /// </summary>
        public static readonly string EmptyOkResponse   = "{\"platform\": {\"message\": \"success\", \"code\": 2000, \"response\": \"\" } }";
        public static readonly string EmptyOkMessage    = "{\"platform\": {\"message\": \"success\", \"code\": 2000 } }";
        public static readonly string EmptyFailResponse = "{\"platform\": {\"message\": \"failed\", \"code\": 2000, \"response\": \"\" } }";

        public WebRoutingService()
        {

        }

        public override void Init()
        {
            routeMap = new List<RouteMap>();
            Systems = new Systems();

            // Routes are added in this order, and the sort in CallRoute keeps that order among
            // equal lengths, so a handler listed earlier wins a tie.
            messageRouteHandlers = new object[]
            {
                new Mods(),
                new Character(),
                new Login(),
                new Matchmaking(),
                new MTX(),
                new Social(),
                Systems,
                new API(),
                new DevUIWeb(),
                new Seasons(),
                new WorldSettings(),
                new Worlds(),
                new CMS(),
                new Lobby(),
                new ServerAuth(),
                new AccountImportRoutes(),
                new NodeControl()
            };

            foreach(var item in messageRouteHandlers)
            {
                Scan(item);
            }
        }

        public override void Dispose()
        {
            base.Dispose();

            // Explicit unreferencing.
            if (messageRouteHandlers != null)
            {
                for (int i = 0; i < messageRouteHandlers.Length; i++)
                    messageRouteHandlers[i] = null;
            }
            Systems = null;
            messageRouteHandlers = null;
            routeMap = null;
        }

        public HTTPResponsePacket CallRoute(string origin, string protocol, string method, string url, Dictionary<string, string> headers, string body, Dictionary<string, string> parameters, uint requestNumber)
        {
            Logging.Write(LogLevel.WebTrace, "HTTP {0} Call from {1}: {2}, URI: {3}", protocol, origin, method, url);

            // The account API is handled first, then the loopback mount (/{port}/...) is stripped.
            if (url.Split('?')[0].TrimEnd('/') == "/api/accounts" ||
                url.StartsWith("/api/accounts/", StringComparison.OrdinalIgnoreCase))
                return Management.AccountApi.Handle(method, url, headers, body);

            // Scan stores route URIs lowercased, so the request path must be lowercased too for
            // the prefix match to work.
            url = url.ToLower();

            // With port 8080, "/8080/mods/get" becomes "/mods/get"; a bare "/8080" has no trailing
            // slash and is left as it is.
            string loopbackPrefix = "/" + Settings.Instance.LocalHttpPort;
            if (url.StartsWith(loopbackPrefix + "/", StringComparison.Ordinal))
                url = url.Substring(loopbackPrefix.Length);

            // Matching is by prefix, longest first: with routes "/mods" and "/mods/get", the path
            // "/mods/get/123" goes to "/mods/get".
            var mappings = routeMap
                .Where(item => item.Method == method && url.StartsWith(item.URI))
                .OrderByDescending(item => item.URI.Length)
                .ToList();

            var foundMapping = mappings.FirstOrDefault();
            // Only an exact tie in length between the two best matches is logged; the first one is
            // still used.
            if(mappings.Count > 1)
            {
                if(mappings[0].URI.Length == mappings[1].URI.Length)
                {
                    Logging.Write(LogLevel.Warning, "HTTP - WARNING - URI has multiple routes! {0}, picking first.", url);
                }
            }

            // A null URI here means no mapping matched the method and path.
            if (foundMapping.URI != null)
            {
                var response = foundMapping.MethodReference(new HTTPRequestPacket
                {
                    Method = method,
                    Origin = origin,
                    Url = url,
                    Headers = headers,
                    Body = body.Trim(),
                    Parameters = parameters,
                    RequestNumber = requestNumber
                });

                // Set after the handler returns; a handler exception is already turned into an
                // empty response inside the delegate, so this still runs.
                LastCall = $"{protocol}{url} ({method})";

                return response;
            }
            else
            {
                Logging.Write(LogLevel.Warning, "HTTP - Could not find any route mapping for {0}:{1}", method, url);
                return new HTTPResponsePacket(EmptyFailResponse);
            }
        }

        private void Scan(object classReference)
        {
            Logging.Write(LogLevel.WebTrace, "HTTP Scanning class {0} for URL routes", classReference.GetType().Name);
            // GetMethods returns only public methods, so a non-public method with a Route
            // attribute is never mapped.
            foreach (MethodInfo method in classReference.GetType().GetMethods())
            {
                Route attr = method.GetCustomAttribute<Route>(inherit: false);
                if (attr == null)
                    continue;

                // Lowercased so that it compares against the lowercased request url. ParseURL cuts
                // the query off, so a trailing '?' is dropped to let the prefix match, and with it
                // the slash before it: "/mods/get/?" also matches "/mods/get".
                routeMap.Add(new RouteMap
                {
                    URI = attr.URI.ToLower().TrimEnd('?').TrimEnd('/'),
                    Method = attr.Method,
                    MethodReference = delegate (HTTPRequestPacket args)
                    {
                        // Any exception from the call, including one thrown by the handler, is
                        // logged and becomes an empty response, so it never leaves CallRoute.
                        try
                        {
                            return (HTTPResponsePacket)method.Invoke(classReference, new object[] { args });
                        }
                        catch (Exception ex)
                        {
                            Logging.Write(LogLevel.Warning, "Failed calling {0}:{1}, error: {2}", attr.Method, attr.URI, ex);
                            return new HTTPResponsePacket();
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Any exception while parsing yields a tuple of empty strings and empty dictionaries
        /// instead of a partial result.
        /// </summary>
        public (string method, string uri, Dictionary<string, string> parameters, string body, Dictionary<string, string> headers) ParseURL(string message)
        {
            try
            {
                // Text without CRLF is treated as a websocket frame, and the whole message becomes
                // the body.
                if (!message.Contains("\r\n"))
                    return ("WSS", "", new Dictionary<string, string>(), message, new Dictionary<string, string>());

                // "GET /mods/get?x=1 HTTP/1.1" splits into at most three parts: "GET",
                // "/mods/get?x=1" and "HTTP/1.1".
                string[] requestLine = message.Substring(0, message.IndexOf("\r\n")).Split(new char[1] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                string method = requestLine[0].ToLower();

                // A path without a query is not lowercased here; CallRoute lowercases it later.
                string uri = requestLine[1].Trim();
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                if (uri.Contains("?"))
                {
                    // Only the route uri is normalized; query keys and values keep their casing.
                    uri = uri.Substring(0, uri.IndexOf("?")).ToLower();
                    // Query pairs are split on ';': "a=1;b" gives a=1 and b=1. A repeated key
                    // makes Add throw, and the catch then returns the empty tuple.
                    foreach (string item in requestLine[1].Substring(requestLine[1].IndexOf("?") + 1).Split(';'))
                    {
                        string[] keyValue = item.Split('=');
                        parameters.Add(keyValue[0], (keyValue.Length > 1) ? keyValue[1] : "1");
                    }
                }

                string body = HTMLHelpers.GetBody(message);

                // A POST body that starts with '{' is left as JSON; any other body is read as form
                // pairs.
                if (method == "post" && !body.StartsWith("{"))
                {
                    // Form-encoded body parameters keep their original casing.
                    if (body.Contains("&"))
                    {
                        foreach (string item in body.Split('&'))
                        {
                            string[] keyValue = item.Split('=');
                            // Each '&' part needs an '=': "a=1&b" throws on keyValue[1], and the
                            // whole parse falls to the empty tuple.
                            parameters.Add(keyValue[0], keyValue[1]);
                        }
                    }
                    else if (body.Contains("="))
                    {
                        string[] keyValue = body.Split('=');
                        parameters.Add(keyValue[0], keyValue[1]);
                    }
                }

                Dictionary<string, string> headers = HTMLHelpers.GetHeaders(message);
                return (method, uri, parameters, body, headers);
            }
            catch
            {
                return ("", "", new Dictionary<string, string>(), "", new Dictionary<string, string>());
            }
        }
    }
}
