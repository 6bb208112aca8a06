using System.IO;
using System.IO.Hashing;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace GaldaZa.FO76Launcher;

/// <summary>
/// Client folder check and the SyncedFiles pull: the server's /Mods/List names each enabled mod
/// with its files (CRC-32, target folder), and /Mods/Get returns one file as base64 for a
/// "mod,file" body. Files marked SyncWithClient land in the client folder under TargetDir (Data
/// when empty), as the server's ModManager installs them.
/// </summary>
public static class ClientSync
{
    sealed class SyncMod
    {
        public string? ModName { get; set; }
        public List<SyncFile>? SyncedFiles { get; set; }
    }

    sealed class SyncFile
    {
        public uint CRC { get; set; }
        public string? FileName { get; set; }
        public bool SyncWithClient { get; set; }
        public string? TargetDir { get; set; }
        public bool Overwrite { get; set; } = true;
    }

    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>A game folder with the exe and the master plugin, and no server files in it.</summary>
    public static bool LooksLikeCleanClient(string folder) =>
        File.Exists(Path.Combine(folder, "Fallout76.exe")) &&
        File.Exists(Path.Combine(folder, "Data", "SeventySix.esm")) &&
        !Directory.Exists(Path.Combine(folder, "ServerData")) &&
        !File.Exists(Path.Combine(folder, "Server76.Launcher.exe"));

    /// <summary>
    /// An unreachable or unreadable mod list means nothing to sync (logged). A file already there
    /// with the right CRC, or one marked Overwrite=false, is kept. A download whose CRC differs
    /// from the list throws, and the file on disk is left unchanged.
    /// </summary>
    public static void Sync(string clientFolder, string host, int httpsPort, Action<string> log,
        Action<double, long, long, string?>? progress)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        List<SyncMod>? mods;
        try
        {
            var json = http.GetStringAsync($"https://{host}:{httpsPort}/Mods/List?{DateTime.Now.Ticks}").GetAwaiter().GetResult();
            mods = string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<List<SyncMod>>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            log("SyncedFiles: mod list unavailable (" + ex.GetBaseException().Message + "); nothing synced.");
            return;
        }
        var files = (mods ?? new()).SelectMany(m => (m.SyncedFiles ?? new())
            .Where(f => f.SyncWithClient && !string.IsNullOrEmpty(f.FileName))
            .Select(f => (mod: m.ModName ?? "", file: f))).ToList();
        var root = Path.GetFullPath(clientFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        int done = 0, fetched = 0;
        foreach (var (mod, f) in files)
        {
            progress?.Invoke((double)done++ / files.Count, 0, 0, f.FileName);
            var target = Path.GetFullPath(Path.Combine(root, string.IsNullOrWhiteSpace(f.TargetDir) ? "Data" : f.TargetDir, f.FileName!));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                log("SyncedFiles: refusing " + f.FileName + " (outside the client folder)");
                continue;
            }
            if (File.Exists(target) && (!f.Overwrite || Crc32.HashToUInt32(File.ReadAllBytes(target)) == f.CRC))
                continue;
            using var body = new StringContent(mod + "," + f.FileName, Encoding.UTF8);
            using var resp = http.PostAsync($"https://{host}:{httpsPort}/Mods/Get", body).GetAwaiter().GetResult();
            resp.EnsureSuccessStatusCode();
            var data = Convert.FromBase64String(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            if (Crc32.HashToUInt32(data) != f.CRC)
                throw new InvalidDataException("SyncedFiles checksum mismatch: " + mod + "/" + f.FileName);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllBytes(target + ".part", data);
            File.Move(target + ".part", target, true);
            fetched++;
            log("SyncedFiles: " + mod + "/" + f.FileName + " updated");
        }
        progress?.Invoke(1, 0, 0, null);
        log($"SyncedFiles: {files.Count} file(s) checked, {fetched} downloaded.");
    }
}
