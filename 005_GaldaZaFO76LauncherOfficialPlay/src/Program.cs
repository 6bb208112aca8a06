/*
 * Runs in one of two modes. With "startfo76" first, it starts the game executable with the
 * remaining arguments and hands the new PID and the --launcher-pipe value to
 * GameProcessLifetime.Report. Otherwise it parses options, rewrites and loads the settings file
 * for helper mode, resolves the host to IPv4, tries auto sign-in and calls
 * ClientHelper.LaunchToIP, then blocks until Ctrl+C or ClientStopped. Log messages are filtered by
 * SafeRelayLines and RedactSecrets before reaching the console and the official-play.log sidecar.
 * Main returns 0 on success, 1 on a fatal error, 2 for missing options, 3 for a missing game
 * directory and 6 when the launch fails.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Server76.Common;
using Server76.Logic.Common;

namespace GaldaZa.FO76Launcher.OfficialPlay;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Checked before option parsing, so the arguments of this mode never pass through the
        // option switch below.
        if (args.Length >= 1 && args[0] == "startfo76")
            return StartFO76(args);

        string? host = null, gameDir = null, settings = null, log = null;
        ushort httpsPort = 2102;
        int worldId = 1;

        // Moves index onto the consumed value; at the end of args it returns null without moving,
        // so a trailing "--host" leaves host null and the required-option check fails.
        string? ArgValue(ref int index)
        {
            if (index + 1 >= args.Length) return null;
            return args[++index];
        }

        for (int i = 0; i < args.Length; i++)
        {
            // Unknown arguments fall through the switch and are ignored.
            switch (args[i])
            {
                case "--host": host = ArgValue(ref i); break;
                case "--game-dir": gameDir = ArgValue(ref i); break;
                // A missing or out-of-range value, such as 70000, fails ushort.TryParse and keeps
                // the default 2102.
                case "--https-port": if (ushort.TryParse(ArgValue(ref i), out var parsedPort)) httpsPort = parsedPort; break;
                case "--world-id": if (int.TryParse(ArgValue(ref i), out var parsedWorldId)) worldId = parsedWorldId; break;
                case "--settings": settings = ArgValue(ref i); break;
                case "--log-file": log = ArgValue(ref i); break;
                case "--help":
                case "-h":
                    Console.WriteLine("DD-FO76.OfficialPlay — ClientHelper.LaunchToIP host");
                    Console.WriteLine("  --game-dir DIR --host HOST [--https-port 2102] [--world-id 1]");
                    return 0;
            }
        }

        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(gameDir))
        {
            Console.Error.WriteLine("OfficialPlay: --host and --game-dir are required.");
            return 2;
        }
        if (!Directory.Exists(gameDir))
        {
            Console.Error.WriteLine("OfficialPlay: game dir missing: " + gameDir);
            return 3;
        }

        if (log == null) log = Path.Combine(AppContext.BaseDirectory, "Log.txt");
        // The sidecar sits next to the log file, while StartFO76 appends to official-play.log in
        // the executable's directory, so both write one file only when --log-file is omitted or
        // points there.
        var sidecar = Path.Combine(Path.GetDirectoryName(log)!, "official-play.log");
        if (settings == null) settings = Path.Combine(AppContext.BaseDirectory, "Server76Settings.json");

        int exitCode;
        try
        {
            Logging.Init(log, LogLevel.Verbose);
            Logging.LinkWriter(LogLevel.Informational, LogLevel.Verbose, true);
            // Emptied at the start of each run; a write failure is ignored and later appends still
            // try.
            try { File.WriteAllText(sidecar, ""); } catch { }
            // Only this subscriber's output is filtered; what Logging writes to the file set up by
            // Init does not pass through SafeRelayLines.
            Logging.AddSubscriber((_, msg) => EmitSafe(msg, true, sidecar));

            // The file is rewritten before ConfigureFile and LoadSettings read it, and the loaded
            // values are then overridden below and saved again, so earlier contents of the file
            // never survive.
            EnsureClientSettings(settings, gameDir, httpsPort);
            Settings.ConfigureFile(settings, false);
            Settings.LoadSettings(false);
            var s = Settings.Instance;
            s.GameDirectory = gameDir;
            s.GameExecutable = "Fallout76.exe";
            s.HttpsPort = httpsPort;
            s.UdpPort = 7600;
            s.Mods = true;
            // Auto-login starts off; AutoLogin.TryApply turns it on only after a successful login.
            s.UseAutoLogin = false;
            s.AutoLoginGUID = "";
            s.ManagementEnabled = false;
            s.EULAAccepted = true;
            s.CheckForUpdates = false;
            s.NotifyOnUpdate = false;
            s.AutoUpdate = false;
            s.RunServerAs = Settings.RunServerAsTypes.Helper;
            // Chosen anew on each run within 40000–60000 and saved, so consecutive launches may
            // use different local ports.
            s.LocalHttpPort = NetworkHelper.GetAvailablePort(40000, 60000);
            Settings.SaveSettings(false);

            Logging.Write(LogLevel.Informational,
                "DD-FO76 OfficialPlay v0.3.1 ClientHelper.LaunchToIP gameDir={0} host={1}:{2} localHttp={3} worldId={4}",
                gameDir, host, httpsPort, s.LocalHttpPort, worldId);
            Logging.Write(LogLevel.Informational, "launcher-session-id={0}", LauncherSession.Id);
            Logging.Write(LogLevel.Informational, "local-http-port={0}", s.LocalHttpPort);

            var ipToUse = host;
            // IP literals pass unchanged; a host name takes its first IPv4 address, and a host
            // with no IPv4 address throws and ends with exit code 1.
            if (!IPAddress.TryParse(host, out _))
            {
                var resolved = System.Net.Dns.GetHostAddresses(host)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
                if (resolved == null) throw new Exception("Could not resolve " + host + " to IPv4.");
                ipToUse = resolved;
                Logging.Write(LogLevel.Informational, "Resolved {0} → {1}", host, ipToUse);
            }

            // Only whether the join password is set is logged, never its value.
            var joinPassword = Environment.GetEnvironmentVariable("DDFO76_OFFICIAL_JOIN_PASSWORD") ?? "";
            Logging.Write(LogLevel.Informational, "joinPassword={0}",
                string.IsNullOrEmpty(joinPassword) ? "empty" : "set");

            var expectedFallout = Path.Combine(gameDir, "Fallout76.exe");
            // Logs the command line the startfo76 mode is expected to receive without starting
            // anything; the pipe argument appears as the literal text <generated>.
            LogProcessStartInfo("helper-expected", new ProcessStartInfo
            {
                FileName = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName
                    ?? "DD-FO76.OfficialPlay.exe",
                Arguments = "startfo76 \"" + expectedFallout + "\" --launcher-pipe=<generated>",
                UseShellExecute = true,
                WorkingDirectory = AppContext.BaseDirectory,
            });

            var api = new ClientHelper();
            api.InitSettings();

            // Runs before LaunchToIP, so UseAutoLogin and AutoLoginGUID are set by the time it is
            // called; TryApply catches its own errors, so a failed sign-in never stops the launch.
            AutoLogin.TryApply(ipToUse, httpsPort, joinPassword);
            if (!api.LaunchToIP(ipToUse, httpsPort, joinPassword, out string? err,
                    worldId, default(Guid)))
            {
                Logging.Write(LogLevel.Error, "LaunchToIP failed: {0}", err);
                Logging.Stop();
                return 6;
            }

            Logging.Write(LogLevel.Informational,
                "LaunchToIP OK — official startfo76 owns Fallout76; waiting (DD keepalive attaches by PID).");

            var exit = new ManualResetEventSlim(false);
            // Cancelling the event keeps Ctrl+C from ending the process at once, so the loop can
            // exit and api.Stop and Logging.Stop still run.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; exit.Set(); };
            api.ClientStopped += () => exit.Set();
            while (!exit.Wait(1000)) { }

            try { api.Stop(); } catch { }
            Logging.Write(LogLevel.Informational, "OfficialPlay stopped.");
            Logging.Stop();
            exitCode = 0;
        }
        catch (Exception ex)
        {
            // Each step has its own try, so a broken logger cannot hide the console message or
            // change the exit code.
            try { Logging.Write(LogLevel.Error, "OfficialPlay fatal: {0}", ex); } catch { }
            try { Console.Error.WriteLine("OfficialPlay fatal: " + ex.GetBaseException().Message); } catch { }
            try { Logging.Stop(); } catch { }
            exitCode = 1;
        }

        return exitCode;
    }

    /// <summary>
    /// Takes args[1] as the game path with whitespace and quotes trimmed, pulls out
    /// --launcher-pipe=VALUE and joins the rest with spaces as game arguments. Emit writes straight
    /// to the console and the sidecar, bypassing Logging. After GameProcessLauncher.Start it
    /// reports the PID when a pipe value was given, waits 500 ms and returns 0; it returns 2 for a
    /// missing path, 1 if starting throws or yields null, and 3 if the report throws.
    /// </summary>
    private static int StartFO76(string[] args)
    {
        void Emit(string line)
        {
            try { Console.WriteLine(line); } catch { }
            try
            {
                var sidecar = Path.Combine(AppContext.BaseDirectory, "official-play.log");
                File.AppendAllText(sidecar, line + Environment.NewLine);
            }
            catch { }
        }

        if (args.Length < 2) { Console.Error.WriteLine("startfo76: missing Fallout76.exe path"); return 2; }
        var gamePath = args[1].Trim().Trim('"');
        string? pipeHandle = null;
        var passThrough = new List<string>();
        for (int i = 2; i < args.Length; i++)
        {
            var a = args[i];
            if (a.StartsWith("--launcher-pipe=", StringComparison.Ordinal))
                pipeHandle = a.Substring("--launcher-pipe=".Length);
            else passThrough.Add(a);
        }

        var gameParams = string.Join(" ", passThrough);
        // This start info is only logged; the process itself comes from GameProcessLauncher.Start
        // with the same path and arguments.
        var psi = new ProcessStartInfo
        {
            FileName = gamePath,
            WorkingDirectory = Path.GetDirectoryName(gamePath) ?? "",
            Arguments = gameParams,
            UseShellExecute = true,
        };

        Emit("ProcessStartInfo[Fallout76]: FileName=" + psi.FileName);
        Emit("ProcessStartInfo[Fallout76]: WorkingDirectory=" + psi.WorkingDirectory);
        Emit("ProcessStartInfo[Fallout76]: Arguments=" +
             (string.IsNullOrEmpty(gameParams) ? "(none)" : RedactSecrets(gameParams)));
        Emit("ProcessStartInfo[Fallout76]: UseShellExecute=" + psi.UseShellExecute);
        Emit("ProcessStartInfo[Fallout76]: EnvironmentKeys=(inherited-default; UseShellExecute=true)");

        Process? game;
        try
        {
            game = GameProcessLauncher.Start(gamePath, gameParams);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("startfo76 failed: " + ex.GetBaseException().Message);
            return 1;
        }

        if (game == null) { Console.Error.WriteLine("startfo76: Process.Start returned null"); return 1; }
        try { Console.WriteLine("startfo76 PID=" + game.Id); Console.WriteLine("Launching FO76 from " + gamePath); } catch { }

        if (!string.IsNullOrEmpty(pipeHandle))
        {
            try { GameProcessLifetime.Report(pipeHandle, game.Id); }
            catch (Exception ex)
            {
                Console.Error.WriteLine("startfo76 pipe report failed: " + ex.GetBaseException().Message);
                return 3;
            }
        }

        Thread.Sleep(500);
        return 0;
    }

    /// <summary>
    /// Writes five lines per start info tagged with the label; all begin with "ProcessStartInfo[",
    /// which SafeRelayLines lets through to console and sidecar. Any exception is swallowed.
    /// </summary>
    private static void LogProcessStartInfo(string label, ProcessStartInfo psi)
    {
        try
        {
            var safe = RedactSecrets(psi.Arguments ?? "");
            Logging.Write(LogLevel.Informational, "ProcessStartInfo[{0}]: FileName={1}", label, psi.FileName);
            Logging.Write(LogLevel.Informational, "ProcessStartInfo[{0}]: WorkingDirectory={1}", label, psi.WorkingDirectory);
            Logging.Write(LogLevel.Informational, "ProcessStartInfo[{0}]: Arguments={1}", label,
                string.IsNullOrEmpty(safe) ? "(none)" : safe);
            Logging.Write(LogLevel.Informational, "ProcessStartInfo[{0}]: UseShellExecute={1}", label, psi.UseShellExecute);
            Logging.Write(LogLevel.Informational, "ProcessStartInfo[{0}]: EnvironmentKeys=(inherited; values not logged)", label);
        }
        catch { }
    }

    /// <summary>
    /// Creates the directory if needed and overwrites the settings file with fixed indented JSON in
    /// which only gameDir and httpsPort vary. Values such as ManagementPort 7610 and an empty
    /// ServerPassword are not overridden later in Main.
    /// </summary>
    private static void EnsureClientSettings(string settingsPath, string gameDir, int httpsPort)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(settingsPath))!);
        var doc = new
        {
            Locale = "en",
            GameDirectory = gameDir,
            GameExecutable = "Fallout76.exe",
            UdpPort = 7600,
            HttpsPort = httpsPort,
            ManagementPort = 7610,
            ManagementEnabled = false,
            Mods = true,
            UseAutoLogin = false,
            AutoLoginGUID = "",
            RunServerAs = (int)Settings.RunServerAsTypes.Helper,
            EULAAccepted = true,
            CheckForUpdates = false,
            NotifyOnUpdate = false,
            AutoUpdate = false,
            LogLevel = (int)LogLevel.Verbose,
            DiffServer = "https://updates.example/diffs/",
            UpdateServer = "https://updates.example/releases/",
            ServerPassword = "",
            PeerTimeoutSeconds = 60,
        };
        File.WriteAllText(settingsPath, JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// toConsole gates only console output; each line is still appended to the sidecar, and errors
    /// on either write are ignored line by line.
    /// </summary>
    private static void EmitSafe(string msg, bool toConsole, string toSidecar)
    {
        foreach (var line in SafeRelayLines(msg))
        {
            if (toConsole)
                try { Console.WriteLine(line); } catch { }
            try { File.AppendAllText(toSidecar, line + Environment.NewLine); } catch { }
        }
    }

    /// <summary>
    /// Yields at most one line per message. A message holding "Client Relay HTTP Incoming:" gives
    /// only the first line after that marker, relabelled as a Request-Line; otherwise the first
    /// line passes if it carries an allow-listed marker, is dropped if it looks like a header, JSON
    /// or a token or password field, and otherwise passes only when shorter than 300 characters and
    /// free of a JWT-shaped token. Example: "Informational: Client Relay HTTP Incoming: GET /x
    /// HTTP/1.1\nHost: a" yields "Client Relay HTTP Request-Line: GET /x HTTP/1.1".
    /// </summary>
    internal static IEnumerable<string> SafeRelayLines(string msg)
    {
        if (string.IsNullOrEmpty(msg)) yield break;

        // Combined Https/LauncherHttp logger lines: emit Request-Line only, not headers/body.
        int reqIdx = msg.IndexOf("Client Relay HTTP Incoming:", StringComparison.Ordinal);
        if (reqIdx >= 0)
        {
            var rest = msg.Substring(reqIdx + "Client Relay HTTP Incoming:".Length).TrimStart();
            var first = FirstLine(rest);
            if (!string.IsNullOrEmpty(first))
                yield return RedactSecrets("Client Relay HTTP Request-Line: " + first);
            yield break;
        }

        var firstLine = FirstLine(msg);
        // Only the first line is tested, so later lines of a message never reach the output;
        // "password accepted" ignores case, every other marker matches exactly.
        if (firstLine.Contains("Client Relay HTTP Request-Line:", StringComparison.Ordinal) ||
            firstLine.Contains("Client Relay HTTP Response-Line:", StringComparison.Ordinal) ||
            firstLine.Contains("Client Relay WS Response-Line:", StringComparison.Ordinal) ||
            firstLine.Contains("Relay listening on localhost:", StringComparison.Ordinal) ||
            firstLine.Contains("Launching FO76", StringComparison.Ordinal) ||
            firstLine.Contains("ProcessStartInfo[", StringComparison.Ordinal) ||
            firstLine.Contains("Patching FO76", StringComparison.Ordinal) ||
            firstLine.Contains("launcher-session-id=", StringComparison.Ordinal) ||
            firstLine.Contains("local-http-port=", StringComparison.Ordinal) ||
            firstLine.Contains("startfo76 PID=", StringComparison.Ordinal) ||
            firstLine.Contains("joinPassword=", StringComparison.Ordinal) ||
            firstLine.Contains("LaunchToIP", StringComparison.Ordinal) ||
            firstLine.Contains("OfficialPlay", StringComparison.Ordinal) ||
            firstLine.Contains("Relay connected", StringComparison.Ordinal) ||
            firstLine.Contains("[Web] Calling host", StringComparison.Ordinal) ||
            firstLine.Contains("Websocket creation", StringComparison.Ordinal) ||
            firstLine.Contains("password accepted", StringComparison.OrdinalIgnoreCase) ||
            firstLine.Contains("Game process exited", StringComparison.Ordinal))
        {
            yield return RedactSecrets(firstLine);
            yield break;
        }

        // Runs after the allow-list, so an allow-listed line starting with "{" is still emitted,
        // only redacted.
        if (firstLine.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase) ||
            firstLine.StartsWith("Cookie:", StringComparison.OrdinalIgnoreCase) ||
            firstLine.StartsWith("{") || firstLine.StartsWith("[") ||
            firstLine.Contains("\"access_token\"", StringComparison.OrdinalIgnoreCase) ||
            firstLine.Contains("\"password\"", StringComparison.OrdinalIgnoreCase))
            yield break;

        // Longer lines are dropped whole rather than shortened.
        if (firstLine.Length > 0 && firstLine.Length < 300 && !firstLine.Contains("\n") && !JwtLike.IsMatch(firstLine))
            yield return RedactSecrets(firstLine);
    }

    /// <summary>
    /// Skips past the first level marker found in the order Informational, Verbose, Error (by that
    /// priority, not by position), then keeps the text up to the first CR or LF, trimmed. Example:
    /// "[x] Verbose: Relay connected\r\nmore" gives "Relay connected"; text with no marker starts
    /// from its beginning.
    /// </summary>
    private static string FirstLine(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        int infoAt = text.IndexOf("Informational: ", StringComparison.Ordinal);
        int verboseAt = text.IndexOf("Verbose: ", StringComparison.Ordinal);
        int errorAt = text.IndexOf("Error: ", StringComparison.Ordinal);
        int start = -1;
        if (infoAt >= 0) start = infoAt + "Informational: ".Length;
        else if (verboseAt >= 0) start = verboseAt + "Verbose: ".Length;
        else if (errorAt >= 0) start = errorAt + "Error: ".Length;
        var rest = start >= 0 ? text.Substring(start) : text;
        int nl = rest.IndexOfAny(new[] { '\r', '\n' });
        var first = nl < 0 ? rest : rest.Substring(0, nl);
        return first.Trim();
    }

    /// <summary>
    /// Three dot-separated base64url segments, the first starting with "eyJ"; SafeRelayLines uses
    /// it to drop a line and RedactSecrets to replace a match.
    /// </summary>
    private static readonly Regex JwtLike = new(
        @"eyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+",
        RegexOptions.Compiled);
    private static readonly Regex Bearer = new(
        @"Bearer\s+\S+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches a listed key in quotes followed by a quoted string, ignoring case; a non-string
    /// value such as "password": null is not matched, and the replacement keeps the key as written.
    /// </summary>
    private static readonly Regex JsonSecret = new(
        @"""(access_token|refresh_token|id_token|token|password|secret|authorization)""\s*:\s*""[^""]*""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Replaces JWT-shaped tokens, then Bearer values, then JSON secret fields, then runs of 32 or
    /// more hex characters unless the text holds "launcher-session-id=". A result still starting
    /// with Authorization:, Cookie: or X-S76-Launcher: is cut to the name plus " (redacted)", so
    /// "Bearer abc.def" becomes "Bearer (redacted)" and "Cookie: a=b" becomes "Cookie: (redacted)".
    /// </summary>
    internal static string RedactSecrets(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        bool keepLongHex = s.Contains("launcher-session-id=", StringComparison.Ordinal);
        s = JwtLike.Replace(s, "(jwt-redacted)");
        s = Bearer.Replace(s, "Bearer (redacted)");
        s = JsonSecret.Replace(s, "\"$1\":\"(redacted)\"");
        if (!keepLongHex)
            s = Regex.Replace(s, @"\b[A-Fa-f0-9]{32,}\b", "(hex-redacted)");
        if (s.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase) ||
            s.StartsWith("Cookie:", StringComparison.OrdinalIgnoreCase) ||
            s.StartsWith("X-S76-Launcher:", StringComparison.OrdinalIgnoreCase))
        {
            var colon = s.IndexOf(':');
            return s.Substring(0, colon + 1) + " (redacted)";
        }
        return s;
    }
}
