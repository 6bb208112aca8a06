using System.Reflection;
using System.Text.Json;
using Server76.Logic.Common;

namespace Server76.Common.Updates
{
    /// <summary>
    /// What a check of the update server found. Failed with Error when the server could not be
    /// asked or its answer could not be read; otherwise UpdateAvailable tells whether
    /// LatestVersion is newer than CurrentVersion.
    /// </summary>
    public class UpdateInfo
    {
        public string CurrentVersion { get; set; }
        public string LatestVersion { get; set; }
        public bool UpdateAvailable { get; set; }
        public string FileName { get; set; }
        public string DownloadUrl { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
        public string Notes { get; set; }
        public bool Failed { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// Asks the update server (the UpdateServer setting, a base URL) for its version.json:
    /// {"version": "1.2.3", "file": "Server76Launcher-1.2.3.zip", "sha256": "...", "size": 123, "notes": "..."}.
    /// The file is taken from the same base URL unless "url" names another.
    /// </summary>
    public static class UpdateChecker
    {
        public const string ManifestName = "version.json";

        /// <summary>Where releases are published; the page names it for a manual download.</summary>
        public static string ReleaseServer => Settings.Instance.UpdateServer;

        /// <summary>
        /// The launcher's own version as Major.Minor.Build. estimated is true when the build carries
        /// no version of its own (the SDK default 1.0.0.0), so the comparison is only a guess.
        /// </summary>
        public static string GetLocalVersion(out bool estimated)
        {
            var version = typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(1, 0, 0, 0);
            estimated = version == new Version(1, 0, 0, 0);
            return Normalize(version).ToString();
        }

        public static async Task<UpdateInfo> CheckAsync()
        {
            var info = new UpdateInfo { CurrentVersion = GetLocalVersion(out _) };
            var server = ReleaseServer?.Trim();
            if (string.IsNullOrEmpty(server))
                return Fail(info, "No update server is set.");

            string json;
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                json = await client.GetStringAsync(Combine(server, ManifestName)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Debug, "Update check failed: {0}", ex.Message);
                return Fail(info, "The update server could not be reached: " + ex.Message);
            }

            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (!Version.TryParse(root.GetProperty("version").GetString()?.Split('+')[0].Trim(), out var latest))
                    return Fail(info, "The update server named no valid version.");
                info.LatestVersion = Normalize(latest).ToString();
                info.FileName = root.GetProperty("file").GetString();
                info.DownloadUrl = root.TryGetProperty("url", out var url) && !string.IsNullOrWhiteSpace(url.GetString())
                    ? url.GetString()
                    : Combine(server, info.FileName);
                info.Sha256 = root.TryGetProperty("sha256", out var sha) ? sha.GetString()?.Trim().ToLowerInvariant() : null;
                info.Size = root.TryGetProperty("size", out var size) ? size.GetInt64() : 0;
                info.Notes = root.TryGetProperty("notes", out var notes) ? notes.GetString() : null;
                info.UpdateAvailable = Normalize(latest) > Version.Parse(info.CurrentVersion);
                return info;
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
            {
                return Fail(info, "The update server's " + ManifestName + " could not be read: " + ex.Message);
            }
        }

        private static UpdateInfo Fail(UpdateInfo info, string error)
        {
            info.Failed = true;
            info.Error = error;
            return info;
        }

        /// <summary>The revision is dropped, so 1.2.3.4 compares as 1.2.3.</summary>
        private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));

        internal static string Combine(string baseUrl, string name) => baseUrl.TrimEnd('/') + "/" + name;
    }
}
