/*
 * Loads launcher settings, picks a writable data folder, chooses the server host to connect to,
 * and inspects the local game client install. LoadConfig tries a file beside the executable, then
 * asset files, then an embedded resource, and otherwise uses built-in defaults. ResolveServer
 * takes a Config and the object from LoadState and tries, in order, an environment override, a LAN
 * TCP probe, a configured non-WAN host, and DNS on the WAN name. A successful DNS answer is
 * written back through SaveState so later failures can reuse it. StateDir is recomputed on every
 * access, so each state read or write repeats its folder checks.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GaldaZa.FO76Launcher;

public class DepotSpec
{
    public string depot { get; set; } = "";
    public string manifest { get; set; } = "";
    public string name { get; set; } = "";
}

/// <summary>
/// Every property except serverHost has a default, so JSON that omits a key keeps the value set
/// here.
/// </summary>
public class Config
{
    // Server connection defaults.
    // serverHost = legacy / explicit override (e.g. dev 127.0.0.1). Prefer wan/lan fields below.
    public string? serverHost { get; set; }
    public string serverName { get; set; } = "GaldaZa FO76";
    public string tagline { get; set; } = "";
    public string serverHostWan { get; set; } = "fo76.galdaza.example";
    public string serverHostLan { get; set; } = "192.168.1.68";
    /// <summary>
    /// OnLan matches this as a plain string prefix, so the trailing dot stops it from also matching
    /// addresses whose next octet only starts with the same digits.
    /// </summary>
    public string lanPrefix { get; set; } = "192.168.1.";
    public int httpsPort { get; set; } = 2102;
    public int udpPort { get; set; } = 7600;
    public int managementPort { get; set; } = 7610;
    public string clientExe { get; set; } = "Fallout76.exe";
    public string requiredClientVersion { get; set; } = "1.4.1.6";
    public string steamAppId { get; set; } = "1151340";
    public string defaultInstallFolder { get; set; } = @"D:\DD-FO76";
    public string accentColor { get; set; } = "#E8A317";
    public string newsUrl { get; set; } = "https://galdaza.example/downloads/fo76/news.json";
    public string updateUrl { get; set; } = "https://galdaza.example/downloads/fo76/launcher/version.json";
    public string websiteUrl { get; set; } = "https://galdaza.example/fo76/";
    public string createAccountUrl { get; set; } = "https://galdaza.example/fo76/account/";
    public string accountsSignupUrl { get; set; } = "https://galdaza.example/api/fo76/signup";
    public string accountsApiPath { get; set; } = "/api/accounts";
    public string diffServer { get; set; } = "https://mirror.example/diffs/";
    public string updateServer { get; set; } = "https://mirror.example/releases/";
    public string serverJoinPassword { get; set; } = "";

    /// <summary>
    /// Empty unless the loaded JSON supplies a depots array.
    /// </summary>
    public List<DepotSpec> depots { get; set; } = new();
}

public static class Core
{
    /// <summary>
    /// Shared by every LoadConfig path: property names match regardless of case, and JSON comments
    /// are skipped rather than rejected.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };

    /// <summary>
    /// Uses the running executable's folder, and falls back to the base directory when ProcessPath
    /// is null.
    /// </summary>
    public static string AppDir =>
        Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;

    /// <summary>Active mutable data folder: portable AppDir/state or %LocalAppData%\GaldaZaFO76.</summary>
    public static string StateDir
    {
        // The environment override is created but not write-tested. The portable folder counts
        // only after an empty probe file is written and deleted, and any failure there switches to
        // LocalAppData. A failure creating that last folder is not caught.
        get
        {
            // External override always wins.
            var env = Environment.GetEnvironmentVariable("CYNOVEX_STATE_DIR");
            if (!string.IsNullOrEmpty(env))
            {
                Directory.CreateDirectory(env);
                return env;
            }

            var portableState = Path.Combine(AppDir, "state");

            // Auto: prefer portable state/ when AppDir is writable; else LocalAppData.
            try
            {
                Directory.CreateDirectory(portableState);
                var probe = Path.Combine(portableState, ".write-test");
                File.WriteAllBytes(probe, []);
                File.Delete(probe);
                return portableState;
            }
            catch
            {
                // LocalAppData is the user-writable default for non-admin EXE in Program Files.
                var localFallback = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GaldaZaFO76");
                Directory.CreateDirectory(localFallback);
                return localFallback;
            }
        }
    }

    public static Config LoadConfig()
    {
        // 1) Prefer AppDir\launcher.json — it wins over Assets.
        var local = Path.Combine(AppDir, "launcher.json");
        try
        {
            // Each file tier sits in its own try, so a missing or malformed file falls through to
            // the next tier. A file whose JSON is null returns defaults instead of falling
            // through.
            if (File.Exists(local))
                return JsonSerializer.Deserialize<Config>(File.ReadAllText(local), JsonOptions) ?? new Config();
        }
        catch { }

        // 2) Repo seed (Assets\launcher.default.json or Assets\launcher.json inside AppDir).
        try
        {
            var fromAssets = Path.Combine(Res.AssetsDir, "launcher.default.json");
            if (File.Exists(fromAssets))
                return JsonSerializer.Deserialize<Config>(File.ReadAllText(fromAssets), JsonOptions) ?? new Config();
            fromAssets = Path.Combine(Res.AssetsDir, "launcher.json");
            if (File.Exists(fromAssets))
                return JsonSerializer.Deserialize<Config>(File.ReadAllText(fromAssets), JsonOptions) ?? new Config();
        }
        catch { }

        // 3) Single-file embedded default.
        using var embedded = Res.Open("launcher.default.json");
        // When Res.Open finds nothing, plain defaults are returned.
        if (embedded != null)
        {
            using var rd = new StreamReader(embedded);
            return JsonSerializer.Deserialize<Config>(rd.ReadToEnd(), JsonOptions) ?? new Config();
        }
        return new Config();
    }

    // ---------- Known-good server state (state.json) ----------
    static string StatePath => Path.Combine(StateDir, "state.json");
    public static JsonObject LoadState()
    {
        // A missing file, invalid JSON or a non-object root all yield an empty object, so callers
        // can always index the result.
        try { return JsonNode.Parse(File.ReadAllText(StatePath)) as JsonObject ?? new JsonObject(); }
        catch { return new JsonObject(); }
    }
    /// <summary>
    /// Replaces the whole file. Write errors are not caught and reach the caller.
    /// </summary>
    public static void SaveState(JsonObject o) => File.WriteAllText(StatePath, o.ToJsonString());

    public static bool OnLan(string prefix)
    {
        // Only interfaces that are up and only their IPv4 addresses are checked.
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork &&
                      a.Address.ToString().StartsWith(prefix));
    }

    /// <summary>
    /// The second value labels which rule chose the host. For example, if the LAN probe fails,
    /// serverHost is empty and the WAN name resolves, that IPv4 address is saved as lastGoodIp and
    /// returned. If DNS then fails on a later run, the saved address is returned instead.
    /// </summary>
    public static (string host, string flag) ResolveServer(Config c, JsonObject st)
    {
        var env = Environment.GetEnvironmentVariable("CYNOVEX_SERVER_HOST");
        if (!string.IsNullOrWhiteSpace(env))
            return (env.Trim(), "env CYNOVEX_SERVER_HOST");

        string lan = (c.serverHostLan ?? "").Trim();
        // A one-second connect probe on the HTTPS port decides whether the LAN host is reachable.
        if (lan.Length > 0 && TcpProbe(lan, c.httpsPort, TimeSpan.FromSeconds(1)))
            return (lan, $"LAN probe {lan}:{c.httpsPort}");

        // Optional explicit configured host (legacy override, e.g. Assets for dev LAN IP).
        // Skip when it is clearly the WAN name so we do not bypass "prefer WAN fallback" policy.
        string configured = (c.serverHost ?? "").Trim();
        // WAN-looking and loopback names are skipped, so a loopback host can only be chosen
        // through the environment variable.
        if (configured.Length > 0 && !IsWanName(configured, c) && !IsLoopbackName(configured))
        {
            if (TcpProbe(configured, c.httpsPort, TimeSpan.FromSeconds(1)))
                return (configured, $"configured {configured}");
        }

        string wanName = (c.serverHostWan ?? "").Trim();
        // The configured host is used here even if it was skipped above.
        if (wanName.Length == 0)
            wanName = configured;
        if (wanName.Length == 0)
            wanName = "fo76.galdaza.example";

        if (ToIPv4(wanName) is { } liveIp)
        {
            st["lastGoodIp"] = liveIp;
            SaveState(st);
            return (liveIp, $"WAN DNS {wanName}");
        }

        // Reached only when DNS gives no IPv4 address; an empty cached value is ignored.
        if (st["lastGoodIp"]?.GetValue<string>() is { Length: > 0 } cached)
            return (cached, "last-good (WAN DNS failed)");

        // Last resort: the unresolved name, left for the caller's own lookup.
        return (wanName, "WAN hostname (unresolved)");
    }

    /// <summary>
    /// Uses an IPv4 literal as given, or else the first IPv4 DNS record. The timeout bounds only
    /// the connect wait, not the DNS lookup. On timeout, disposing the client abandons the pending
    /// connect. Any exception counts as unreachable.
    /// </summary>
    public static bool TcpProbe(string host, int port, TimeSpan timeout)
    {
        try
        {
            IPAddress? ip = IPAddress.TryParse(host, out var p) ? p
                : Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (ip is null) return false;
            using var client = new TcpClient();
            var iar = client.BeginConnect(ip, port, null, null);
            if (!iar.AsyncWaitHandle.WaitOne(timeout)) return false;
            client.EndConnect(iar);
            return client.Connected;
        }
        catch { return false; }
    }

    /// <summary>
    /// Matches the exact configured WAN name or any host containing the domain substring, ignoring
    /// case.
    /// </summary>
    static bool IsWanName(string host, Config c) =>
        host.Equals(c.serverHostWan, StringComparison.OrdinalIgnoreCase) ||
        host.Contains("galdaza.example", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Covers the name localhost and any loopback IP literal.
    /// </summary>
    static bool IsLoopbackName(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
        (IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip));

    public static string? ToIPv4(string host)
    {
        // An IPv6 literal fails this check and then gets no IPv4 result from the lookup.
        if (IPAddress.TryParse(host, out var p) && p.AddressFamily == AddressFamily.InterNetwork)
            return p.ToString();
        try { return Dns.GetHostAddresses(host).FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork)?.ToString(); }
        catch { return null; }
    }

    // ---------- client install probe ----------
    public static string DefaultInstallFolder(Config c)
    {
        // The configured folder is kept when its drive root exists, even if the folder itself does
        // not. Otherwise, including on a malformed path, a folder under AppDir is used.
        try
        {
            if (!string.IsNullOrWhiteSpace(c.defaultInstallFolder))
            {
                string root = Path.GetPathRoot(c.defaultInstallFolder) ?? "";
                if (root.Length > 0 && Directory.Exists(root))
                    return c.defaultInstallFolder;
            }
        }
        catch { }
        return Path.Combine(AppDir, "FO76-Client");
    }

    public static string? ClientVersion(string folder, string exeName)
    {
        // Returns the trimmed file version from the executable's version resource. Returns null if
        // the file is absent, has no version, or cannot be read.
        try
        {
            string exe = Path.Combine(folder, exeName);
            if (!File.Exists(exe))
                return null;
            return FileVersionInfo.GetVersionInfo(exe).FileVersion?.Trim();
        }
        catch { return null; }
    }
}
