using System.Security.Authentication;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Server76.Common;
using Server76.Logic.Management;

namespace Server76.Logic.Common;

// Client side of the account-transfer feature: every outbound call a character client makes
// while moving characters between servers. It talks to /s76/accounts/import and
// /s76/accounts/import/name over TLS, identifying itself with the launcher session.
//
// It has no game dependencies: the character client builds the request and applies the response.
// A server that predates the feature 404s, which the callers report as simply unavailable.
public static class AccountImportClient
{
    public const int MaxRequestBytes = 15 * 1024 * 1024;

    // JSON keys as sent. Escaping is relaxed so character names and save paths keep their
    // backslashes readable (and small) rather than escaped.
    private static readonly JsonSerializerOptions WireOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    // A server that predates the feature reports this, since its import endpoint is simply absent.
    private const string Unsupported = "This server does not support account import. It may need to be updated.";

    // Asks the target server whether an import may use this account name. Failing to reach
    // the server is distinct from rejecting the name, so the two can be worded differently.
    public static async Task<AccountImportNameResult> CheckNameAsync(string address, ushort port, string username)
    {
        try
        {
            using var client = CreateClient(TimeSpan.FromSeconds(10));
            var request = new AccountImportNameRequest(LauncherSession.Id, username);
            var response = await client.PostAsync($"https://{address}:{port}/s76/accounts/import/name",
                new StringContent(Json.Serialize(request), Encoding.UTF8, "application/json"));
            var body = await response.Content.ReadAsStringAsync();
            var result = Json.Deserialize<AccountImportNameResult>(body);
            // A server without the feature answers its 404 with no body at all, which reads back as
            // nothing. That must not come out as Enabled, or the flow carries on to an import that can
            // only fail. An empty Code is enough to tell the two apart.
            if (result == null || (!result.Enabled && string.IsNullOrEmpty(result.Code)))
                return new AccountImportNameResult(false, "disabled", Unsupported, false, null, null);

            return result;
        }
        catch (Exception ex)
        {
            Logging.Write(LogLevel.Error, "Account name check against {0}:{1} failed: {2}", address, port, ex.Message);
            return new AccountImportNameResult(false, "failed", "Could not reach the server.", false, null, null);
        }
    }

    // Serializes a request for the import POST. Null if it could not be packaged.
    public static string? SerializeRequest(AccountImportRequest request)
    {
        if (request == null)
            return null;
        return System.Text.Json.JsonSerializer.Serialize(request, WireOptions);
    }

    public static async Task<AccountImportResult> ImportAsync(string address, ushort port, AccountImportRequest request)
    {
        var json = SerializeRequest(request);
        if (json == null)
            return Fail("failed", "The characters could not be packaged for import.");

        // The import can carry several entire save files at once, so the request can grow well past
        // anything else. Checking ourselves keeps the limitation visible at the source instead of
        // back as an error the player cannot place.
        if (Encoding.UTF8.GetByteCount(json) > MaxRequestBytes)
            return Fail("invalid", "These characters are too large to import together. Import fewer characters.");

        try
        {
            using var client = CreateClient(TimeSpan.FromSeconds(60));
            var response = await client.PostAsync($"https://{address}:{port}/s76/accounts/import",
                new StringContent(json, Encoding.UTF8, "application/json"));
            var result = Json.Deserialize<AccountImportResult>(await response.Content.ReadAsStringAsync());
            // An empty Code means there was no body at all, which is a server without the endpoint
            // rather than one that answered. Say outright that the server cannot take the import
            // instead, which is the same answer the name check reports.
            if (result == null || (!result.Ok && string.IsNullOrEmpty(result.Code)))
                return Fail("disabled", Unsupported);

            return result;
        }
        catch (Exception ex)
        {
            Logging.Write(LogLevel.Error, "Account import to {0}:{1} failed: {2}", address, port, ex.Message);
            return Fail("failed", "Could not reach the server to import the account.");
        }
    }

    private static AccountImportResult Fail(string code, string error)
    {
        return new AccountImportResult(false, code, error, null, null, null);
    }

    // Resource servers present a self-signed cert, so it is accepted as is.
    private static HttpClient CreateClient(TimeSpan timeout)
    {
        var handler = new HttpClientHandler
        {
            ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual,
            SslProtocols = SslProtocols.Tls12,
            ServerCertificateCustomValidationCallback = (_, _, _, _) => true
        };
        var client = new HttpClient(handler);
        client.Timeout = timeout;
        return client;
    }
}
