/*
 * Reads account credentials from two environment variables, removes them from the process
 * environment and resets the shared Settings auto-login fields. When both are present it may first
 * check a join password with the server, then posts the credentials to the login endpoint and
 * stores the returned identifier in Settings. Every skip or failure leaves UseAutoLogin false and
 * AutoLoginGUID empty, so the caller can go on with in-game sign-in. All HTTP calls block on their
 * tasks.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using Server76.Common;
using Server76.Logic.Common;

namespace GaldaZa.FO76Launcher.OfficialPlay;

/// <summary>
/// Auto sign-in: validates the join password if the server requires it, then requests a sign-in GUID
/// with the account credentials handed over through environment variables.
/// </summary>
internal static class AutoLogin
{
    public static void TryApply(string host, int httpsPort, string joinPassword)
    {
        var user = Environment.GetEnvironmentVariable("DDFO76_OFFICIAL_ACCOUNT_USER");
        var pass = Environment.GetEnvironmentVariable("DDFO76_OFFICIAL_ACCOUNT_PASSWORD");
        try
        {
            // Cleared right after reading, so processes this one starts later do not inherit them;
            // a failure to clear is ignored.
            Environment.SetEnvironmentVariable("DDFO76_OFFICIAL_ACCOUNT_USER", null);
            Environment.SetEnvironmentVariable("DDFO76_OFFICIAL_ACCOUNT_PASSWORD", null);
        }
        catch { }

        var s = Settings.Instance;
        // Reset before any check, so a value loaded from the settings file is never kept when
        // sign-in is skipped or fails.
        s.UseAutoLogin = false;
        s.AutoLoginGUID = "";

        // The user name needs a non-whitespace character, but the password only has to be
        // non-empty, so an all-space password is still sent.
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(pass))
        {
            Logging.Write(LogLevel.Informational,
                "Auto sign-in skipped (no account login) — in-game sign-in will be required.");
            return;
        }

        try
        {
            // An empty join password skips the check; a rejection throws, lands in the catch below
            // and stops the sign-in.
            if (!string.IsNullOrEmpty(joinPassword))
                EnsureAuthorized(host, httpsPort, LauncherSession.Id, joinPassword);

            var guid = TryGuid(host, httpsPort, LauncherSession.Id, user, pass);
            if (string.IsNullOrWhiteSpace(guid))
            {
                Logging.Write(LogLevel.Informational,
                    "Auto sign-in failed — in-game sign-in will be required.");
                return;
            }

            s.UseAutoLogin = true;
            s.AutoLoginGUID = guid;
            Logging.Write(LogLevel.Informational, "Auto sign-in ready (GUID not logged).");
        }
        catch (Exception ex)
        {
            s.UseAutoLogin = false;
            s.AutoLoginGUID = "";
            Logging.Write(LogLevel.Informational,
                "Auto sign-in failed ({0}) — in-game sign-in will be required.", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Asks whether a join password is required; if that request fails, the reply is not JSON or
    /// "required" is not true, it returns without validating. Otherwise it posts session and
    /// password and throws unless the reply holds a boolean "ok" set to true, whatever the HTTP
    /// status.
    /// </summary>
    private static void EnsureAuthorized(string host, int httpsPort, string sessionId, string joinPassword)
    {
        using var http = MakeHttp();
        var reqPath = $"https://{host}:{httpsPort}/s76/auth/required";
        try
        {
            var required = JsonDocument.Parse(http.GetStringAsync(reqPath).GetAwaiter().GetResult())
                .RootElement.TryGetProperty("required", out var r) && r.GetBoolean();
            if (!required) return;
        }
        catch { return; }

        var body = JsonSerializer.Serialize(new { session = sessionId, password = joinPassword });
        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var resp = http.PostAsync($"https://{host}:{httpsPort}/s76/auth/validate", content).GetAwaiter().GetResult();
        var respBody = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        bool ok = false;
        try { using var doc = JsonDocument.Parse(respBody); if (doc.RootElement.TryGetProperty("ok", out var okEl)) ok = okEl.GetBoolean(); } catch { }
        if (!ok) throw new Exception("join-auth");
    }

    /// <summary>
    /// Returns platform.response.master_account_id, or buid if that is missing or blank; numbers
    /// keep their JSON text, so {"platform":{"code":2000,"response":{"master_account_id":12345}}}
    /// yields "12345". A non-success status, a missing object or an integer code other than 2000
    /// gives null; a missing code passes.
    /// </summary>
    private static string? TryGuid(
        string host,
        int httpsPort,
        string sessionId,
        string username,
        string password)
    {
        using var http = MakeHttp();
        var body = JsonSerializer.Serialize(new
        {
            username,
            password,
            client_id = "YOUR_CLIENT_ID",
            language = "en",
        });
        using var req = new HttpRequestMessage(HttpMethod.Post,
            $"https://{host}:{httpsPort}/session/login");
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        req.Headers.TryAddWithoutValidation("X-S76-Launcher", sessionId);

        using var resp = http.SendAsync(req).GetAwaiter().GetResult();
        if (!resp.IsSuccessStatusCode) return null;

        var raw = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        // A body that is not JSON throws here, and TryApply's catch reports it.
        using var doc = JsonDocument.Parse(raw);
        if (!doc.RootElement.TryGetProperty("platform", out var platform)) return null;

        if (platform.TryGetProperty("code", out var codeEl)
            && codeEl.TryGetInt32(out var code)
            && code != 2000)
            return null;

        if (!platform.TryGetProperty("response", out var inner)) return null;

        if (inner.TryGetProperty("master_account_id", out var ma))
        {
            var maStr = ma.ValueKind == JsonValueKind.String
                ? ma.GetString()
                : ma.ToString();
            if (!string.IsNullOrWhiteSpace(maStr)) return maStr;
        }

        if (inner.TryGetProperty("buid", out var buid))
        {
            var val = buid.ValueKind == JsonValueKind.String
                ? buid.GetString()
                : buid.ToString();
            if (!string.IsNullOrWhiteSpace(val)) return val;
        }

        return null;
    }

    /// <summary>
    /// Each call builds its own handler and client, which the caller disposes, limited to TLS 1.2
    /// with a 12-second timeout.
    /// </summary>
    private static HttpClient MakeHttp()
    {
        var handler = new HttpClientHandler
        {
            SslProtocols = SslProtocols.Tls12,
            ServerCertificateCustomValidationCallback = (_, _, _, _) => true,
        };
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12) };
    }
}
