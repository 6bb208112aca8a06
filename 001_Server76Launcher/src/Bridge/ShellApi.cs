using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Server76.Common;
using Server76.Logic.Common;
using System.Collections.Generic;

namespace Server76.Launcher.Bridge
{
    /// <summary>
    /// First-launch and window-level commands. Declining the EULA closes the window.
    /// </summary>
    public class ShellApi : IBridgeApi, IBridgeApiLifecycle
    {
        private BridgeHost host;

        public string Prefix => "shell";
        public void OnHostReady(BridgeHost bridgeHost) { host = bridgeHost; }
        public void OnWindowClosing() { }

        /// <summary>
        /// Everything the page needs on its very first frame: the EULA gate and the whole
        /// localization table, in one round trip. Also reports the game folder health.
        /// </summary>
        public object GetBootInfo()
        {
            string version = null;
            try
            {
                string cvf = Path.Combine(AppContext.BaseDirectory, "currentversion.txt");
                if (File.Exists(cvf)) version = File.ReadLines(cvf).First();
            }
            catch { }

            return new
            {
                Version = version,
                EulaAccepted = Settings.Instance.EULAAccepted,
                EulaText = Program.Localization.Get("EULA", "NOKEY_{0}"),
                GameDirectory = Settings.Instance.GameDirectory,
                GameDirValid = IsGameDirValid(),
                IsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows),
                Localization = Program.Localization.GetAll(),
                Language = Settings.Instance.SelectedLanguage,
            };
        }

        public object AcceptEula()
        {
            Settings.Instance.EULAAccepted = true;
            Settings.SaveSettings();
            return new { Accepted = true };
        }

        public void DeclineEula()
        {
            // Declining ends the launcher.
            Quit();
        }

        public void Quit()
        {
            host?.Window?.Invoke(() => host.Window.Close());
        }

        /// <summary>Re-reads the translation files after a language change and returns the
        /// full table, so the page can retranslate without reloading.</summary>
        public object ReloadLocalization()
        {
            Program.Localization.SetLanguage(Settings.Instance.SelectedLanguage);
            return new { Localization = Program.Localization.GetAll(), Language = Settings.Instance.SelectedLanguage };
        }

        public void OpenExternal(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            // Only real web/steam links. Never let the page hand an arbitrary path or
            // protocol to the operating system.
            if (!(url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("steam://", StringComparison.OrdinalIgnoreCase)))
            {
                Logging.Write(LogLevel.Info, "Blocked external open of '{0}'", url);
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex) { Logging.Write(LogLevel.Info, "Could not open external url {0}: {1}", url, ex.Message); }
        }

        /// <summary>Native folder picker for the game-folder browse button.</summary>
        public string PickFolder(string title, string defaultPath = null)
        {
            string[] picked = null;
            host.Window.Invoke(() => picked = host.Window.ShowOpenFolder(title ?? "Select a folder", defaultPath, false));
            return (picked != null && picked.Length > 0) ? picked[0] : null;
        }

        /// <summary>Reports whether the game executable exists, its version, and whether
        /// that version is the supported one.</summary>
        public object CheckGameVersion()
        {
            try
            {
                string exe = Path.Combine(Settings.Instance.GameDirectory ?? "", "Fallout76.exe");
                if (!File.Exists(exe))
                    return new { Found = false, Version = (string)null, IsSupported = false };

                FileVersionInfo info = FileVersionInfo.GetVersionInfo(exe);
                Logging.Write(LogLevel.Debug, "Fallout76.exe version = {0}", info.FileVersion);
                return new
                {
                    Found = true,
                    Version = info.FileVersion,
                    IsSupported = info.FileVersion == "1.4.1.6",
                };
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Info, "Version check failed: {0}", ex.Message);
                return new { Found = false, Version = (string)null, IsSupported = false };
            }
        }

        public bool IsGameDirValid()
        {
            return !string.IsNullOrEmpty(Settings.Instance.GameDirectory)
                && File.Exists(Path.Combine(Settings.Instance.GameDirectory, "Fallout76.exe"));
        }

        public System.Collections.Generic.List<LocalizationHandler.LanguageViewItem> AvailableLanguages()
        {
            return Program.Localization.AvailableLanguages();
        }
    }
}
