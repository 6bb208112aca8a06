using System.Diagnostics;
using Server76.Common.Updates;
using Server76.Logic.Common;

namespace Server76.Common.DiffHandling
{
    /// <summary>The patch server has no diff yet for this live version of the game executable.</summary>
    public class DiffVersionUnavailableException : Exception
    {
        public string Version { get; }

        public DiffVersionUnavailableException(string version)
            : base($"No differential patch for version {version} is published on the patch server.")
        {
            Version = version;
        }
    }

    /// <summary>
    /// Builds the 1.4.1.6 game executable from the player's own live one: fetches
    /// {DiffServer}/{live version}/Fallout76.exe.hdiff and applies it with hpatchz (from the
    /// launcher's tools folder, else the PATH).
    /// </summary>
    public class DiffProcessor
    {
        public const string ExeName = "Fallout76.exe";
        public const string PatchToolName = "hpatchz";

        /// <summary>
        /// progress gets the download's percent, bytes so far and total bytes. done(true) once
        /// targetDir holds the new executable, done(false) when it could not be built, also before each throw.
        /// Throws DiffVersionUnavailableException when the server has no diff for the version, and
        /// other exceptions when the source, the server or the tool can't be used.
        /// </summary>
        public async Task Create1416(string sourceDir, string targetDir, Action<byte, int, int> progress, Action<bool> done)
        {
            var reported = false;
            try { await Build1416(sourceDir, targetDir, progress, ok => { reported = true; done?.Invoke(ok); }).ConfigureAwait(false); }
            catch when (!reported) { done?.Invoke(false); throw; }
        }

        private async Task Build1416(string sourceDir, string targetDir, Action<byte, int, int> progress, Action<bool> done)
        {
            var sourceExe = Path.Combine(sourceDir, ExeName);
            var version = FileVersionInfo.GetVersionInfo(sourceExe).FileVersion;
            if (string.IsNullOrWhiteSpace(version))
                throw new InvalidDataException($"The version of {sourceExe} could not be read.");
            var server = Settings.Instance.DiffServer?.Trim();
            if (string.IsNullOrEmpty(server))
                throw new InvalidOperationException("No diff server is set.");
            var tool = FindPatchTool() ?? throw new FileNotFoundException(PatchToolName + " was not found in the launcher's tools folder or on the PATH.");

            Directory.CreateDirectory(targetDir);
            var diff = Path.Combine(targetDir, ExeName + ".hdiff");
            var built = Path.Combine(targetDir, ExeName + ".new");
            try
            {
                var url = UpdateChecker.Combine(server, version + "/" + ExeName + ".hdiff");
                Logging.Write(LogLevel.Info, "Fetching {0}", url);
                try
                {
                    await UpdateInstaller.DownloadAsync(url, diff, 0, (got, total) =>
                        progress?.Invoke(total > 0 ? (byte)(got * 100 / total) : (byte)0, (int)got, (int)total)).ConfigureAwait(false);
                }
                catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    throw new DiffVersionUnavailableException(version);
                }

                var start = new ProcessStartInfo(tool) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (var argument in new[] { "-f", sourceExe, diff, built })
                    start.ArgumentList.Add(argument);
                using var process = Process.Start(start)!;
                var errors = process.StandardError.ReadToEndAsync();
                var output = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
                await process.WaitForExitAsync().ConfigureAwait(false);
                if (process.ExitCode != 0 || !File.Exists(built))
                {
                    Logging.Write(LogLevel.Error, "{0} failed (exit {1}): {2}", PatchToolName, process.ExitCode, (output + await errors.ConfigureAwait(false)).Trim());
                    done?.Invoke(false);
                    return;
                }

                File.Move(built, Path.Combine(targetDir, ExeName), true);
                done?.Invoke(true);
            }
            finally
            {
                try { File.Delete(diff); } catch { }
                try { File.Delete(built); } catch { }
            }
        }

        private static string FindPatchTool()
        {
            var name = OperatingSystem.IsWindows() ? PatchToolName + ".exe" : PatchToolName;
            var dirs = new[] { Path.Combine(AppContext.BaseDirectory, "tools") }
                .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
            return dirs.Select(d => Path.Combine(d, name)).FirstOrDefault(File.Exists);
        }
    }
}
