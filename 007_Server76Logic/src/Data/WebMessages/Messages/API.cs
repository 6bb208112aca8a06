using Server76.Logic.Common;
using Server76.Logic.Data.WebMessages.Routing;
using Server76.Logic.Management;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Server76.Logic.Data.WebMessages.Messages
{
    /// <summary>
    /// Class which basically gives external access to the command service
    /// </summary>
    internal class API
    {

        private readonly CommandService commandService;

        /// <summary>
        /// Inits the class by getting a reference to the command service 
        /// </summary>
        public API()
        {
            //Create a web api key for this server if there is none.
            if (string.IsNullOrWhiteSpace(Settings.Instance.WebAPIKey))
            {
                // Saved at once so later starts find a key and reuse it instead of creating
                // another.
                Settings.Instance.WebAPIKey = Certification.CreateKey();
                Settings.SaveSettings(false);
            }
            commandService = ServiceHost.GetService<CommandService>(true, false);
        }

        /// <summary>
        /// Function which can be called externally by going to "your hostname/public/api/"
        /// and basically executes commands which are declared as allowed via the "console" or "discord"
        /// </summary>
        [Route("/public/api/?", "get")]
        public HTTPResponsePacket HandlePublicAPICall(HTTPRequestPacket request)
        {
            var segments = request.Url.ToLower().Replace("/public/api/", "").Split('/');

            Logging.Write(LogLevel.Debug, "API Call to " + request.Url);

            string resp;
            var code = string.Join(" ", segments);

            // The caller id "*" is the only difference from keyed calls, which run as "admin".
            resp = commandService.Execute("*", code);
            //Send back all the message to the webrequest
            return new HTTPResponsePacket
            {
                Response = resp
            };
        }

        /// <summary>
        /// Function which can be called externally by going to "your hostname/api/%Key%/"
        /// and basically executes commands which are declared as allowed via the "console" or "discord"
        /// </summary>
        [Route("/api/?", "get")]
        public HTTPResponsePacket HandleAPIKey(HTTPRequestPacket request)
        {
            // The whole URL is lowercased before splitting, so commands and a path key reach later
            // code in lower case. A trailing slash leaves an empty last segment.
            var segments = request.Url.ToLower().Replace("/api/", "").Split('/');
            //Setup a variable to memorize if this user is authentificated or not
            var isAuthentificated = AccountApi.ValidBearer(request.Headers.FirstOrDefault(h => h.Key.Equals("Authorization", System.StringComparison.OrdinalIgnoreCase)).Value, Settings.Instance.WebAPIKey);
            //Check for API key, if it exists and is correct, everything is okay, however, if it is missing and its lenght is over 1,
            //just try to check if the first element of the "url" part(segments[0]) is the auth key. If it is, then we are a go
            if (!request.Headers.ContainsKey("auth") && segments.Length > 1 && segments[0].Length == 64 && KeyMatches(segments[0], Settings.Instance.WebAPIKey))
            {
                isAuthentificated = true;
                // Drop the key segment so only command words remain, e.g.
                // "/api/<key>/monitorserver/+monitor" gives "monitorserver +monitor".
                segments = segments.Skip(1).ToArray();
            }
            else if (request.Headers.ContainsKey("auth") && KeyMatches(request.Headers["auth"], Settings.Instance.WebAPIKey))
            {
                // When an "auth" header is present, the first path segment is never taken as a
                // key, so every segment stays part of the command.
                isAuthentificated = true;
            }
            //Check if its an valid api key
            if (isAuthentificated)
            {
                Logging.Write(LogLevel.Debug, "API Call to /api/" + string.Join("/", segments));

                //Format the message
                var code = string.Join(" ", segments);
                //Execture the message (EXAMPLE URL: "/api/%KEY%/stats" or "/api/%KEY%/monitorserver/+monitor"
                //EXAMPLE URL's IN EXECUTE ACTIONS: "stats" and "monitorserver +monitor
                var resp = commandService.Execute("admin", code);

                //Send back all the message to the webrequest
                return new HTTPResponsePacket
                {
                    Response = resp
                };
            }

            //Failed
            Logging.Write(LogLevel.Warn, "API Call to {0}, but wrong key given!", request.Url);
            return new HTTPResponsePacket
            {
                Response = "No key or invalid key"  
            };
        }

        /// <summary>
        /// Compares a given key with the server key, ignoring case, in constant time
        /// </summary>
        private static bool KeyMatches(string given, string key)
        {
            // A missing header or an unset key never matches.
            if (given == null || key == null)
                return false;
            // Both sides are lowercased because a key taken from the path arrives already
            // lowercased with the URL. FixedTimeEquals returns false on a length mismatch and
            // otherwise takes the same time wherever the first difference lies.
            var givenBytes = Encoding.UTF8.GetBytes(given.ToLower());
            var keyBytes = Encoding.UTF8.GetBytes(key.ToLower());
            return CryptographicOperations.FixedTimeEquals(givenBytes, keyBytes);
        }

    }
}
