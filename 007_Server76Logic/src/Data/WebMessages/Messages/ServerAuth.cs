/*
 * Exposes two JSON endpoints for server password checks. One reports whether a password is
 * required. The other deserializes a session and password attempt, passes them with the request
 * origin to ServerAccessControl, and answers with ok plus an error text.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.WebMessages.Routing;
using Server76.Logic.NetworkHandling;

namespace Server76.Logic.Data.WebMessages.Messages
{
    /// <summary>
    /// A password attempt for a session, validated on the server.
    /// </summary>
    internal class ServerAuthAttempt
    {
        public string? session { get; set; }
        public string? password { get; set; }
    }

    internal class ServerAuth
    {
        [Route("/s76/auth/required", "get")]
        public HTTPResponsePacket AuthRequired(HTTPRequestPacket request)
        {
            return new HTTPResponsePacket(Json.Serialize(new { required = ServerPassword.IsRequired }));
        }

        [Route("/s76/auth/validate", "post")]
        public HTTPResponsePacket AuthValidate(HTTPRequestPacket request)
        {
            // A body that deserializes to null is answered as malformed without any authentication
            // attempt.
            var attempt = Json.Deserialize<ServerAuthAttempt>(request.Body);
            if (attempt == null)
                return Result(false, "Malformed authentication request.");

            bool ok = ServerAccessControl.TryAuthenticate(attempt.session, attempt.password, request.Origin, out string error);
            return Result(ok, error);
        }

        /// <summary>
        /// A null error is sent as an empty string, so the error field is always present in the
        /// reply.
        /// </summary>
        private static HTTPResponsePacket Result(bool ok, string? error) =>
            new HTTPResponsePacket(Json.Serialize(new { ok, error = error ?? string.Empty }));
    }
}
