using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace GaldaZa.FO76Launcher
{
    /// <summary>
    /// Launcher self-update. The launcher fetches a small JSON manifest, compares it to its own version,
    /// and — when the feed is newer — downloads and SHA256-verifies a zip, extracts it to a NEW sibling
    /// folder, and carries the player's private state across. It NEVER overwrites the files of the running
    /// copy: the new version LIVES in the new folder, and <see cref="RepointShortcuts"/> can re-point a
    /// desktop shortcut at it. The old folder is left on disk for easy rollback.
    ///
    /// Everything is best-effort and offline-safe: no network, a malformed manifest, or any I/O error means
    /// "skip the check, start the launcher as normal." The Check()/Stage() seams take any URL. A `zip` value
    /// that is rooted or lacks an http scheme is treated as a local/UNC path (same staging rules).
    /// </summary>
    public static class AutoUpdate
    {
        /// <summary>Production feed. Overridden by DDFO76_UPDATE_URL or by the launcher config's update URL.</summary>
        public const string DefaultManifest = "https://galdaza.org/downloads/fo76/launcher/version.json";

        /// <summary>
        /// If the process path is unavailable, assume the exe sits in the app base folder under its
        /// usual name. Every folder decision below hangs off this path.
        /// </summary>
        static string ExePath => Updater.ExePath;

        static string ExeDir => Path.GetDirectoryName(ExePath)!;

        static void Log(string s) => Updater.Log("autoupdate: " + s);

        static bool IsHttp(string u) => u.StartsWith("http", StringComparison.OrdinalIgnoreCase);

        static string ManifestUrl()
        {
            // The environment variable wins outright, even when it is a local file path. Check()
            // reads non-http values from disk.
            string env = Environment.GetEnvironmentVariable("DDFO76_UPDATE_URL");
            if (!string.IsNullOrWhiteSpace(env)) return env;
            try
            {
                string cfg = Core.LoadConfig().updateUrl;
                // A configured URL is only used when it contains "/launcher/". Otherwise, or if
                // the config fails to load, the production feed is used.
                if (!string.IsNullOrWhiteSpace(cfg) && cfg.Contains("/launcher/")) return cfg;
            }
            catch { }
            return DefaultManifest;
        }

        // ---- check -------------------------------------------------------

        /// <summary>Reads the manifest and returns info about a newer build, or null (up to date / offline / any error).</summary>
        public static async Task<UpdateInfo?> Check()
        {
            string url = ManifestUrl();
            try
            {
                using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("DD-FO76/" + Updater.CurrentText);
                string body;
                // For http feeds a "t=<ticks>" query value is appended, so each check asks for a
                // fresh URL instead of a cached copy.
                if (IsHttp(url))
                {
                    using HttpResponseMessage res = await http.GetAsync(url + (url.Contains('?') ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks);
                    if (!res.IsSuccessStatusCode) { Log("manifest HTTP " + (int)res.StatusCode + "; skipping"); return null; }
                    body = await res.Content.ReadAsStringAsync();
                }
                else
                {
                    body = await File.ReadAllTextAsync(url);
                }

                using JsonDocument doc = JsonDocument.Parse(body.TrimStart('\uFEFF')); // tolerate a BOM
                JsonElement root = doc.RootElement;
                if (!root.TryGetProperty("zip", out JsonElement zipEl) || zipEl.ValueKind != JsonValueKind.String)
                {
                    Log("manifest has no zip; skipping");
                    return null;
                }
                // A missing "version" property makes GetProperty throw. The outer catch then turns
                // that into "no update" rather than a crash. The same holds for "sha256" below.
                if (!Updater.TryParseVersion(root.GetProperty("version").GetString(), out Version? v) || v == null)
                {
                    Log("manifest version invalid; skipping");
                    return null;
                }
                // An equal version also counts as up to date. Only a strictly newer feed proceeds.
                if (v <= Updater.Current)
                {
                    Log($"up to date (current {Updater.CurrentText}, feed {v.Major}.{v.Minor}.{v.Build})");
                    return null;
                }
                // Lower-casing matches the output of Sha(), so the later comparison can be a plain
                // string equality. Only the length of 64 hex chars (32 bytes) is checked here.
                string sha = (root.GetProperty("sha256").GetString() ?? "").Trim().ToLowerInvariant();
                if (sha.Length != 64)
                {
                    Log("manifest sha256 invalid; skipping");
                    return null;
                }
                string zipUrl = zipEl.GetString()!;
                // A relative zip name is resolved against the feed's folder. For example,
                // ".../launcher/version.json" with "pkg.zip" becomes ".../launcher/pkg.zip".
                if (!IsHttp(zipUrl) && !Path.IsPathRooted(zipUrl))
                    zipUrl = IsHttp(url)
                        ? url[..url.LastIndexOf('/')] + "/" + zipUrl                                                    // http feed -> relative to its folder
                        : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(url))!, zipUrl);                          // local-manifest seam: relative to the manifest file's folder
                // The https rule applies only to http feeds. A local manifest may name any zip
                // path. The override is honoured only when the variable is exactly "1".
                if (IsHttp(url) && (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || !zipUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    && Environment.GetEnvironmentVariable("DDFO76_UPDATE_ALLOW_HTTP") != "1")
                {
                    Log("manifest or zip url is not https; skipping"); // the manifest names the payload and its hash, so neither may come over plain HTTP (it is code we run)
                    return null;
                }
                // A missing or non-numeric size becomes 0, which turns off the size check in
                // Stage(). A fractional number makes GetInt64 throw and skips the update.
                long size = root.TryGetProperty("size", out JsonElement szEl) && szEl.ValueKind == JsonValueKind.Number ? szEl.GetInt64() : 0;
                string? notes = root.TryGetProperty("notes", out JsonElement nEl) && nEl.ValueKind == JsonValueKind.String ? nEl.GetString() : null;

                UpdateInfo info = new(v, zipUrl, sha, size, notes);
                if (Updater.SamePath(TargetDir(info), ExeDir))
                {
                    Log("already running from the target folder; skipping"); // never overwrite the running dir
                    return null;
                }
                Log($"update available {v.Major}.{v.Minor}.{v.Build} (current {Updater.CurrentText})");
                return info;
            }
            catch (Exception e)
            {
                Log("check skipped: " + e.GetType().Name + ": " + e.Message);
                return null;
            }
        }

        /// <summary>The sibling folder a given update would be staged into: <see cref="Updater.FolderPrefix"/><c>X.Y.Z</c> next to the current install.</summary>
        public static string TargetDir(UpdateInfo u)
        {
            // If the install folder has no parent (a drive root), the target becomes a child of
            // the install folder itself.
            string parent = Directory.GetParent(ExeDir)?.FullName ?? ExeDir;
            Version v = Updater.Norm(u.Version);
            // Only Major.Minor.Build appear in the name. For example, 2.1.0 gives
            // "RENLAVO-FO76-Launcher-2.1.0", so builds differing only in the fourth part share one
            // folder.
            return Path.GetFullPath(Path.Combine(parent, Updater.FolderPrefix + v.Major + "." + v.Minor + "." + v.Build));
        }

        // ---- download + verify + extract --------------------------------

        static string Sha(string path)
        {
            using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        }

        /// <summary>
        /// Downloads, verifies and extracts the update into its sibling folder, leaving shortcuts untouched.
        /// Returns the new exe's folder, or null on any failure (the caller still starts the running copy normally).
        /// On any failure no staged folder is left behind, so the next launch simply checks again.
        /// </summary>
        public static async Task<string?> Stage(UpdateInfo u, Action<string, double, long, long>? progress = null)
        {
            string? zip = null, tmp = null;
            try
            {
                string target = TargetDir(u);
                string parent = Path.GetDirectoryName(target)!;
                if (Updater.SamePath(target, ExeDir)) { Log("stage target is the current exe folder; skip (" + target + ")"); return null; }

                // An existing staged copy is reused as-is. Its files are not re-hashed against the
                // manifest.
                if (File.Exists(Path.Combine(target, Updater.ExeName)))
                {
                    // Already staged by a previous run — carry state over again and unblock it.
                    Log("target already present: " + target);
                    CarryOver(target);
                    Motw.UnblockTree(target);
                    return target;
                }
                // A folder without the exe is left untouched, so a foreign folder of the same name
                // is never deleted.
                if (Directory.Exists(target)) { Log("target exists but has no " + Updater.ExeName + "; refusing to overwrite: " + target); return null; }

                // Writable check on the parent folder.
                string probe = Path.Combine(parent, ".ddfo76-write-test");
                try { File.WriteAllBytes(probe, Array.Empty<byte>()); File.Delete(probe); }
                catch { Log("parent folder not writable (" + parent + "); keeping current version"); return null; }

                // The leading dot and ".partial" suffix keep leftovers from an interrupted run
                // distinct from a real staged folder. Those leftovers are removed just below
                // before reuse.
                zip = Path.Combine(parent, ".DD-FO76-Launcher-" + u.Version + ".zip.partial");
                tmp = target + ".partial";
                if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                if (File.Exists(zip)) File.Delete(zip);

                progress?.Invoke("downloading", 0, 0, u.Size);
                if (!IsHttp(u.ZipUrl))
                {
                    File.Copy(u.ZipUrl, zip, true);
                    long n = new FileInfo(zip).Length;
                    progress?.Invoke("downloading", 1.0, n, n);
                }
                else
                {
                    using HttpClient http = new() { Timeout = TimeSpan.FromMinutes(20) };
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("DD-FO76/" + Updater.CurrentText);
                    using HttpResponseMessage res = await http.GetAsync(u.ZipUrl, HttpCompletionOption.ResponseHeadersRead);
                    res.EnsureSuccessStatusCode();
                    // If the server sends no length, the manifest size is used. If both are 0,
                    // progress stays at 0 until the final report.
                    long total = res.Content.Headers.ContentLength ?? u.Size;
                    using Stream src = await res.Content.ReadAsStreamAsync();
                    using (FileStream dst = new(zip, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                    {
                        byte[] buf = new byte[65536];
                        long got = 0;
                        // Starting at 0 means the first chunk always reports, since the tick count
                        // is far above 200 ms.
                        long lastTick = 0;
                        int n;
                        while ((n = await src.ReadAsync(buf)) > 0)
                        {
                            await dst.WriteAsync(buf.AsMemory(0, n));
                            got += n;
                            if (Environment.TickCount64 - lastTick > 200) // throttle UI updates
                            {
                                lastTick = Environment.TickCount64;
                                double p = total > 0 ? Math.Min(1.0, got / (double)total) : 0;
                                progress?.Invoke("downloading", p, got, total);
                            }
                        }
                        // Always end on 1.0 so the UI finishes even when the total was unknown or
                        // throttling skipped the last chunk.
                        progress?.Invoke("downloading", 1.0, got, total > 0 ? total : got);
                    }
                }

                progress?.Invoke("verifying", 1.0, 0, 0);
                string hashIn = Sha(zip);
                // Both strings are 64 chars at this point, so the 12-char slices cannot go out of
                // range.
                if (hashIn != u.Sha256) { Log($"SHA256 mismatch (expected {u.Sha256[..12]}..., got {hashIn[..12]}...); update aborted"); return null; }
                if (u.Size > 0 && new FileInfo(zip).Length != u.Size) { Log("size mismatch; update aborted"); return null; }
                progress?.Invoke("extracting", 1.0, 0, 0);
                // Extraction goes to the temp folder, never the target. The target only ever
                // appears complete, which is what the "already staged" exe check relies on.
                ZipFile.ExtractToDirectory(zip, tmp);

                if (!File.Exists(Path.Combine(tmp, Updater.ExeName))) { Log("zip has no " + Updater.ExeName + " at root; update aborted"); return null; }

                Motw.UnblockTree(tmp);
                // State is carried before the move, so the staged folder already holds the
                // player's data when it first appears.
                CarryOver(tmp);
                // The move is the commit point. Clearing tmp stops the finally block from deleting
                // the folder that was just moved.
                Directory.Move(tmp, target);
                tmp = null;
                Motw.UnblockTree(target);
                Log("staged " + target);
                return target;
            }
            catch (Exception e)
            {
                Log("stage failed: " + e.GetType().Name + ": " + e.Message);
                return null;
            }
            finally
            {
                // This runs on success too. The downloaded zip is never kept, and any unmoved temp
                // folder goes.
                try { if (zip != null && File.Exists(zip)) File.Delete(zip); } catch { }
                try { if (tmp != null && Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { }
            }
        }

        // ---- carry-over of private state and shortcut re-point ----------

        /// <summary>Best-effort: copies state\ and the server settings from launcher.json into the new folder (never overwrites files already there).</summary>
        static void CarryOver(string newDir)
        {
            try
            {
                // state\ unless the new copy already has one
                string oldState = Path.Combine(ExeDir, "state");
                // If the package ships its own state folder, nothing at all is copied from the old
                // one. There is no per-file merge.
                bool packaged = Directory.Exists(Path.Combine(newDir, "state"));
                if (!packaged && Directory.Exists(oldState))
                {
                    foreach (string f in Directory.GetFiles(oldState, "*", SearchOption.AllDirectories))
                    {
                        string rel = Path.GetRelativePath(oldState, f);
                        // The ".write-test" check is case-sensitive, unlike the other two.
                        if (rel.EndsWith(".log", StringComparison.OrdinalIgnoreCase) || rel.EndsWith(".old", StringComparison.OrdinalIgnoreCase) || rel.EndsWith(".write-test")) continue;
                        string dest = Path.Combine(newDir, "state", rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                        // If a destination file already exists, Copy throws. That ends the whole
                        // carry-over, including the launcher.json step.
                        File.Copy(f, dest, overwrite: false);
                    }
                    Log("carried state\\ to new folder");
                }
                // launcher.json: keep the player's server settings if the new copy doesn't have them
                string oldCfg = Path.Combine(ExeDir, "launcher.json");
                string newCfg = Path.Combine(newDir, "launcher.json");
                if (File.Exists(oldCfg))
                {
                    // Comments in the file are skipped. A root that is not an object yields null,
                    // so nothing is carried.
                    JsonObject? old = JsonNode.Parse(File.ReadAllText(oldCfg).TrimStart('\uFEFF'), null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }) as JsonObject;
                    JsonObject cur = File.Exists(newCfg) ? (JsonNode.Parse(File.ReadAllText(newCfg).TrimStart('\uFEFF'), null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }) as JsonObject ?? new JsonObject()) : new JsonObject();
                    bool wrote = false;
                    foreach (string k in new[] { "serverJoinPassword", "serverHost" })
                    {
                        // A non-string value here makes GetValue throw, and the catch below skips
                        // the remaining keys.
                        string ov = old?[k]?.GetValue<string>() ?? "";
                        // A value is only filled in when the new copy's value is missing or empty.
                        // Values shipped with the package win.
                        if (ov.Length > 0 && (cur[k]?.GetValue<string>() ?? "").Length == 0)
                        {
                            cur[k] = ov; wrote = true;
                            Log("carried launcher.json " + k + " (value not logged)");
                        }
                    }
                    // The file is rewritten only when something was carried. It is written with a
                    // BOM, which the readers above strip.
                    if (wrote) File.WriteAllText(newCfg, cur.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(true));
                }
            }
            catch (Exception e) { Log("carry-over warning: " + e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>Re-points any <see cref="PreviousInstall.ShortcutName"/> (Desktop of the current user + the public Desktop) at <paramref name="newDir"/>\<see cref="Updater.ExeName"/>. Returns how many were updated.</summary>
        public static int RepointShortcuts(string newDir)
        {
            int n = 0;
            try
            {
                List<string> desks = new();
                // When set, this folder replaces both real desktops rather than adding to them.
                string? envDesk = Environment.GetEnvironmentVariable("DDFO76_DESKTOP_DIR"); // override: operate on another desktop folder instead of the real ones
                if (!string.IsNullOrEmpty(envDesk)) desks.Add(envDesk);
                else
                {
                    desks.Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                    desks.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));
                }
                string newExe = Path.Combine(newDir, Updater.ExeName);
                // WScript.Shell is reached by ProgID and late-bound via dynamic, so there is no
                // compile-time COM reference.
                Type? t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) { Log("WScript.Shell unavailable; shortcut not re-pointed"); return 0; }
                dynamic shell = Activator.CreateInstance(t)!;
                // The set drops the second entry when the user and public desktops resolve to the
                // same path.
                foreach (string desk in new HashSet<string>(desks, StringComparer.OrdinalIgnoreCase))
                {
                    string lnk = Path.Combine(desk, PreviousInstall.ShortcutName);
                    if (!File.Exists(lnk)) continue;
                    try
                    {
                        // CreateShortcut on an existing .lnk loads it. Only the target and working
                        // folder change, and other link settings are kept.
                        dynamic link = shell.CreateShortcut(lnk);
                        link.TargetPath = newExe;
                        link.WorkingDirectory = newDir;
                        link.Save();
                        n++;
                        Log("re-pointed " + lnk);
                    }
                    catch (Exception e) { Log("could not re-point " + lnk + ": " + e.GetType().Name); }
                }
            }
            catch (Exception e) { Log("shortcut step failed: " + e.GetType().Name + ": " + e.Message); }
            // Links re-pointed before an outer failure still count.
            return n;
        }
    }
}
