/*
 * Hosts an HTTPS administration panel on its own port. It serves embedded web assets, an admin
 * login, an accounts API and admin-only dashboard, settings and key routes. Init starts the
 * Kestrel app with the node's RSA certificate and subscribes to logging to keep a short buffer for
 * the dashboard; Dispose undoes both. Each request passes through Handle, which sets headers and
 * maps exceptions, then through Dispatch, which routes by path and method. Login hands out random
 * in-memory session tokens, and each later request re-checks the session's account.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Org.BouncyCastle.X509;
using Server76.Logic.Common;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using LogLevel = Server76.Logic.Common.LogLevel;

namespace Server76.Logic.Management;

public sealed class ManagementService : ServiceBase
{
    WebApplication app;
    BouncyCert certificate;
    readonly ConcurrentDictionary<string, Session> sessions = new();
    readonly ConcurrentQueue<object> logs = new();
    /// <summary>
    /// Timestamps of recent login attempts, used as a one-minute sliding window. Access is locked
    /// because Queue is not thread-safe.
    /// </summary>
    readonly Queue<DateTime> attempts = new();
    /// <summary>
    /// Handle returned by Logging.AddSubscriber; zero means Init never subscribed, which Dispose
    /// checks.
    /// </summary>
    int subscriber;

    public override void Init()
    {
        // Only a node without a SecondaryNode setting hosts the panel. On other nodes app stays
        // null and Dispose has nothing to stop.
        if (Settings.Instance.SecondaryNode != null) return;
        int port = Settings.Instance.ManagementPort;
        // The panel needs a port of its own: 1 to 65535 and different from the HTTPS and local
        // HTTP ports. PUT /admin/settings applies the same rule.
        if (port is < 1 or > 65535 || port == Settings.Instance.HttpsPort || port == Settings.Instance.LocalHttpPort)
            throw new InvalidOperationException("Invalid management port.");
        if (Certification.RSACertificate == null) Certification.Initialize();
        var cert = Certification.RSACertificate;
        // Parses the certificate's raw bytes with BouncyCastle and pairs it with the existing key
        // pair for use as the TLS certificate.
        certificate = new BouncyCert(new X509CertificateParser().ReadCertificate(cert.RawData), cert.KeyPair);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options =>
        {
            // Reading a body over 16 KiB throws BadHttpRequestException, which Handle turns into a
            // 400 InvalidFields.
            options.Limits.MaxRequestBodySize = 16 * 1024;
            options.ListenAnyIP(port, listen => listen.UseHttps(certificate.Certificate));
        });
        app = builder.Build();
        app.Run(Handle);
        subscriber = Logging.AddSubscriber((level, message) =>
        {
            // Debug entries are not buffered. Messages are cut to 4096 characters, and the oldest
            // entries are dropped once more than 500 are queued.
            if (level is not (LogLevel.Error or LogLevel.Warning or LogLevel.Info or LogLevel.Success or LogLevel.Security)) return;
            logs.Enqueue(new { time = DateTime.UtcNow, level = level.ToString(),
                message = message.Length > 4096 ? message[..4096] : message });
            while (logs.Count > 500) logs.TryDequeue(out _);
        });
        // Blocks until the listener has started, so a failure to bind surfaces from Init.
        app.StartAsync().GetAwaiter().GetResult();
    }

    async Task Handle(HttpContext context)
    {
        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers["X-Content-Type-Options"] = "nosniff";
        context.Response.Headers["Content-Security-Policy"] = "default-src 'self'; style-src 'self'; img-src 'self'; frame-ancestors 'none'; base-uri 'none'";
        try { await Dispatch(context); }
        catch (JsonException) { await Reply(context, 400, new { error = "InvalidJson" }); }
        catch (BadHttpRequestException) { await Reply(context, 400, new { error = "InvalidFields" }); }
        catch (Exception ex)
        {
            // Logs only the exception type name. A 500 body is written only if nothing has been
            // sent yet.
            Logging.Write(LogLevel.Error, "Management request failed: {0}", ex.GetType().Name);
            if (!context.Response.HasStarted) await Reply(context, 500, new { error = "ServerError" });
        }
    }

    async Task Dispatch(HttpContext c)
    {
        string path = c.Request.Path.Value;
        // Embedded assets are served first and need no session. A GET falls through to the API
        // routes only when no resource matches.
        if (c.Request.Method == "GET" && await Asset(c, path)) return;
        if (path == "/admin/login" && c.Request.Method == "POST")
        {
            // One limit is shared by all clients: at most 30 login attempts per minute. For
            // example, after 30 attempts within 60 seconds, the 31st gets a bodiless 429 until the
            // oldest stamp ages out. Attempts count before credentials are checked.
            lock (attempts)
            {
                while (attempts.TryPeek(out var stamp) && stamp < DateTime.UtcNow.AddMinutes(-1)) attempts.Dequeue();
                if (attempts.Count >= 30) { c.Response.StatusCode = 429; return; }
                attempts.Enqueue(DateTime.UtcNow);
            }
            var input = await JsonSerializer.DeserializeAsync<AccountInput>(c.Request.Body, AccountApi.Json);
            var accounts = ServiceHost.GetService<AccountService>();
            var account = string.IsNullOrWhiteSpace(input?.Username) ? null : accounts.GetAccountByUsername(input.Username);
            // An unknown user, a non-admin, an empty or over-1024-character password, a wrong
            // password and a banned account all get the same 401.
            if (!AccountAdministration.IsAdministrator(account) || string.IsNullOrEmpty(input.Password)
                || input.Password.Length > 1024 || !PasswordHash.ValidatePassword(input.Password, account.Password)
                || ServiceHost.GetService<PlayerDataService>().Exists<Data.Models.BannedAccount>(b => b.AccountId == account.Id))
            {
                await Reply(c, 401, new { error = "Unauthorized" });
                return;
            }
            // Expired sessions are purged only here. Elsewhere they stay stored but are ignored,
            // because expiry is rechecked on use.
            foreach (var expired in sessions.Where(s => s.Value.Expires < DateTime.UtcNow))
                sessions.TryRemove(expired.Key, out _);
            if (sessions.Count >= 256) { c.Response.StatusCode = 429; return; }
            // 32 random bytes give a 64-character hex token valid for 8 hours. The account's
            // current password hash is stored with it.
            var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            sessions[token] = new Session(account.Id, account.Password, DateTime.UtcNow.AddHours(8));
            await Reply(c, 200, new { token });
            return;
        }
        string token0 = c.Request.Headers["X-Admin-Session"].ToString();
        bool admin = false;
        // Admin rights are re-evaluated on every request. A session stops working once the account
        // loses admin status or is banned, or once its password hash no longer matches the one
        // stored at login.
        if (sessions.TryGetValue(token0, out var session) && session.Expires > DateTime.UtcNow)
        {
            var account = ServiceHost.GetService<AccountService>().GetAccountById(session.AccountId);
            admin = AccountAdministration.IsAdministrator(account)
                && account.Password == session.PasswordHash
                && !ServiceHost.GetService<PlayerDataService>().Exists<Data.Models.BannedAccount>(b => b.AccountId == account.Id);
        }
        // The accounts API is dispatched before the admin check. Callers without a valid session
        // reach AccountApi.Handle too, with admin set to false.
        if (path == "/api/accounts" || path.StartsWith("/api/accounts/", StringComparison.Ordinal))
        {
            using var reader = new StreamReader(c.Request.Body);
            var response = AccountApi.Handle(
                c.Request.Method,
                path,
                c.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString()),
                await reader.ReadToEndAsync(),
                admin);
            c.Response.StatusCode = response.StatusCode;
            c.Response.ContentType = "application/json";
            await c.Response.WriteAsync(response.Response);
            return;
        }
        if (!admin) { await Reply(c, 401, new { error = "Unauthorized" }); return; }
        if (path == "/admin/logout" && c.Request.Method == "POST")
        {
            sessions.TryRemove(token0, out _);
            await Reply(c, 200, new { ok = true });
            return;
        }
        if (path == "/admin/dashboard" && c.Request.Method == "GET")
        {
            var server = ServiceHost.GetService<Server>(false, true);
            var worldState = ServiceHost.GetService<WorldStateService>(false, true);
            // The local node is listed first as "$master" with a fixed capacity of 60. It counts
            // as healthy only when the server is running and inside its tick loop. A missing
            // service gives unhealthy and 0 players.
            object[] local = { new {
                id = "$master", name = Settings.Instance.NodeDisplayName ?? "$master",
                healthy = server?.ServerInTickLoop == true && server.ServerRunning,
                players = worldState?.ActorManager?.PeerCount ?? 0, capacity = 60 } };
            var nodes = ServiceHost.GetService<NodeRegistryService>().Registry.GetHealth();
            await Reply(c, 200, new { nodes = local.Concat(nodes), logs = logs.ToArray() });
            return;
        }
        if (path == "/admin/settings")
        {
            if (c.Request.Method == "GET")
            {
                // GET exposes the Web API key, but PUT cannot change it, because PanelSettings
                // carries only the port and whitelist flag. Other methods on this path fall
                // through to 404.
                await Reply(c, 200, new { Settings.Instance.ManagementPort, Settings.Instance.WhitelistOnly,
                    Settings.Instance.WebAPIKey });
                return;
            }
            if (c.Request.Method == "PUT")
            {
                var input = await JsonSerializer.DeserializeAsync<PanelSettings>(c.Request.Body, AccountApi.Json);
                if (input == null || input.ManagementPort is < 1 or > 65535
                    || input.ManagementPort == Settings.Instance.HttpsPort
                    || input.ManagementPort == Settings.Instance.LocalHttpPort)
                {
                    await Reply(c, 400, new { error = "InvalidFields" });
                    return;
                }
                // Only the stored setting changes here; the listener bound in Init keeps its
                // current port.
                Settings.Instance.ManagementPort = input.ManagementPort;
                Settings.Instance.WhitelistOnly = input.WhitelistOnly;
                Settings.SaveSettings(false);
                await Reply(c, 200, new { ok = true });
                return;
            }
        }
        if (path == "/admin/key" && c.Request.Method == "POST")
        {
            // Replaces the key with 64 new hex characters and returns it in the reply.
            Settings.Instance.WebAPIKey = Convert.ToHexString(
                System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            Settings.SaveSettings(false);
            await Reply(c, 200, new { key = Settings.Instance.WebAPIKey });
            return;
        }
        await Reply(c, 404, new { error = "NotFound" });
    }

    static Task Reply(HttpContext c, int status, object value)
    {
        c.Response.StatusCode = status;
        return c.Response.WriteAsJsonAsync(value, AccountApi.Json);
    }

    /// <summary>
    /// Returns true once it has written a response. Resources are matched by name suffix, so the
    /// assembly's namespace prefix does not matter.
    /// </summary>
    static async Task<bool> Asset(HttpContext c, string path)
    {
        var assembly = typeof(ManagementService).Assembly;
        string[] languages = assembly.GetManifestResourceNames()
            .Where(n => n.Contains(".Management.Language.") && n.EndsWith(".json")).ToArray();
        if (path == "/languages")
        {
            var list = new List<object>();
            foreach (var name in languages)
            {
                using var stream = assembly.GetManifestResourceStream(name);
                using var doc = JsonDocument.Parse(stream);
                list.Add(new {
                    code = name.Split(".Management.Language.")[1][..^5],
                    name = doc.RootElement.GetProperty("Meta").GetProperty("Name").GetString() });
            }
            await Reply(c, 200, list);
            return true;
        }
        string suffix = path switch { "/" => ".Management.Web.index.html", "/panel.js" => ".Management.Web.panel.js",
            "/panel.css" => ".Management.Web.panel.css", "/theme.css" => ".Management.Theme.app.css",
            "/assets/Background.png" => ".Management.Theme.Background.png", _ => null };
        // path[10..] drops the 10-character "/language/" prefix, so /language/de looks for a
        // resource ending in ".Management.Language.de.json".
        if (path.StartsWith("/language/")) suffix = ".Management.Language." + path[10..] + ".json";
        string name2 = suffix == null ? null : assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(suffix, StringComparison.Ordinal));
        // With no matching resource, Dispatch goes on to the API routes.
        if (name2 == null) return false;
        c.Response.ContentType = path.EndsWith(".css") ? "text/css" : path.EndsWith(".js") ? "text/javascript"
            : path.EndsWith(".png") ? "image/png" : path.StartsWith("/language/") ? "application/json" : "text/html";
        using var asset = assembly.GetManifestResourceStream(name2);
        await asset.CopyToAsync(c.Response.Body);
        return true;
    }

    public override void Dispose()
    {
        // Reverses Init: stop receiving logs, stop and dispose the web app, then release the
        // certificate. The guards cover a node where Init returned early.
        if (subscriber != 0) Logging.RemoveSubscriber(subscriber);
        if (app != null) { app.StopAsync().GetAwaiter().GetResult(); app.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
        certificate?.Dispose();
        sessions.Clear();
        base.Dispose();
    }

    /// <summary>
    /// PasswordHash is the hash at login time, compared on each request to detect a password
    /// change.
    /// </summary>
    private sealed record Session(uint AccountId, string PasswordHash, DateTime Expires);
    private sealed record PanelSettings(int ManagementPort, bool WhitelistOnly);
}
