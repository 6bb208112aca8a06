using System;
using System.Threading.Tasks;
using Server76.Common;
using Server76.Common.Updates;
using Server76.Logic.Common;

namespace Server76.Launcher.Bridge
{
    /// <summary>
    /// The launcher self-update: checks the version server, prepares the update and hands
    /// off to the bundled updater.
    ///
    /// Progress goes the other way over the event channel so the page can drive the
    /// progress bar without polling.
    /// </summary>
    public class UpdateApi : IBridgeApi, IBridgeApiLifecycle
    {
        private BridgeHost host;
        private readonly object gate = new object();
        private bool running;
        private UpdateInfo lastCheck;

        public string Prefix => "update";
        public void OnHostReady(BridgeHost bridgeHost) { host = bridgeHost; }
        public void OnWindowClosing() { }

        public object GetState()
        {
            return new
            {
                CurrentVersion = UpdateChecker.GetLocalVersion(out bool estimated),
                CurrentVersionEstimated = estimated,
                CheckEnabled = Settings.Instance.CheckForUpdates,
                NotifyEnabled = Settings.Instance.NotifyOnUpdate,
                UpdateServer = Settings.Instance.UpdateServer,
                UpdaterAvailable = UpdateInstaller.UpdaterAvailable,
                Busy = running,
                Last = lastCheck,
            };
        }

        /// <summary>Ask the version server if something newer is out.</summary>
        public async Task<UpdateInfo> Check()
        {
            UpdateInfo info = await UpdateChecker.CheckAsync().ConfigureAwait(false);
            lastCheck = info;
            return lastCheck;
        }

        /// <summary>Startup silent check — only when both the check and the notify toggles
        /// are on, so users who deliberately disabled auto-checking are never contacted.</summary>
        public async Task<UpdateInfo> CheckOnStartup()
        {
            if (!Settings.Instance.CheckForUpdates || !Settings.Instance.NotifyOnUpdate)
                return null;
            return await Check().ConfigureAwait(false);
        }

        /// <summary>Download, verify and hand off to the bundled updater. On success the
        /// launcher closes itself so the updater can replace the files; the page gets a
        /// "done" event either way.</summary>
        public object Start()
        {
            lock (gate)
            {
                if (running) return new { Started = false, Error = "An update is already running." };
                running = true;
            }
            SafeTask.Start(async () =>
            {
                try
                {
                    UpdateInfo info = lastCheck;
                    if (info == null || !info.UpdateAvailable)
                    {
                        info = await UpdateChecker.CheckAsync().ConfigureAwait(false);
                    }
                    if (info.Failed)
                    {
                        PushDone(false, info.Error);
                        return;
                    }
                    if (!info.UpdateAvailable)
                    {
                        PushDone(false, "This launcher is already the newest build.");
                        return;
                    }
                    if (!UpdateInstaller.UpdaterAvailable)
                    {
                        PushDone(false,
                            "The bundled updater is missing from this installation, so it cannot replace itself.\r\n\r\n" +
                            $"Download {info.FileName} from {UpdateChecker.ReleaseServer} and unpack it over this folder instead.");
                        return;
                    }

                    string stagedManifest = await UpdateInstaller
                        .PrepareAsync(info, new Progress<UpdateProgress>(PushProgress))
                        .ConfigureAwait(false);

                    PushProgress(new UpdateProgress
                    {
                        Phase = UpdatePhase.Installing,
                        Percent = -1
                    });
                    UpdateInstaller.StartUpdater(stagedManifest, Environment.ProcessPath);
                    PushDone(true, $"Installing build {info.LatestVersion}. The launcher will restart.");

                    // Give the page a moment to show the final event, then close the window.
                    await Task.Delay(1200).ConfigureAwait(false);
                    host?.Window?.Invoke(() => host.Window.Close());
                }
                catch (Exception ex)
                {
                    Logging.Write(LogLevel.Info, "Update failed: {0}", ex.ToString());
                    PushDone(false, $"The update could not be installed: {ex.Message}");
                }
                finally
                {
                    lock (gate) running = false;
                }
            });
            return new { Started = true };
        }

        public object SetNotify(bool enabled)
        {
            Settings.Instance.NotifyOnUpdate = enabled;
            Settings.SaveSettings();
            return new { NotifyEnabled = enabled };
        }

        public object SetCheckEnabled(bool enabled)
        {
            Settings.Instance.CheckForUpdates = enabled;
            Settings.SaveSettings();
            return new { CheckEnabled = enabled };
        }

        public object SetUpdateServer(string url)
        {
            if (!string.IsNullOrWhiteSpace(url))
            {
                Settings.Instance.UpdateServer = url.Trim();
                Settings.SaveSettings();
            }
            return new { UpdateServer = Settings.Instance.UpdateServer };
        }

        private void PushProgress(UpdateProgress p)
        {
            host?.Push("update.progress", new
            {
                Phase = p.PhaseName,
                Percent = p.Percent,
                Current = p.Current,
                Total = p.Total,
                Detail = p.Detail,
            });
        }

        private void PushDone(bool success, string message)
        {
            host?.Push("update.done", new { Success = success, Message = message });
        }
    }
}
