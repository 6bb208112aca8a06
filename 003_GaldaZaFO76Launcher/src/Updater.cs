/*
 * Self-updates the launcher from a JSON feed, read from the `DDFO76_UPDATE_URL` environment
 * variable or the built-in default; the feed may be an HTTP(S) address or a local path.
 * `CheckAndApply` is the entry point. If the feed names a file manifest, `Delta` downloads only
 * the files whose SHA-256 differs into `.new` files, verifies them and swaps them in with `.old`
 * backups. Otherwise `Legacy` replaces the single executable when the feed version is newer than
 * `Current`. `ExePath` and `ExeDir` decide every target. `Log` appends each outcome to
 * `update.log`. `CleanupOld` later removes the `.old` backups that a swap leaves behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GaldaZa.FO76Launcher;

/// <summary>Self-update from a static version.json. No server code.
/// Version compare uses Major.Minor.Build only, so a differing revision number
/// can't cause a spurious update offer.</summary>
public static class Updater
{
    // https://galdaza.org/downloads/fo76/launcher/version.json
    public const string DefaultUrl = "https://galdaza.org/downloads/fo76/launcher/version.json";

    /// <summary>Drop the revision: 3.8.98.0 -> 3.8.98.</summary>
    public static Version Norm(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build < 0 ? 0 : v.Build));

    /// <summary>Parse version text from the manifest or a file, tolerating build metadata after '+' or '%'.</summary>
    public static bool TryParseVersion(string? s, out Version ver)
    {
        // `ver` is assigned before the early returns, so a caller always gets a value: 0.0.0 on
        // failure.
        ver = new Version(0, 0, 0);
        if (string.IsNullOrWhiteSpace(s)) return false;
        // Only the text before the first '+' or '%' is kept, so " 3.8.9+abc " becomes "3.8.9".
        s = s.Trim().Split('+', '%')[0].Trim();
        if (!Version.TryParse(s, out var v)) return false;
        ver = Norm(v);
        return true;
    }

    /// <summary>The running launcher's version, in "3.8.9" terms: the highest of the assembly, file and folder-name versions.</summary>
    public static Version Current
    {
        get
        {
            // Starting at 0.0.0 means that if every source fails, `Current` is 0.0.0, and any
            // valid feed version compares as newer.
            var best = new Version(0, 0, 0);
            // Each candidate is normalised before comparing, so sources that differ only in
            // revision count as equal.
            void Add(Version? v) { if (v == null) return; var n = Norm(v); if (n > best) best = n; }
            // Each source sits in its own try block, so one failing lookup does not stop the
            // others from being read.
            try { Add(typeof(Updater).Assembly.GetName().Version); } catch { }
            try { Add(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version); } catch { }
            try
            {
                // The file and product version strings go through `TryParseVersion`, so suffixes
                // such as "+commit" are ignored.
                var fv = FileVersionInfo.GetVersionInfo(ExePath);
                if (TryParseVersion(fv.FileVersion, out var a)) Add(a);
                if (TryParseVersion(fv.ProductVersion, out var b)) Add(b);
            }
            catch { }
            try
            {
                // Tertiary source: the extracted folder name in the portable bundle.
                var folderName = Path.GetFileName(ExeDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                // Only the text after the prefix is parsed, so "RENLAVO-FO76-Launcher-3.8.9"
                // gives 3.8.9.
                if (!string.IsNullOrEmpty(folderName) && folderName.StartsWith(FolderPrefix, StringComparison.OrdinalIgnoreCase))
                    if (TryParseVersion(folderName[FolderPrefix.Length..], out var c)) Add(c);
            }
            catch { }
            // `best` is the highest of all sources that parsed. For example, an assembly version
            // of 3.8.0 and a folder suffix of 3.8.9 give 3.8.9.
            return best;
        }
    }

    public static string CurrentText
    {
        // This three-part form appears in every log line and in the User-Agent header.
        get { var v = Current; return $"{v.Major}.{v.Minor}.{v.Build}"; }
    }

    /// <summary>
    /// Compares two paths after resolving them to full form, ignoring case and trailing separators,
    /// so "C:\A\" equals "c:\a". Blank input, or paths that cannot be resolved, give false.
    /// </summary>
    public static bool SamePath(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        try
        {
            var fullA = Path.GetFullPath(a.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullB = Path.GetFullPath(b.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(fullA, fullB, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// The log lives in `Core.StateDir`, not next to the executable.
    /// </summary>
    static string LogPath => Path.Combine(Core.StateDir, "update.log");

    public static void Log(string s)
    {
        // Failures are swallowed, so logging can never abort an update step. Each entry carries a
        // timestamp and the running version.
        try { File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{CurrentText}] {s}\r\n"); } catch { }
    }

    /// <summary>The launcher exe's file name as 002 builds it (its AssemblyName).</summary>
    public const string ExeName = "RENLAVO-FO76.exe";
    /// <summary>The name of a launcher folder before its version (see <see cref="Current"/>).</summary>
    public const string FolderPrefix = "RENLAVO-FO76-Launcher-";
    /// <summary>
    /// Falls back to the base directory plus `ExeName` when the process path is unavailable.
    /// </summary>
    public static string ExePath => Path.GetFullPath(Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, ExeName));
    public static string ExeDir => Path.GetDirectoryName(ExePath)!;

    // --- cleanup of .old leftovers from a previous update (never delete our own executing files) ---
    public static void CleanupOld()
    {
        try
        {
            // The fixed candidates are the executable's and the app DLL's plain `.old` backups.
            var dir = ExeDir;
            var candidates = new System.Collections.Generic.List<string> { ExePath + ".old", Path.Combine(dir, "RENLAVO-FO76.App.dll.old") };
            var assets = Path.Combine(dir, "assets");
            // Asset backups can sit in nested folders, so the search is recursive.
            if (Directory.Exists(assets)) candidates.AddRange(Directory.GetFiles(assets, "*.old", SearchOption.AllDirectories));
            // Picks up the tick-suffixed backups that the swap creates when a plain `.old` could
            // not be deleted.
            candidates.AddRange(Directory.GetFiles(dir, "*.old.*").Where(f => f.Contains("RENLAVO-FO76")));
            // Each file gets up to 10 delete attempts, 300 ms apart, which gives a process still
            // holding it about three seconds to release it.
            foreach (var f in candidates)
                for (var i = 0; i < 10 && File.Exists(f); i++)
                {
                    try { File.Delete(f!); Log("removed " + f); }
                    catch { Thread.Sleep(300); }
                }
        }
        catch { }
    }

    // --- check + apply ---
    static async Task<string?> GetText(HttpClient http, string url)
    {
        // Anything not starting with "http" is read as a local file. Read errors propagate to the
        // caller's catch rather than returning null.
        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            return await File.ReadAllTextAsync(url);
        // defeat any CDN/intermediate caching of the small control file
        var busted = url + (url.Contains('?') ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks;
        // Disposing the response at method exit is fine because the body is read in full before
        // returning.
        using var res = await http.GetAsync(busted);
        // Feed not deployed yet or otherwise unavailable: identical to "no update".
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound) { Log("update feed not published yet (404); skipping"); return null; }
        // Any non-success status returns null, which every caller treats the same as empty text:
        // no update.
        if (!res.IsSuccessStatusCode) { Log("update check soft-fail " + (int)res.StatusCode + "; skipping"); return null; }
        return await res.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// For URLs the parts are joined with exactly one slash. For local paths, forward slashes in
    /// `rel` become the platform separator.
    /// </summary>
    static string Combine(string baseUrl, string rel)
        => baseUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? baseUrl.TrimEnd('/') + "/" + rel
            : Path.Combine(baseUrl, rel.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Drops the last URL segment, so a manifest address ending in "/version.json" yields its
    /// folder. Local paths yield the containing directory.
    /// </summary>
    static string BaseOf(string url)
        => url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? url[..url.LastIndexOf('/')]
            : Path.GetDirectoryName(Path.GetFullPath(url))!;

    // Read-shared: never block on other readers or writers of the file.
    static string Sha(string path)
    {
        // Throws if the file is missing; callers check existence first or have just written it.
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Lowercase hex matches the lowercased manifest hashes that it is compared against.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(f)).ToLowerInvariant();
    }

    // Returns true when it installed a new version (and relaunched it if asked; caller should exit).
    public static async Task<bool> CheckAndApply(Action<string>? progress = null, bool relaunch = true)
    {
        // The override may also be a local path, which `GetText` reads from disk.
        var url = System.Environment.GetEnvironmentVariable("DDFO76_UPDATE_URL") ?? DefaultUrl;
        // The manifest names the files and their hashes, so it may not come over plain HTTP.
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && System.Environment.GetEnvironmentVariable("DDFO76_UPDATE_ALLOW_HTTP") != "1")
        { Log("update feed is not https; skipping"); return false; }
        try
        {
            // The short timeout covers only the small feed files; downloads in `Delta` and
            // `Legacy` use their own 30-minute clients.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("RENLAVO-FO76/" + CurrentText);
            var text = await GetText(http, url);
            // A missing feed (404, soft failure) ends here without an error.
            if (string.IsNullOrWhiteSpace(text)) return false;
            using var doc = JsonDocument.Parse(text);
            var r = doc.RootElement;
            // A missing "version" property throws and is caught below.
            if (!TryParseVersion(r.GetProperty("version").GetString(), out var ver)) return false;
            // When "files" is a string, it is a manifest path relative to the feed's folder. No
            // version comparison happens on this path: `Delta` acts whenever any file's hash
            // differs.
            if (r.TryGetProperty("files", out var fp) && fp.ValueKind == JsonValueKind.String)
                return await Delta(http, Combine(BaseOf(url), fp.GetString()!), ver, progress, relaunch);
            // no delta manifest: act only if legacy exe actually newer
            if (ver <= Current) { Log($"up to date (current {CurrentText}, feed {ver})"); return false; }
            // Reached only when the feed version is strictly higher than the running one.
            return await Legacy(r, ver, progress, relaunch);
        }
        catch (Exception e)
        {
            // Parse, network and file errors all end as "no update" with a log line.
            Log("update check skipped: " + e.GetType().Name + ": " + e.Message);
            return false;
        }
    }

    // --- delta install ---
    record Entry(string Path, string Local, string Sha256, long Size, bool Gz, long GzSize);

    /// <summary>
    /// A forward-only read wrapper that reports the count of bytes pulled from the underlying
    /// stream. It sits below the gzip decoder, so progress counts compressed bytes, matching the
    /// `GzSize`-based total.
    /// </summary>
    sealed class CountingStream(Stream s, Action<int> on) : Stream
    {
        public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException(); public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin so) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
        public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
        /// <summary>
        /// Zero-byte reads (end of stream) are not reported.
        /// </summary>
        public override int Read(byte[] b, int o, int c) { var n = s.Read(b, o, c); if (n > 0) on(n); return n; }
        public override async ValueTask<int> ReadAsync(Memory<byte> b, System.Threading.CancellationToken ct = default) { var n = await s.ReadAsync(b, ct); if (n > 0) on(n); return n; }
    }

    /// <summary>
    /// Returns false without changes when nothing differs, a path is unsafe, the folder is
    /// unwritable, another update holds the lock, or any download, hash or swap step fails.
    /// </summary>
    static async Task<bool> Delta(HttpClient http, string manifestUrl, Version ver, Action<string>? progress, bool relaunch)
    {
        var dir = ExeDir;
        var exe = ExePath;
        var text = await GetText(http, manifestUrl);
        if (string.IsNullOrWhiteSpace(text)) return false;
        using var doc = JsonDocument.Parse(text);
        var r = doc.RootElement;
        var baseUrl = BaseOf(manifestUrl);
        // Content blobs live in the "files" subfolder unless the manifest names another store.
        var store = r.TryGetProperty("store", out var sp) ? sp.GetString()! : "files";
        var storeBase = Combine(baseUrl, store);
        var entries = new System.Collections.Generic.List<Entry>();
        foreach (var fe in r.GetProperty("files").EnumerateArray())
        {
            // Slashes are normalised first so the ".." check sees every segment.
            var path = fe.GetProperty("path").GetString()!.Replace('/', '\\');
            // A rooted path or a ".." segment aborts the whole update before anything is
            // downloaded.
            if (Path.IsPathRooted(path) || path.Split('\\').Contains("..")) { Log("manifest: unsafe path " + path); return false; }
            // The executable entry always maps to the actual running executable path, even if that
            // file has been renamed.
            var target = path.Equals("RENLAVO-FO76.exe", StringComparison.OrdinalIgnoreCase) ? exe : Path.GetFullPath(Path.Combine(dir, path));
            var e = new Entry(
                path,
                target,
                fe.GetProperty("sha256").GetString()!.ToLowerInvariant(),
                fe.GetProperty("size").GetInt64(),
                fe.TryGetProperty("gz", out var g) && g.GetBoolean(),
                fe.TryGetProperty("gzsize", out var gs) ? gs.GetInt64() : 0);
            // The cheap size check runs before hashing; files already matching both are skipped.
            if (File.Exists(target) && new FileInfo(target).Length == e.Size && Sha(target) == e.Sha256) continue;
            entries.Add(e);
        }
        if (entries.Count == 0) return false;
        // Compressed size counts when known, so entries of size 1000 with gzsize 400, plus a plain
        // 600-byte file, give a total of 1000.
        long total = entries.Sum(e => e.Gz && e.GzSize > 0 ? e.GzSize : e.Size), got = 0; int lastPct = -1;
        Log($"update {ver}: {entries.Count} changed file(s), {total} bytes");
        // writable probe (also catches Program Files); never half-replace an install the user can't write
        var probe = Path.Combine(dir, ".ddfo76-write-test");
        // A successful create-and-delete proves the folder accepts new files before any download
        // starts.
        try { File.WriteAllBytes(probe, Array.Empty<byte>()); File.Delete(probe); }
        catch { Log("exe folder not writable; keeping current version"); return false; }
        FileStream updateLock;
        // With `FileShare.None`, a second launcher's open throws an `IOException`. `DeleteOnClose`
        // removes the lock when this method disposes it.
        try { updateLock = new FileStream(Path.Combine(dir, ".ddfo76-update.lock"), FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose); }
        catch (IOException) { Log("update in progress in another launcher"); return false; }
        using var _lock = updateLock;
        var staged = new System.Collections.Generic.List<string>();
        try
        {
        using var fetch = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        fetch.DefaultRequestHeaders.UserAgent.ParseAdd("RENLAVO-FO76/" + CurrentText);
        progress?.Invoke($"Updating launcher to v{ver}...");
        var buf = new byte[64 * 1024];
        foreach (var e in entries)
        {
            // Adding to `staged` before downloading means a partial file is also discarded on
            // failure.
            var stageFile = e.Local + ".new";
            Directory.CreateDirectory(Path.GetDirectoryName(stageFile)!);
            staged.Add(stageFile);
            // Blobs are addressed by their hash, plus ".gz" when stored compressed.
            var url = Combine(storeBase, e.Sha256 + (e.Gz ? ".gz" : ""));
            using var resp = url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? await fetch.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)
                : null;
            if (resp != null) resp.EnsureSuccessStatusCode();
            await using Stream raw = resp != null ? await resp.Content.ReadAsStreamAsync()
                                            : File.OpenRead(url);
            // Progress is reported only when the whole percent changes: 250 of 1000 bytes gives
            // 25. A zero total reports -1.
            Stream counted = new CountingStream(raw, n => { got += n; var pct = total > 0 ? (int)Math.Min(100, got * 100 / total) : -1; if (pct != lastPct) { lastPct = pct; progress?.Invoke($"Updating launcher to v{ver}... {pct}%"); } });
            await using Stream data = e.Gz ? new System.IO.Compression.GZipStream(counted, System.IO.Compression.CompressionMode.Decompress) : counted;
            // The inner block closes the staged file before it is hashed.
            await using (var wf = new FileStream(stageFile, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
            {
                int n;
                while ((n = await data.ReadAsync(buf)) > 0) await wf.WriteAsync(buf.AsMemory(0, n));
            }
            // A mismatch discards every staged file; nothing has been swapped yet.
            if (Sha(stageFile) != e.Sha256) { Log("hash mismatch " + e.Path); Discard(staged); return false; }
        }
        // swap (running exe moved aside, not overwritten; libs backed up as .old for rollback)
        var swapped = new System.Collections.Generic.List<Entry>();
        try
        {
            foreach (var e in entries)
            {
                string? bak = null;
                // Only existing targets get a backup; new files have none.
                if (File.Exists(e.Local))
                {
                    bak = e.Local + ".old";
                    // If a stale `.old` cannot be deleted, a tick-suffixed name is used, which
                    // `CleanupOld` matches with "*.old.*".
                    if (File.Exists(bak)) { try { File.Delete(bak); } catch { bak = e.Local + ".old." + DateTime.Now.Ticks; } }
                    File.Move(e.Local, bak);
                }
                // On failure this file's backup is moved back, and the rethrow rolls back the
                // files swapped earlier.
                try { File.Move(e.Local + ".new", e.Local); }
                catch { if (bak != null) { try { File.Move(bak, e.Local); } catch { } } throw; }
                swapped.Add(e);
            }
        }
        catch (Exception ex)
        {
            Log("swap failed, restoring: " + ex.Message);
            // Rollback restores only from plain `.old` names. Files that had no backup are left in
            // place.
            foreach (var e in swapped) { try { var bak = e.Local + ".old"; if (File.Exists(bak)) { File.Delete(e.Local); File.Move(bak, e.Local); } } catch { } }
            Discard(staged);
            return false;
        }
        Log($"updated to {ver}" + (relaunch ? "; relaunching" : ""));
        // The old executable stays as `.old` and is removed by `CleanupOld` on a later run.
        if (relaunch) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = dir });
        return true;
        }
        catch (Exception e) { Log("update failed: " + e.GetType().Name + ": " + e.Message); Discard(staged); return false; }
    }

    /// <summary>
    /// Delete errors are ignored, so one locked file does not stop the rest from being removed.
    /// </summary>
    static void Discard(System.Collections.Generic.List<string> files)
    { foreach (var f in files) { try { if (File.Exists(f)) File.Delete(f); } catch { } } }

    // --- legacy single-file exe ---
    static async Task<bool> Legacy(JsonElement r, Version ver, Action<string>? progress, bool relaunch)
    {
        // Declared outside the try so the catch can remove a partial download.
        string? tmp = null;
        try
        {
            var url = r.GetProperty("url").GetString()!;
            var sha = r.GetProperty("sha256").GetString()!.Trim().ToLowerInvariant();
            var exe = ExePath; var dir = ExeDir;
            tmp = Path.GetFullPath(Path.Combine(dir, Path.GetFileName(exe) + ".new"));
            var probe = Path.Combine(dir, ".ddfo76-write-test");
            try { File.WriteAllBytes(probe, Array.Empty<byte>()); File.Delete(probe); }
            catch { Log("exe folder not writable"); return false; }
            // Opening exclusively and closing at once detects another holder. It also creates or
            // truncates the temp file.
            try { using var _t = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None); }
            catch (IOException) { Log("update file in use"); return false; }
            progress?.Invoke($"Updating launcher to v{ver}...");
            if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                using var dl = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
                dl.DefaultRequestHeaders.UserAgent.ParseAdd("RENLAVO-FO76/" + CurrentText);
                // Version-keyed URL, so an edge cache can't serve the previous version's exe.
                using var resp = await dl.GetAsync(url + (url.Contains('?') ? "&" : "?") + "v=" + ver, HttpCompletionOption.ResponseHeadersRead);
                // A non-success status throws into the catch, which deletes the temp file.
                resp.EnsureSuccessStatusCode();
                await using var src = await resp.Content.ReadAsStreamAsync();
                await using var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
                await src.CopyToAsync(fs);
            }
            else File.Copy(url, tmp, true);
            // A hash mismatch deletes the download and keeps the current version.
            if (Sha(tmp) != sha) { File.Delete(tmp); return false; }
            var oldp = exe + ".old";
            if (File.Exists(oldp)) File.Delete(oldp);
            File.Move(exe, oldp);
            // If the new file cannot take the executable's name, the backup is moved back.
            try { File.Move(tmp, exe); }
            catch { File.Move(oldp, exe); return false; }
            // The `.old` executable is left for `CleanupOld`.
            if (relaunch) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = dir });
            return true;
        }
        catch (Exception e) { Log("legacy update failed: " + e.Message); try { if (tmp != null && File.Exists(tmp)) File.Delete(tmp); } catch { } return false; }
    }
}
