/*
 * Starts an external OfficialPlay helper with the game folder, an IPv4 host and a port, then waits
 * for the helper to spawn the game and takes over that process. While the helper runs, its stdout,
 * stderr and log file are read line by line, scrubbed of token-like text, filtered, and passed to
 * the caller's log callback; marker phrases seen along the way are recorded as flags. After the
 * wait, the log files are parsed for the relay's local port, the upstream address and a launcher
 * session id. A SessionKeepAlive is started only when both a session id and a local port were
 * found. Dispose cancels the log readers, stops the keepalive and kills the helper's process tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace GaldaZa.FO76Launcher
{
    /// <summary>
    /// One instance drives one launch. Launch fills the public properties, and Dispose or
    /// StopOfficialPlay tears down what it started.
    /// </summary>
    public sealed class GameLaunch : IDisposable
    {
        /// <summary>
        /// Launch first sets this to the resolved host. A later "forwarding to host:port" relay
        /// line in the logs replaces it.
        /// </summary>
        public string UpstreamHost { get; private set; } = "";
        public int UpstreamPort { get; private set; }
        /// <summary>Auth proxy TLS port (passed as <c>--https-port</c>).</summary>
        public int AuthHttpsPort { get; private set; }
        /// <summary>
        /// Stays 0 until a "Relay listening on localhost:" or "local-http-port=" log line is
        /// parsed. Whichever of these is read last wins.
        /// </summary>
        public ushort LocalHttpPort { get; private set; }
        public bool UsedDirectLocalHttp { get; private set; }
        /// <summary>
        /// Set only when both patch marker phrases were seen. Otherwise it keeps whatever value it
        /// had before.
        /// </summary>
        public Fo76ExePatch.PatchResult? LastPatch { get; private set; }
        public string AuthHost { get; private set; } = "";
        public string BindAddr { get; private set; } = "";
        /// <summary>
        /// Holds the last non-empty value found after "launcher-session-id=" across both log files.
        /// Empty means the keepalive is skipped.
        /// </summary>
        public string LauncherSessionId { get; private set; } = "";
        public string? AutoLoginGuid { get; private set; }
        /// <summary>
        /// Found by process name, not by parent, so it is whichever matching process the system
        /// lists first.
        /// </summary>
        public Process? GameProcess { get; private set; }
        public string OfficialPlayDir { get; private set; } = "";
        public string OfficialLogPath { get; private set; } = "";
        /// <summary>Result of <see cref="DotNetRuntime.CheckOfficialPlay"/> before spawn.</summary>
        public DotNetRuntimeCheck? LastRuntimeCheck { get; private set; }
        /// <summary>
        /// These marker flags are set by PumpSeenFromLog (whole-file scan) and by NoteMarkers (per
        /// forwarded line). Shown code only ever moves them from false to true.
        /// </summary>
        public bool SawRelayLine { get; private set; }
        public bool SawPatchHttpLine { get; private set; }
        public bool SawPatchLooseLine { get; private set; }
        public bool SawLaunchingFo76 { get; private set; }
        public bool SawProcessStartInfo { get; private set; }

        /// <summary>
        /// Handle to the helper process. StopOfficialPlay kills it and clears it to null.
        /// </summary>
        private Process? officialPlay;
        /// <summary>
        /// Handed to the helper through an environment variable and to SessionKeepAlive. It is an
        /// empty string when no password was given.
        /// </summary>
        private string joinPassword = "";
        private SessionKeepAlive? keepAlive;
        /// <summary>
        /// One token shared by the three log-reading tasks, so a single Cancel in Dispose stops all
        /// of them.
        /// </summary>
        private CancellationTokenSource? logTailCts;

        public GameLaunch()
        {
        }

        /// <summary>
        /// Looks in order at the DDFO76_OFFICIAL_PLAY_DIR variable (if that folder exists), then
        /// "official-play" under AppDir, then an assets folder four levels up. If none exists it
        /// still returns the bundled path, so Launch's exe check throws FileNotFoundException with
        /// that path.
        /// </summary>
        public static string ResolveOfficialPlayDir()
        {
            var env = Environment.GetEnvironmentVariable("DDFO76_OFFICIAL_PLAY_DIR");
            if (!string.IsNullOrWhiteSpace(env) && Directory.Exists(env))
                return Path.GetFullPath(env);
            var bundled = Path.Combine(Core.AppDir, "official-play");
            if (Directory.Exists(bundled))
                return bundled;
            var repoAssets = Path.Combine(Core.AppDir, "..", "..", "..", "..", "assets", "official-server76");
            try
            {
                // GetFullPath can throw on a malformed combined path. The catch lets resolution
                // fall back to the bundled path.
                repoAssets = Path.GetFullPath(repoAssets);
                if (Directory.Exists(repoAssets))
                    return repoAssets;
            }
            catch { }
            return bundled;
        }

        /// <summary>
        /// Starts DD-FO76.OfficialPlay.exe, which launches the game through the official
        /// ClientHelper.LaunchToIP; Fallout76 is not started here directly.
        /// </summary>
        public void Launch(string clientFolder, string exeName, string serverHost, int httpsPort,
            string? accountUser = null, string? accountPass = null, string? serverJoinPassword = null,
            Action<string>? log = null)
        {
            // Refuses to start while any process with the game's name exists. Game detection later
            // picks a process by name and would otherwise take over the old one.
            if (Process.GetProcessesByName("Fallout76").Length > 0)
                throw new InvalidOperationException("Fallout76 is already running — close it first.");

            var gameExe = Path.Combine(clientFolder, exeName);
            if (!File.Exists(gameExe))
                throw new FileNotFoundException("Game exe missing", gameExe);

            string host = serverHost;
            // DNS is used only for non-literal hosts, and only the first IPv4 address is kept. A
            // name that resolves only to IPv6 throws.
            if (!IPAddress.TryParse(serverHost, out _))
            {
                var ip = Dns.GetHostAddresses(serverHost).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
                if (ip is null) throw new Exception("Could not resolve " + serverHost + " to IPv4.");
                host = ip;
                log?.Invoke("Resolved " + serverHost + " → " + host);
            }
            if (IsLoopbackHost(host) && !IsLocalHost(host))
                throw new InvalidOperationException(
                    "Server host is 127.0.0.1/localhost. Use the LAN IP (e.g. 192.168.1.68) or WAN hostname.");

            joinPassword = serverJoinPassword ?? "";
            AuthHost = host;
            AuthHttpsPort = httpsPort;
            UpstreamHost = host;
            // Upstream starts out equal to the auth endpoint until the relay log line names the
            // address it actually forwards to.
            UpstreamPort = httpsPort;
            UsedDirectLocalHttp = false;

            AutoLoginGuid = null; // OfficialPlay requests its own GUID
            // Auto sign-in needs a non-blank user and a non-empty password. The same test decides
            // at the environment step below whether credentials are passed on.
            if (!string.IsNullOrWhiteSpace(accountUser) && !string.IsNullOrEmpty(accountPass))
                log?.Invoke("Login flow=auto sign-in (OfficialPlay will request a GUID; credentials not logged). Fallback is in-game sign-in.");
            else
                log?.Invoke("Login flow=normal (no saved launcher account) — in-game sign-in will be required.");

            OfficialPlayDir = ResolveOfficialPlayDir();
            var playExe = Path.Combine(OfficialPlayDir, "DD-FO76.OfficialPlay.exe");
            if (!File.Exists(playExe))
                throw new FileNotFoundException("OfficialPlay host missing — rebuild/stage official-play bundle.", playExe);
            // Checks the runtime before spawning, so a missing framework shows up as
            // DotNetRuntimeMissingException rather than an opaque helper exit code.
            LastRuntimeCheck = DotNetRuntime.CheckOfficialPlay(OfficialPlayDir);
            log?.Invoke("OfficialPlay runtime check: " + LastRuntimeCheck.Summary);
            if (!LastRuntimeCheck.Ok)
                throw new DotNetRuntimeMissingException(LastRuntimeCheck);
            var settings = Path.Combine(OfficialPlayDir, "Server76Settings.json");
            OfficialLogPath = Path.Combine(OfficialPlayDir, "official-play.log");
            // Emptying the log makes both the tail and the later parsing see only this run's
            // lines. Failure is ignored, and the old content then stays visible.
            try { File.WriteAllText(OfficialLogPath, ""); } catch { }
            // Shared Log.txt, handed to OfficialPlay via --log-file.
            var sharedLog = Path.Combine(OfficialPlayDir, "Log.txt");
            try { if (File.Exists(sharedLog)) File.WriteAllText(sharedLog, ""); } catch { }
            // Fallout76Custom.ini is not written here; the official ModManager owns the archive settings.
            log?.Invoke("Play path=official ClientHelper.LaunchToIP (DD does not Process.Start Fallout76)");
            log?.Invoke("official-play dir=" + OfficialPlayDir);
            log?.Invoke("DD does not write Fallout76Custom.ini (official ModManager owns Fallout76.ini archives)");

            // Redirecting stdout and stderr is what TailStream reads. UseShellExecute must be
            // false for both redirection and the Environment entries to apply.
            var psi = new ProcessStartInfo
            {
                FileName = playExe,
                WorkingDirectory = OfficialPlayDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // ArgumentList passes each value as its own argument, so a game folder path with
            // spaces reaches the helper intact.
            psi.ArgumentList.Add("--game-dir"); psi.ArgumentList.Add(clientFolder);
            psi.ArgumentList.Add("--host"); psi.ArgumentList.Add(host);
            psi.ArgumentList.Add("--https-port"); psi.ArgumentList.Add(httpsPort.ToString());
            psi.ArgumentList.Add("--world-id"); psi.ArgumentList.Add("1");
            psi.ArgumentList.Add("--log-file"); psi.ArgumentList.Add(sharedLog);
            psi.ArgumentList.Add("--settings"); psi.ArgumentList.Add(settings);
            // Always set, even when empty, so the helper does not see a value left over in the
            // parent's environment under this name.
            psi.Environment["DDFO76_OFFICIAL_JOIN_PASSWORD"] = joinPassword;
            if (!string.IsNullOrWhiteSpace(accountUser) && !string.IsNullOrEmpty(accountPass))
            {
                psi.Environment["DDFO76_OFFICIAL_ACCOUNT_USER"] = accountUser;
                psi.Environment["DDFO76_OFFICIAL_ACCOUNT_PASSWORD"] = accountPass;
            }
            // Runs after every argument and variable is in place and before Process.Start, so any
            // change it makes to psi applies to the spawn.
            DotNetRuntime.ApplyRollForward(OfficialPlayDir, psi);

            officialPlay = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start DD-FO76.OfficialPlay.exe");
            log?.Invoke($"OfficialPlay PID={officialPlay.Id}");

            // The three readers are fire-and-forget. The stream readers end at end-of-stream when
            // the helper exits; the file reader runs until Dispose cancels the token.
            logTailCts = new CancellationTokenSource();
            _ = TailStream(officialPlay.StandardOutput, log, logTailCts.Token);
            _ = TailStream(officialPlay.StandardError, log, logTailCts.Token);
            _ = TailFile(OfficialLogPath, log, logTailCts.Token);

            // Wait for official startfo76 to spawn Fallout76 (official calls Process.Start itself)
            var deadline = DateTime.UtcNow.AddSeconds(240);
            // Blocks the calling thread, polling every 250 ms for up to 240 seconds (about 960
            // polls), and marker flags are refreshed on each pass.
            while (DateTime.UtcNow < deadline)
            {
                PumpSeenFromLog(OfficialLogPath, sharedLog);
                // Stops waiting early if the helper has exited without a game appearing, instead
                // of polling out the full timeout.
                if (officialPlay.HasExited && GameProcess == null)
                    break;
                var games = Process.GetProcessesByName("Fallout76");
                if (games.Length > 0)
                {
                    // Keeps the first match and disposes the others. Handles from polls that found
                    // nothing are disposed on the next line.
                    GameProcess = games[0];
                    foreach (var g in games.Skip(1)) { try { g.Dispose(); } catch { } }
                    break;
                }
                foreach (var g in games) { try { g.Dispose(); } catch { } }
                Thread.Sleep(250);
            }
            // A final scan catches marker lines written between the last poll and the end of the
            // loop.
            PumpSeenFromLog(OfficialLogPath, sharedLog);
            // Port, upstream and session id are parsed once here. Lines the helper writes later
            // are only forwarded and flagged, never parsed.
            TryParseOfficialMeta(OfficialLogPath, sharedLog);
            // Last look after the wait ends by timeout or helper exit. Surplus matches are
            // disposed.
            if (GameProcess == null)
            {
                var games = Process.GetProcessesByName("Fallout76");
                if (games.Length > 0) GameProcess = games[0];
                foreach (var g in games.Skip(1)) { try { g.Dispose(); } catch { } }
            }
            if (GameProcess == null)
            {
                // The error message tells apart a helper that exited (with its formatted exit
                // code) from one still running when the timeout hit.
                if (officialPlay.HasExited)
                {
                    int exit = officialPlay.ExitCode;
                    // A hostfxr or framework-missing exit code adds a hint about official-play.log
                    // and runtimeconfig.json to the message.
                    bool hostFxr = DotNetRuntime.IsHostFxrFrameworkError(exit)
                                   || exit == DotNetRuntime.FrameworkMissingFailure;
                    if (hostFxr && LastRuntimeCheck is { Ok: false })
                        throw new DotNetRuntimeMissingException(LastRuntimeCheck,
                            DotNetRuntime.FriendlyHostFxrMessage(exit, LastRuntimeCheck));
                    throw new Exception(
                        "OfficialPlay did not start Fallout76 (officialPlay exited=" + DotNetRuntime.FormatExitCode(exit) + (hostFxr ? "; .NET hostfxr error — runtimes look installed, see official-play.log / runtimeconfig.json" : "") + "). See " + OfficialLogPath);
                }
                throw new Exception("OfficialPlay did not start Fallout76 (officialPlay exited=still-running). See " + OfficialLogPath);
            }

            // Empty when no local port was parsed. In that case the keepalive below is also
            // skipped.
            BindAddr = LocalHttpPort != 0 ? $"127.0.0.1:{LocalHttpPort}" : "";
            log?.Invoke($"bind={BindAddr} mode=official-LaunchToIP upstream={UpstreamHost}:{UpstreamPort}");
            log?.Invoke($"official markers relay={SawRelayLine} patchHttp={SawPatchHttpLine} patchLoose={SawPatchLooseLine} launchingFo76={SawLaunchingFo76} processStartInfo={SawProcessStartInfo}");
            log?.Invoke($"PID {GameProcess.Id} from official startfo76 (DD did not create the process)");
            log?.Invoke("launcherSessionId=" + LauncherSessionId);
            if (SawPatchLooseLine && SawPatchHttpLine)
                LastPatch = new Fo76ExePatch.PatchResult(true, true, LocalHttpPort, "official FOPatch");

            // Needs both the session id and the local port. Any previous keepalive is disposed
            // first, so at most one runs per instance.
            if (!string.IsNullOrEmpty(LauncherSessionId) && LocalHttpPort != 0)
            {
                keepAlive?.Dispose();
                keepAlive = new SessionKeepAlive(AuthHost, AuthHttpsPort, LauncherSessionId, joinPassword, LocalHttpPort, log);
                keepAlive.Start(GameProcess);
            }
            else
                log?.Invoke("WARNING: keepalive not started (missing launcher-session-id or local-http-port from official log)");
        }

        /// <summary>
        /// Reads each file whole on every call. A missing or locked file is skipped and tried again
        /// on the next poll. The cost grows with log size since nothing is remembered between
        /// calls.
        /// </summary>
        private void PumpSeenFromLog(params string[] paths)
        {
            foreach (var path in paths)
            {
                if (!File.Exists(path)) continue;
                string text;
                try { text = File.ReadAllText(path); } catch { continue; }
                if (text.Contains("Relay listening on localhost:", StringComparison.Ordinal)) SawRelayLine = true;
                if (text.Contains("Patching FO76 exe to communicate to http port", StringComparison.Ordinal)) SawPatchHttpLine = true;
                if (text.Contains("Patching FO76 exe to load loose files", StringComparison.Ordinal)) SawPatchLooseLine = true;
                if (text.Contains("Launching FO76", StringComparison.Ordinal)) SawLaunchingFo76 = true;
                if (text.Contains("ProcessStartInfo[", StringComparison.Ordinal)) SawProcessStartInfo = true;
            }
        }

        /// <summary>
        /// Example: the line "Relay listening on localhost:5050, forwarding to H:443" gives rest "
        /// 5050, forwarding to H:443". The text before the comma trims to 5050, which becomes
        /// LocalHttpPort. The text after "forwarding to " splits into H and 443, which become
        /// UpstreamHost and UpstreamPort. official-play.log is read before Log.txt, so values from
        /// Log.txt win.
        /// </summary>
        private void TryParseOfficialMeta(params string[] paths)
        {
            foreach (var path in paths)
            {
                if (!File.Exists(path)) continue;
                string[] lines;
                try { lines = File.ReadAllLines(path); } catch { continue; }
                foreach (var line in lines)
                {
                    var relayIdx = line.IndexOf("Relay listening on localhost:", StringComparison.Ordinal);
                    if (relayIdx >= 0)
                    {
                        var rest = line[(relayIdx + "Relay listening on localhost:".Length)..];
                        var comma = rest.IndexOf(',');
                        // ushort parsing rejects anything outside 0 to 65535, which leaves
                        // LocalHttpPort unchanged.
                        if (comma >= 0 && ushort.TryParse(rest[..comma].Trim(), out var port))
                            LocalHttpPort = port;
                        var fwd = rest.IndexOf("forwarding to ", StringComparison.Ordinal);
                        if (fwd >= 0)
                        {
                            var addr = rest[(fwd + "forwarding to ".Length)..].Trim();
                            // Exactly two parts are required. An address holding more colons, such
                            // as an IPv6 literal, is ignored and the earlier upstream stays.
                            var parts = addr.Split(':');
                            if (parts.Length == 2 && int.TryParse(parts[1], out var up))
                            {
                                UpstreamHost = parts[0].Trim();
                                UpstreamPort = up;
                            }
                        }
                        SawRelayLine = true;
                    }
                    var sidIdx = line.IndexOf("launcher-session-id=", StringComparison.Ordinal);
                    if (sidIdx >= 0)
                    {
                        var rest = line[(sidIdx + "launcher-session-id=".Length)..].Trim();
                        // The id ends at the first space or tab. With end at 0 the rest is already
                        // trimmed, so that case cannot occur.
                        var end = rest.IndexOfAny(new[] { ' ', '\t' });
                        if (end > 0) rest = rest[..end];
                        if (!string.IsNullOrEmpty(rest)) LauncherSessionId = rest;
                    }
                    var locIdx = line.IndexOf("local-http-port=", StringComparison.Ordinal);
                    if (locIdx >= 0)
                    {
                        var rest = line[(locIdx + "local-http-port=".Length)..];
                        // Port given as "local-http-port=" also sets LocalHttpPort. It overrides a
                        // relay-line port read earlier in the same pass.
                        if (ushort.TryParse(FirstToken(rest), out var lp)) LocalHttpPort = lp;
                    }
                }
            }
        }

        /// <summary>
        /// Example: " 5050; next" trims to "5050; next", the first delimiter is ';' at index 4, and
        /// the result is "5050". With no delimiter the whole trimmed string comes back.
        /// </summary>
        private static string FirstToken(string s)
        {
            s = s.Trim();
            var end = s.IndexOfAny(new[] { ' ', '\t', ',', ';' });
            return end >= 0 ? s[..end] : s;
        }

        /// <summary>
        /// True for the literal "localhost" in any case, or for a loopback IP literal. Any other
        /// host name is false, since no DNS lookup happens here.
        /// </summary>
        private static bool IsLoopbackHost(string host) =>
            host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            (IPAddress.TryParse(host, out var h) && IPAddress.IsLoopback(h));

        // Host naming this PC (loopback or a NIC IP).
        private static bool IsLocalHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return false;
            if (IsLoopbackHost(host)) return true;
            if (!IPAddress.TryParse(host, out var a)) return false;
            try
            {
                // Only interfaces that are up and only IPv4 unicast addresses are compared.
                // Enumeration errors fall through to false.
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                        if (ua.Address.AddressFamily == AddressFamily.InterNetwork && ua.Address.Equals(a))
                            return true;
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// A relay "Incoming" line is cut down to its HTTP request line. Example: "Client Relay
        /// HTTP Incoming: GET /x HTTP/1.1\r\nHost: h" becomes "Client Relay HTTP Request-Line: GET
        /// /x HTTP/1.1". Credential header lines and lines opening with '{' or '[' (JSON bodies)
        /// become empty and are dropped by the caller.
        /// </summary>
        private static string ScrubPlayLogLine(string line)
        {
            if (string.IsNullOrEmpty(line)) return line;
            var relay = line.IndexOf("Client Relay HTTP Incoming:", StringComparison.Ordinal);
            if (relay >= 0)
            {
                var rest = line[(relay + "Client Relay HTTP Incoming:".Length)..].TrimStart();
                var nl = rest.IndexOfAny(new[] { '\r', '\n' });
                var reqLine = nl < 0 ? rest : rest[..nl];
                return Redact("Client Relay HTTP Request-Line: " + reqLine.Trim());
            }
            if (line.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("Cookie:", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("X-S76-Launcher:", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("{") || line.StartsWith("["))
                return "";
            return Redact(line);
        }

        /// <summary>
        /// Matches three dot-separated base64url segments where the first starts with "eyJ", the
        /// encoded form of a JSON object opening.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex JwtLike = new(
            @"eyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+",
            System.Text.RegularExpressions.RegexOptions.Compiled);
        private static readonly System.Text.RegularExpressions.Regex Bearer = new(
            @"Bearer\s+\S+",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// JWTs are replaced first. The Bearer pass then turns "Bearer (jwt-redacted)" into "Bearer
        /// (redacted)". Hex runs of 32 or more characters bounded by word breaks are masked. Quoted
        /// JSON fields such as "password": "x" become "password":"(redacted)".
        /// </summary>
        private static string Redact(string s)
        {
            s = JwtLike.Replace(s, "(jwt-redacted)");
            s = Bearer.Replace(s, "Bearer (redacted)");
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\b[A-Fa-f0-9]{32,}\b", "(hex-redacted)");
            s = System.Text.RegularExpressions.Regex.Replace(s,
                @"""(access_token|refresh_token|id_token|token|password|secret|authorization)""\s*:\s*""[^""]*""",
                @"""$1"":""(redacted)""",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return s;
        }

        /// <summary>
        /// Runs on text that has already been scrubbed. Lines with "password=" survive only as
        /// status phrases (set, empty, accepted), and common HTTP header lines are dropped as
        /// noise.
        /// </summary>
        private static bool ShouldForwardOfficialLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return false;
            if (line.Contains("API Key:", StringComparison.OrdinalIgnoreCase)) return false;
            if (line.Contains("password=", StringComparison.OrdinalIgnoreCase) &&
                !line.Contains("password=set", StringComparison.OrdinalIgnoreCase) &&
                !line.Contains("password=empty", StringComparison.OrdinalIgnoreCase) &&
                !line.Contains("password accepted", StringComparison.OrdinalIgnoreCase))
                return false;
            if (line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("Content-", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("User-Agent:", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("Accept", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("Upgrade:", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("Sec-WebSocket", StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }

        /// <summary>
        /// Same phrases as PumpSeenFromLog but checked per line. A line removed by scrubbing or
        /// filtering sets no flag here; the whole-file scan still catches it.
        /// </summary>
        private void NoteMarkers(string line)
        {
            if (line.Contains("Relay listening on localhost:", StringComparison.Ordinal)) SawRelayLine = true;
            if (line.Contains("Patching FO76 exe to communicate to http port", StringComparison.Ordinal)) SawPatchHttpLine = true;
            if (line.Contains("Patching FO76 exe to load loose files", StringComparison.Ordinal)) SawPatchLooseLine = true;
            if (line.Contains("Launching FO76", StringComparison.Ordinal)) SawLaunchingFo76 = true;
            if (line.Contains("ProcessStartInfo[", StringComparison.Ordinal)) SawProcessStartInfo = true;
        }

        /// <summary>
        /// Order matters: scrub first so filters and markers see redacted text, then filter, then
        /// flag markers, then log.
        /// </summary>
        private void ForwardRelayLine(string? line, Action<string>? log)
        {
            var scrubbed = ScrubPlayLogLine(line ?? "");
            if (string.IsNullOrEmpty(scrubbed) || !ShouldForwardOfficialLine(scrubbed)) return;
            NoteMarkers(scrubbed);
            log?.Invoke("[official] " + scrubbed);
        }

        /// <summary>
        /// Ends when ReadLineAsync returns null, meaning the helper closed the stream. Read errors
        /// end the task silently.
        /// </summary>
        private async Task TailStream(StreamReader reader, Action<string>? log, CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                    if (line is null) break;
                    ForwardRelayLine(line, log);
                }
            }
            catch (OperationCanceledException) { }
            catch { }
        }

        /// <summary>
        /// Polls every 250 ms, reopening the file each time with FileShare.ReadWrite so the helper
        /// can keep writing. Reading resumes at the saved offset, and only growth beyond that
        /// offset is read.
        /// </summary>
        private async Task TailFile(string path, Action<string>? log, CancellationToken ct)
        {
            long pos = 0;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        if (File.Exists(path))
                        {
                            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                            if (fs.Length > pos)
                            {
                                fs.Seek(pos, SeekOrigin.Begin);
                                using var sr = new StreamReader(fs, System.Text.Encoding.UTF8);
                                string? line;
                                while ((line = await sr.ReadLineAsync(ct).ConfigureAwait(false)) != null)
                                    ForwardRelayLine(line, log);
                                pos = fs.Position;
                            }
                        }
                    }
                    catch { }
                    // Cancelling the token makes this delay throw OperationCanceledException,
                    // which the outer catch turns into a normal exit.
                    await Task.Delay(250, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Cancels the readers before stopping the helper, then nulls each field, so a second call
        /// does nothing more than the name-based kill in StopOfficialPlay.
        /// </summary>
        public void Dispose()
        {
            try { logTailCts?.Cancel(); } catch { }
            logTailCts?.Dispose();
            logTailCts = null;
            keepAlive?.Dispose();
            keepAlive = null;
            StopOfficialPlay();
        }

        public void StopOfficialPlay()
        {
            try
            {
                // Killing the whole tree also ends descendants still attached to the helper, which
                // can include the game it spawned.
                if (officialPlay is { HasExited: false })
                    officialPlay.Kill(entireProcessTree: true);
            }
            catch { }
            officialPlay = null;
            // Also kills every process with the helper's name, including ones this instance did
            // not start.
            foreach (var p in Process.GetProcessesByName("DD-FO76.OfficialPlay"))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
            }
        }
    }
}
