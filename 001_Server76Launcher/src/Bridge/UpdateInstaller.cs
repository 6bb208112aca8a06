using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Server76.Common.Updates
{
    /// <summary>One step of an update as the page shows it; Percent is -1 while it is unknown.</summary>
    public class UpdateProgress
    {
        public UpdatePhase Phase { get; set; }
        public string PhaseName => Phase.ToString();
        public int Percent { get; set; }
        public long Current { get; set; }
        public long Total { get; set; }
        public string Detail { get; set; }
    }

    /// <summary>
    /// Downloads and checks a release, unpacks it into a staging folder beside the launcher and
    /// hands it to the bundled updater, which replaces the files once the launcher has exited.
    /// </summary>
    public static class UpdateInstaller
    {
        public static string UpdaterPath =>
            Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "Server76Updater.exe" : "Server76Updater");

        public static bool UpdaterAvailable => File.Exists(UpdaterPath);

        public static string StagingDirectory => Path.Combine(AppContext.BaseDirectory, "update");

        /// <summary>
        /// The path of the staged manifest: {"Version", "Source" (the unpacked files), "Target"
        /// (the launcher folder), "Files" (paths relative to both)}.
        /// </summary>
        public static async Task<string> PrepareAsync(UpdateInfo info, IProgress<UpdateProgress> progress)
        {
            if (string.IsNullOrEmpty(info?.DownloadUrl) || string.IsNullOrEmpty(info.FileName))
                throw new InvalidOperationException("The update names no file to download.");

            if (Directory.Exists(StagingDirectory)) Directory.Delete(StagingDirectory, true);
            Directory.CreateDirectory(StagingDirectory);
            var zipPath = Path.Combine(StagingDirectory, Path.GetFileName(info.FileName));

            await DownloadAsync(info.DownloadUrl, zipPath, info.Size, (done, total) => progress?.Report(new UpdateProgress
            {
                Phase = UpdatePhase.Download,
                Percent = total > 0 ? (int)(done * 100 / total) : -1,
                Current = done,
                Total = total,
                Detail = info.FileName,
            })).ConfigureAwait(false);

            if (!string.IsNullOrEmpty(info.Sha256))
            {
                await using var zip = File.OpenRead(zipPath);
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(zip).ConfigureAwait(false)).ToLowerInvariant();
                if (hash != info.Sha256)
                    throw new InvalidDataException($"{info.FileName} does not match its published checksum.");
            }

            var filesDir = Path.Combine(StagingDirectory, "files");
            var files = new List<string>();
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                var entries = archive.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
                for (var i = 0; i < entries.Count; i++)
                {
                    var dest = Path.GetFullPath(Path.Combine(filesDir, entries[i].FullName));
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    entries[i].ExtractToFile(dest, true);
                    files.Add(Path.GetRelativePath(filesDir, dest));
                    progress?.Report(new UpdateProgress
                    {
                        Phase = UpdatePhase.Extract,
                        Percent = (i + 1) * 100 / entries.Count,
                        Current = i + 1,
                        Total = entries.Count,
                        Detail = entries[i].FullName,
                    });
                }
            }

            var manifestPath = Path.Combine(StagingDirectory, "update.json");
            File.WriteAllText(manifestPath, JsonSerializer.Serialize(new
            {
                Version = info.LatestVersion,
                Source = filesDir,
                Target = AppContext.BaseDirectory,
                Files = files,
            }));
            File.Delete(zipPath);
            progress?.Report(new UpdateProgress { Phase = UpdatePhase.Stage, Percent = 100, Current = files.Count, Total = files.Count, Detail = manifestPath });
            return manifestPath;
        }

        /// <summary>
        /// Streams url into path. progress gets the bytes so far and the total: the response's
        /// Content-Length, else sizeIfUnknown. An error status throws HttpRequestException.
        /// </summary>
        internal static async Task DownloadAsync(string url, string path, long sizeIfUnknown, Action<long, long> progress)
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? sizeIfUnknown;
            await using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            await using var target = File.Create(path);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                done += read;
                progress(done, total);
            }
        }

        /// <summary>
        /// Starts the updater with the staged manifest, this process's id (it waits for it to exit)
        /// and the executable to start again afterwards.
        /// </summary>
        public static void StartUpdater(string stagedManifest, string processPath)
        {
            var start = new ProcessStartInfo(UpdaterPath) { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory };
            start.ArgumentList.Add(stagedManifest);
            start.ArgumentList.Add(Environment.ProcessId.ToString());
            start.ArgumentList.Add(processPath ?? "");
            Process.Start(start);
        }
    }
}
