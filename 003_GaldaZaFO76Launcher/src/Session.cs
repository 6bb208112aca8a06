/*
 * Recovers launcher settings from an earlier install folder, keeps the server join password in
 * state in protected form, and uses that password to authorize a launcher session with the server
 * before and during a game run. PreviousInstall picks one earlier install from sibling folders and
 * desktop shortcut targets. It fills only empty state keys from that install's state.json, then
 * falls back to protecting a plaintext password from its launcher.json, writing changes back with
 * Core.SaveState. ServerJoinAuth chooses the password and calls /s76/auth/required and
 * /s76/auth/validate over HTTPS, throwing when in-game login would fail. SessionKeepAlive repeats
 * that validation on a background thread every 30 seconds until the game process exits or it is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Microsoft.Win32;

namespace GaldaZa.FO76Launcher
{
    /// <summary>
    /// Recovers the playtest file set + last-used account from a previous RENLAVO-FO76 install.
    /// Each build lives in its own RENLAVO-FO76-Launcher-&lt;version&gt; dir, so a fresh install would otherwise leave
    /// the player unable to log in (no playtest files) and forced to re-pick their account.
    /// Sources, merged fill-only (never overwrites a value the new install already has):
    ///   1) sibling RENLAVO-FO76-Launcher-* dirs next to the current install, then desktop shortcut targets
    ///   2) their state\state.json
    ///   3) their launcher.json serverJoinPassword -> re-protected into state
    /// </summary>
    public static class PreviousInstall
    {
        // state.json key for the protected join password.
        public const string ProtectedKey = "serverJoinPasswordProtected";
        // Desktop shortcut whose target is a previous install (AutoUpdate re-points it).
        public const string ShortcutName = "RENLAVO-FO76.lnk";

        /// <summary>
        /// One catch-all wraps the lookup and both fill steps, so any failure, such as an
        /// unreadable folder or a non-string JSON value, silently ends the import. ImportState runs
        /// first: when it copies the previous protected password, ImportPassword finds the key
        /// filled and returns at once. The launcher.json fallback therefore only runs when no
        /// protected value came across.
        /// </summary>
        public static void Import(JsonObject st, Config cfg)
        {
            try
            {
                var prev = FindPreviousDir();
                if (prev == null) return;
                ImportState(st, Path.Combine(prev, "state", "state.json"));
                ImportPassword(st, prev);
            }
            catch { /* best-effort recovery */ }
        }

        public static string FindPreviousDir()
        {
            // Normalized so that AddCandidate can exclude the running install by comparing full
            // paths.
            var self = Path.GetFullPath(Core.AppDir);
            // Each candidate is (path, exe last-write, build version). Order: highest version
            // first; mtime only breaks ties.
            void AddCandidate(string dir, List<(string path, DateTime mtime, Version ver)> candidates)
            {
                // GetDirectoryName of a shortcut target can be null, and such entries are dropped
                // here.
                if (string.IsNullOrEmpty(dir)) return;
                try
                {
                    // Normalizing lets a shortcut target match self. A folder found both as a
                    // sibling and through a shortcut is added twice, which does not matter because
                    // only the top sorted path is returned.
                    dir = Path.GetFullPath(dir);
                    if (!Directory.Exists(dir)) return;
                    if (string.Equals(dir, self, StringComparison.OrdinalIgnoreCase)) return;
                    // A folder only counts as an install when it holds the launcher executable,
                    // whose write time later breaks version ties.
                    if (!File.Exists(Path.Combine(dir, Updater.ExeName))) return;
                    var folder = Path.GetFileName(dir);
                    Version ver = null;
                    var dash = folder.LastIndexOf('-');
                    // The version is whatever follows the last dash. For example,
                    // "RENLAVO-FO76-Launcher-2.3.1" gives 2.3.1, while a suffix like "beta" fails
                    // to parse and leaves ver null.
                    if (dash >= 0 && Version.TryParse(folder[(dash + 1)..], out var v)) ver = v;
                    var exe = Path.Combine(dir, Updater.ExeName);
                    var mtime = File.GetLastWriteTimeUtc(exe);
                    candidates.Add((dir, mtime, ver));
                }
                catch { }
            }

            var candidates = new List<(string path, DateTime mtime, Version ver)>();
            // 1) Siblings in the parent dir (RENLAVO-FO76-Launcher-* payload dirs)
            var parent = Path.GetDirectoryName(self);
            if (parent != null)
            {
                try
                {
                    // Only folders matching the prefix pattern are considered. An error listing
                    // the parent abandons the sibling scan, but the shortcut scan still runs.
                    foreach (var d in Directory.GetDirectories(parent, Updater.FolderPrefix + "*"))
                        AddCandidate(d, candidates);
                }
                catch { }
            }
            // 2) Desktop shortcuts
            try
            {
                var desktopDirs = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
                };
                // Shortcut targets are read through the WScript.Shell COM object with late
                // binding. When that ProgID is not registered, the probe is skipped.
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType != null)
                {
                    dynamic shell = Activator.CreateInstance(shellType)!;
                    // Both the per-user and the all-users desktop are checked. A shortcut
                    // contributes the folder that contains its target.
                    foreach (var desk in desktopDirs)
                    {
                        var lnk = Path.Combine(desk, ShortcutName);
                        if (!File.Exists(lnk)) continue;
                        try
                        {
                            dynamic sc = shell.CreateShortcut(lnk);
                            var target = sc.TargetPath as string;
                            if (!string.IsNullOrEmpty(target))
                                AddCandidate(Path.GetDirectoryName(target), candidates);
                        }
                        catch { }
                    }
                }
            }
            catch { /* shortcut probe is best effort */ }

            // Candidates without a parsable version sort as 0.0.0. Folders ending "-2.3.1" and
            // "-beta" give 2.3.1 first even if the beta executable is newer, and two 2.3.1 folders
            // are decided by the later executable write time. Returns null when there are no
            // candidates.
            return candidates
                .OrderByDescending(c => c.ver ?? new Version(0, 0, 0))
                .ThenByDescending(c => c.mtime)
                .Select(c => c.path)
                .FirstOrDefault();
        }

        /// <summary>
        /// Merges only three top-level keys and the accounts map. A key counts as missing when it
        /// is absent, null or an empty string. Values must be JSON strings, because
        /// GetValue&lt;string&gt; throws otherwise and that aborts the whole import through
        /// Import's catch.
        /// </summary>
        private static void ImportState(JsonObject st, string prevStatePath)
        {
            if (!File.Exists(prevStatePath)) return;
            JsonObject prev;
            // A parse failure or a non-object root ends this step without touching state.
            try { prev = JsonNode.Parse(File.ReadAllText(prevStatePath)) as JsonObject; }
            catch { return; }
            if (prev == null) return;

            bool changed = false;
            foreach (var key in new[] { "clientFolder", "lastUser", ProtectedKey })
            {
                // Keys missing from the previous file are skipped, so they cannot blank out the
                // current value.
                var v = prev[key];
                if (v == null) continue;
                var current = st[key]?.GetValue<string>();
                if (string.IsNullOrEmpty(current))
                {
                    st[key] = v.GetValue<string>();
                    changed = true;
                }
            }

            // Merge per-account entries (fill-only, per account name).
            if (prev["accounts"] is JsonObject prevAccounts)
            {
                // The accounts object is attached to st even when nothing ends up copied, but in
                // that case it is not saved here.
                var acc = st["accounts"] as JsonObject ?? new JsonObject();
                st["accounts"] = acc;
                foreach (var kv in prevAccounts)
                {
                    // Entries already present for an account name win, and previous accounts with
                    // a null value are skipped.
                    if (acc[kv.Key] != null) continue;
                    if (kv.Value == null) continue;
                    acc[kv.Key] = kv.Value.GetValue<string>();
                    changed = true;
                }
            }

            // A single save covers every merged key.
            if (changed) Core.SaveState(st);
        }

        private static void ImportPassword(JsonObject st, string prevDir)
        {
            // Skip if this install already has a protected password.
            if (!string.IsNullOrEmpty(st[ProtectedKey]?.GetValue<string>())) return;

            // Prefer the previous install's own protected password.
            try
            {
                var prevState = Path.Combine(prevDir, "state", "state.json");
                // Copies the previous protected string unchanged instead of decrypting and
                // re-protecting it.
                if (File.Exists(prevState) && JsonNode.Parse(File.ReadAllText(prevState)) is JsonObject prevSt)
                {
                    var v = prevSt[ProtectedKey]?.GetValue<string>();
                    if (!string.IsNullOrEmpty(v))
                    {
                        st[ProtectedKey] = v;
                        Core.SaveState(st);
                        return;
                    }
                }
            }
            catch { }

            // Otherwise migrate plaintext serverJoinPassword out of the previous launcher.json.
            try
            {
                var prevCfg = Path.Combine(prevDir, "launcher.json");
                if (!File.Exists(prevCfg)) return;
                // The byte-order mark is trimmed so that a file saved with one parses the same as
                // a file without.
                var json = File.ReadAllText(prevCfg).TrimStart('\uFEFF');
                if (JsonNode.Parse(json) is not JsonObject root) return;
                var pwd = root["serverJoinPassword"]?.GetValue<string>();
                if (string.IsNullOrEmpty(pwd)) return;

                // A null result from Protect counts as failure and leaves state untouched. The
                // previous launcher.json is never modified here.
                var protectedPwd = Dpapi.Protect(pwd);
                if (protectedPwd == null) return;
                st[ProtectedKey] = protectedPwd;
                Core.SaveState(st);
            }
            catch { /* password import is fill-only and best-effort */ }
        }

        /// <summary>
        /// Returns the protected join password from state.json, decrypted, or null.
        /// </summary>
        public static string LoadProtected(JsonObject st)
        {
            // Any failure, including a missing key or Unprotect throwing, yields null. Callers
            // test with IsNullOrEmpty, so null and empty mean the same thing to them.
            try { return Dpapi.Unprotect(st[ProtectedKey]?.GetValue<string>())!; }
            catch { return null; }
        }

        /// <summary>
        /// An empty or null password removes the key, and state is saved only if something was
        /// actually removed. If Protect returns null, state keeps whatever value it had before.
        /// </summary>
        public static void SaveProtected(JsonObject st, string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                if (st.ContainsKey(ProtectedKey)) { st.Remove(ProtectedKey); Core.SaveState(st); }
                return;
            }
            var protectedPwd = Dpapi.Protect(password);
            if (protectedPwd == null) return;
            st[ProtectedKey] = protectedPwd;
            Core.SaveState(st);
        }

        /// <summary>
        /// Best-effort migration of any plaintext serverJoinPassword still in launcher.json.
        /// Protects it into state.json (unless state already holds one), clears cfg.serverJoinPassword
        /// and strips the plaintext from launcher.json.
        /// </summary>
        public static void MigrateFromLauncherJson(JsonObject st, Config cfg)
        {
            // An existing protected value is kept, so the plaintext becomes the stored password
            // only when state has none. If LoadProtected or SaveProtected throws, the catch leaves
            // the plaintext in cfg and on disk.
            try
            {
                if (string.IsNullOrEmpty(cfg.serverJoinPassword)) return;
                if (string.IsNullOrEmpty(LoadProtected(st)))
                    SaveProtected(st, cfg.serverJoinPassword);
                cfg.serverJoinPassword = "";
                // The in-memory copy is cleared first, then the file on disk.
                StripPlaintextPassword(Path.Combine(Core.AppDir, "launcher.json"));
            }
            catch { /* best-effort */ }
        }

        public static void StripPlaintextPassword(string path)
        {
            if (!File.Exists(path)) return;
            var json = File.ReadAllText(path).TrimStart('\uFEFF');
            // Comments are tolerated when parsing, but the rewrite below drops them and re-indents
            // the file. Exceptions here are not caught and reach the caller;
            // MigrateFromLauncherJson swallows them.
            if (JsonNode.Parse(json, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }) is not JsonObject root) return;
            if (root["serverJoinPassword"] == null) return;
            root.Remove("serverJoinPassword");
            // The whole file is rewritten from the parsed tree, minus the password key.
            File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>
    /// Authorizes this launcher session with Server76 when /s76/auth/required demands it
    /// for in-game login.
    /// Env var DDFO76_SERVER_JOIN_PASSWORD wins, then state.json protected password,
    /// then plaintext serverJoinPassword in launcher.json.
    /// </summary>
    public static class ServerJoinAuth
    {
        /// <summary>
        /// Without st the protected state value is never consulted. The method returns an empty
        /// string rather than null when no password is found.
        /// </summary>
        public static string ResolveJoinPassword(Config cfg, JsonObject st = null)
        {
            var env = Environment.GetEnvironmentVariable("DDFO76_SERVER_JOIN_PASSWORD");
            if (!string.IsNullOrEmpty(env)) return env;
            var protectedPwd = st != null ? PreviousInstall.LoadProtected(st) : null;
            if (!string.IsNullOrEmpty(protectedPwd)) return protectedPwd;
            if (!string.IsNullOrEmpty(cfg.serverJoinPassword)) return cfg.serverJoinPassword;
            return "";
        }

        /// <summary>
        /// Called before game launch: verifies what in-game login will check.
        /// Throws when password mode is required but the launcher has no password.
        /// </summary>
        public static void EnsureAuthorized(string host, int httpsPort, string launcherSessionId, string joinPassword, Action<string> log = null)
        {
            // A new client is created per call and disposed when the method returns.
            using var http = MakeHttp();
            bool required;
            try
            {
                using var doc = JsonDocument.Parse(
                    http.GetStringAsync($"https://{host}:{httpsPort}/s76/auth/required").GetAwaiter().GetResult());
                // A missing or false "required" means no password is needed. A non-boolean value
                // throws and is reported below as an unreachable endpoint.
                required = doc.RootElement.TryGetProperty("required", out var pr) && pr.GetBoolean();
            }
            catch (Exception ex)
            {
                // The base exception message surfaces the underlying socket or TLS error instead
                // of the wrapper text.
                throw new Exception("Could not reach /s76/auth/required: " + ex.GetBaseException().Message);
            }
            if (!required)
            {
                log?.Invoke("Server join password not required.");
                return;
            }

            if (string.IsNullOrEmpty(joinPassword))
                throw new Exception(
                    "This Server76 host requires a join password, but RENLAVO-FO76 has none configured. " +
                    "Set serverJoinPassword in launcher.json (or DDFO76_SERVER_JOIN_PASSWORD).");

            log?.Invoke("Authorizing launcher session with server join password…");
            using var body = new StringContent(JsonSerializer.Serialize(new { session = launcherSessionId, password = joinPassword }),
                Encoding.UTF8, "application/json");
            // The HTTP status is not consulted. The outcome rests only on the body's "ok" flag,
            // and a body that cannot be parsed raises its own exception.
            using var resp = http.PostAsync($"https://{host}:{httpsPort}/s76/auth/validate", body).GetAwaiter().GetResult();
            var json = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            bool ok = false; string error = null;
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("ok", out var po)) ok = po.GetBoolean();
                if (doc.RootElement.TryGetProperty("error", out var pe) && pe.ValueKind == JsonValueKind.String)
                    error = pe.GetString();
            }
            catch { throw new Exception("Server join auth returned unreadable response."); }
            // Error text supplied by the server becomes the exception message when present.
            if (!ok)
                throw new Exception(string.IsNullOrEmpty(error) ? "Server join password rejected." : error);
            log?.Invoke("Launcher session authorized for in-game login.");
        }

        /// <summary>
        /// Mirrors Server76 /session/login platform POST, returns auto-login GUID (or null).
        /// </summary>
        public static string TryPlatformAutoLoginGuid(
            string host, int httpsPort, string launcherSessionId,
            string username, string password, Action<string> log = null)
        {
            // A blank username or an empty password returns null without any network call.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password)) return null;
            using var http = MakeHttp();
            log?.Invoke("Requesting platform auto-login GUID…");
            var body = JsonSerializer.Serialize(new
            {
                username,
                password,
                client_id = "YOUR_CLIENT_ID",
                language = "en"
            });
            using var req = new HttpRequestMessage(HttpMethod.Post, $"https://{host}:{httpsPort}/session/login");
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            // The header ties this login request to the launcher session id.
            req.Headers.TryAddWithoutValidation("X-S76-Launcher", launcherSessionId);
            // Network errors from SendAsync are not caught in this method and reach the caller.
            using var resp = http.SendAsync(req).GetAwaiter().GetResult();
            var json = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode)
            {
                log?.Invoke("Platform login HTTP " + (int)resp.StatusCode + " — in-game sign-in will be required.");
                return null;
            }
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("platform", out var plat)) return null;
                // Any platform code other than 2000 is a failure. A missing or non-integer code
                // lets processing continue.
                if (plat.TryGetProperty("code", out var pc) && pc.TryGetInt32(out var code) && code != 2000)
                {
                    log?.Invoke("Platform login failed (code " + code + ") — in-game sign-in will be required.");
                    return null;
                }
                if (!plat.TryGetProperty("response", out var r)) return null;
                // master_account_id is preferred, with buid as the fallback. Non-string values use
                // their raw JSON text, so the number 12345 yields "12345".
                if (r.TryGetProperty("master_account_id", out var mid))
                {
                    var s = mid.ValueKind == JsonValueKind.String ? mid.GetString() : mid.ToString();
                    if (!string.IsNullOrWhiteSpace(s)) { log?.Invoke("Auto-login GUID acquired."); return s; }
                }
                if (r.TryGetProperty("buid", out var buid))
                {
                    var s = buid.ValueKind == JsonValueKind.String ? buid.GetString() : buid.ToString();
                    if (!string.IsNullOrWhiteSpace(s)) { log?.Invoke("Auto-login GUID acquired (buid)."); return s; }
                }
            }
            catch { log?.Invoke("Platform login response unreadable — in-game sign-in will be required."); }
            return null;
        }

        /// <summary>
        /// Restricts connections to TLS 1.2 and applies a 12-second timeout to each request.
        /// </summary>
        private static HttpClient MakeHttp()
        {
            var h = new HttpClientHandler
            {
                SslProtocols = System.Security.Authentication.SslProtocols.Tls12,
            };
            var c = new HttpClient(h);
            c.Timeout = TimeSpan.FromSeconds(12);
            return c;
        }
    }

    /// <summary>
    /// Keeps the upstream join-password session refreshed while Fallout76 runs and
    /// logs whether the local endpoint still answers.
    /// </summary>
    public sealed class SessionKeepAlive : IDisposable
    {
        /// <summary>
        /// Pause between keepalive rounds; each round runs at once after the previous wait.
        /// </summary>
        public static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

        private readonly string upstreamHost;
        private readonly int upstreamHttpsPort;
        private readonly string launcherSessionId;
        private readonly string joinPassword;
        private readonly ushort localHttpPort;
        private readonly Action<string> log;
        /// <summary>
        /// Cancelled by Dispose. Its wait handle also serves as the loop's interruptible sleep.
        /// </summary>
        private readonly CancellationTokenSource cts = new();
        private Thread thread;

        public SessionKeepAlive(string upstreamHost, int upstreamHttpsPort, string launcherSessionId,
            string joinPassword, ushort localHttpPort, Action<string> log = null)
        {
            this.upstreamHost = upstreamHost;
            this.upstreamHttpsPort = upstreamHttpsPort;
            this.launcherSessionId = launcherSessionId;
            // A null password becomes empty, so RefreshAuth skips validation instead of posting
            // null.
            this.joinPassword = joinPassword ?? "";
            this.localHttpPort = localHttpPort;
            this.log = log;
        }

        public void Start(Process game)
        {
            // A background thread, so it never keeps the launcher process alive on its own.
            thread = new Thread(() => Loop(game)) { IsBackground = true, Name = "RENLAVO-FO76-session-keepalive" };
            thread.Start();
            log?.Invoke($"keepalive started interval={Interval.TotalSeconds:0}s (auth/validate + local Platform probe)");
        }

        private void Loop(Process game)
        {
            // Round counter used only to number log lines.
            int n = 0;
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // If HasExited throws because the process can no longer be queried, the loop
                    // ends as if the handle were lost.
                    if (game.HasExited)
                    {
                        log?.Invoke("keepalive stop: Fallout76 exited");
                        break;
                    }
                }
                catch
                {
                    log?.Invoke("keepalive stop: game process handle lost");
                    break;
                }

                n++;
                try
                {
                    // Both checks run in every round. An exception from RefreshAuth, such as a
                    // failed POST, skips the probe for that round but the loop continues.
                    var authResult = RefreshAuth();
                    var platResult = ProbeLocalPlatform();
                    log?.Invoke($"keepalive#{n} auth={authResult} localProbe={platResult}");
                }
                catch (Exception ex)
                {
                    log?.Invoke($"keepalive#{n} error={ex.GetBaseException().Message}");
                }

                try
                {
                    // WaitOne returns true as soon as cancellation is signalled, ending the loop
                    // at once; otherwise it returns false after the full interval. The catch
                    // covers the handle being disposed by Dispose mid-wait.
                    if (cts.Token.WaitHandle.WaitOne(Interval))
                        break;
                }
                catch { break; }
            }
        }

        /// <summary>
        /// Reports a status string instead of throwing for the required check and for body parsing.
        /// Network errors from the POST still throw and are logged by Loop.
        /// </summary>
        private string RefreshAuth()
        {
            using var http = MakeHttp();
            bool required;
            try
            {
                using var doc = JsonDocument.Parse(
                    http.GetStringAsync($"https://{upstreamHost}:{upstreamHttpsPort}/s76/auth/required").GetAwaiter().GetResult());
                required = doc.RootElement.TryGetProperty("required", out var pr) && pr.GetBoolean();
            }
            catch (Exception ex)
            {
                return "required-fail:" + ex.GetBaseException().Message;
            }

            if (!required) return "ok-not-required";
            // Without a password, revalidation is skipped rather than reported as an error.
            if (string.IsNullOrEmpty(joinPassword)) return "skip-no-password";

            using var body = new StringContent(JsonSerializer.Serialize(new { session = launcherSessionId, password = joinPassword }),
                Encoding.UTF8, "application/json");
            using var resp = http.PostAsync($"https://{upstreamHost}:{upstreamHttpsPort}/s76/auth/validate", body).GetAwaiter().GetResult();
            var json = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean())
                    return "ok-revalidated";
                if (doc.RootElement.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String)
                    return "fail:" + err.GetString();
            }
            catch { }
            // Reached when the body has neither ok=true nor a string error. For example,
            // {"ok":false} with a 403 response yields "fail-http-403".
            return "fail-http-" + (int)resp.StatusCode;
        }

        /// <summary>
        /// Probes the local /s76/auth/required endpoint and reports the HTTP status it returns.
        /// </summary>
        private string ProbeLocalPlatform()
        {
            try
            {
                // Plain HTTP to loopback with a 5-second timeout, using synchronous Send on the
                // keepalive thread.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                using var req = new HttpRequestMessage(HttpMethod.Get,
                    $"http://127.0.0.1:{localHttpPort}/s76/auth/required");
                req.Headers.TryAddWithoutValidation("X-S76-Launcher", launcherSessionId);
                using var resp = http.Send(req);
                // Any status code counts as the endpoint answering; only a transport failure
                // produces "fail:".
                return "http-" + (int)resp.StatusCode;
            }
            catch (Exception ex)
            {
                return "fail:" + ex.GetBaseException().Message;
            }
        }

        private static HttpClient MakeHttp()
        {
            var h = new HttpClientHandler
            {
                SslProtocols = System.Security.Authentication.SslProtocols.Tls12,
            };
            return new HttpClient(h) { Timeout = TimeSpan.FromSeconds(12) };
        }

        /// <summary>
        /// Signals the loop to stop without waiting for the thread to finish. A wait on the
        /// disposed token ends through Loop's catch.
        /// </summary>
        public void Dispose()
        {
            try { cts.Cancel(); } catch { }
            try { cts.Dispose(); } catch { }
        }
    }
}
