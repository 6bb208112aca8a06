/*
 * Asks a game server over HTTPS whether it needs a password and checks one against it, remembering
 * endpoints that passed in a process-wide set. EnsureAuthorized is the synchronous entry point: it
 * asks IsPasswordRequiredAsync first, then either calls AuthenticateAsync with the supplied
 * password or falls back to the remembered set. Each request uses a fresh HttpClient from
 * CreateClient, and both async methods turn any exception into a failure result instead of
 * throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using Server76.Common;
namespace Server76.Logic.Common
{
    public static class ServerAuthClient
    {
        /// <summary>
        /// Concurrent set of endpoint keys that passed validation, shared by all threads; the byte
        /// value is ignored and only key presence matters.
        /// </summary>
        static readonly ConcurrentDictionary<string, byte> authorized = new ConcurrentDictionary<string, byte>();
        public static string EndpointKey(string address, ushort port) {
            // Normalizes so that differently cased or padded addresses match one entry: " MyHost "
            // with port 7000 gives "myhost:7000", and a null address gives ":7000".
            return (address ?? string.Empty).Trim().ToLowerInvariant() + ":" + port;
        }
        public static bool HasAuthorized(string address, ushort port) {
            return authorized.ContainsKey(EndpointKey(address, port));
        }
        public static void Forget(string address, ushort port) {
            authorized.TryRemove(EndpointKey(address, port), out _);
        }
        public static async System.Threading.Tasks.Task<bool> IsPasswordRequiredAsync(string address, ushort port) {
            try {
                using (HttpClient client = CreateClient()) {
                    string json = await client.GetStringAsync($"https://{address}:{port}/s76/auth/required");
                    // If deserialization yields null, the ?? falls back to false, meaning no
                    // password required.
                    return Json.Deserialize<AuthRequirement>(json)?.required ?? false;
                }
            }
            catch {
                return false;
            }
        }
        public static async System.Threading.Tasks.Task<(bool success, string error)> AuthenticateAsync(string address, ushort port, string password) {
            try {
                using (HttpClient client = CreateClient()) {
                    // Sends the launcher session ID along with the password; a null password is
                    // sent as an empty string.
                    StringContent content = new StringContent(Json.Serialize(new { session = LauncherSession.Id, password = password ?? string.Empty }), Encoding.UTF8, "application/json");
                    HttpResponseMessage response = await client.PostAsync($"https://{address}:{port}/s76/auth/validate", content);
                    string body = await response.Content.ReadAsStringAsync();
                    AuthResult result = Json.Deserialize<AuthResult>(body);
                    if (result == null)
                        return (false, "The server did not answer the password check.");
                    // On success the endpoint is remembered; on rejection any earlier approval is
                    // removed, so a wrong password also revokes a cached success.
                    if (result.ok) {
                        authorized[EndpointKey(address, port)] = 1;
                    }
                    else {
                        Forget(address, port);
                    }
                    // The server's error text is passed through unchanged and may be null or
                    // empty, in which case EnsureAuthorized substitutes its own message.
                    return (result.ok, result.error);
                }
            }
            catch (Exception e) {
                Logging.Write(LogLevel.Error, "Server password check against {0}:{1} failed: {2}", address, port, e.Message);
                return (false, "Could not reach the server to check the password.");
            }
        }
        public static bool EnsureAuthorized(string address, ushort port, string password, out string error) {
            error = string.Empty;
            // Waits synchronously on each async call in turn.
            if (!IsPasswordRequiredAsync(address, port).GetAwaiter().GetResult())
                return true;
            // A supplied password is always checked against the server, even if the endpoint is
            // already remembered.
            if (!string.IsNullOrEmpty(password)) {
                var result = AuthenticateAsync(address, port, password).GetAwaiter().GetResult();
                if (!result.success) {
                    error = string.IsNullOrEmpty(result.error) ? "Invalid server password." : result.error;
                    return false;
                }
                return true;
            }
            // With no password, only an earlier success in this process lets the call through.
            if (HasAuthorized(address, port))
                return true;
            error = "This server is password protected. Supply the server password to connect.";
            return false;
        }
        static HttpClient CreateClient() {
            HttpClientHandler handler = new HttpClientHandler {
                ClientCertificateOptions = ClientCertificateOption.Manual,
                SslProtocols = System.Security.Authentication.SslProtocols.Tls12,
                ServerCertificateCustomValidationCallback = (_, _, _, _) => true
            };
            HttpClient client = new HttpClient(handler);
            // The five-second timeout bounds each check, and a timeout lands in the callers' catch
            // blocks.
            client.Timeout = TimeSpan.FromSeconds(5);
            return client;
        }
        class AuthRequirement {
            public bool required { get; set; }
        }
        class AuthResult {
            public bool ok { get; set; }
            public string error { get; set; }
        }
    }
}
