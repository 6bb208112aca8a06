/*
 * Makes a DepotDownloader executable available under the state directory. It copies a bundled
 * build from the launcher assets when one exists, and otherwise downloads the release zip, checks
 * its SHA-256 and extracts it. It also reads the Steam path from the current user's registry and
 * searches the Steam library folders for an existing game install. A small WPF dialog collects a
 * Steam username and password and closes only when both are filled in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace GaldaZa.FO76Launcher
{
    /// <summary>Acquires DepotDownloader (SHA-256 checked) and locates an existing Steam install.</summary>
    public static class Installer
    {
        /// <summary>
        /// The version string appears in both the install folder and the bundled folder names, so
        /// changing it makes EnsureTool install into a fresh folder.
        /// </summary>
        public const string DdVersion = "3.4.0-fo76qr";
        public const string DdUrl = "https://github.com/SteamRE/DepotDownloader/releases/download/DepotDownloader_3.4.0/DepotDownloader-windows-x64.zip";
        /// <summary>
        /// Lower-case hex, compared against the lower-cased hash of the downloaded zip.
        /// </summary>
        public const string DdSha256 = "41c9e9f0df54b3ad02e67a11726756e5c73283bd7c2e1b04acfa5ae4c2ed3767";

        public static string ToolsDir => Path.Combine(Core.StateDir, "tools", "DepotDownloader-" + DdVersion);
        public static string DdExe => Path.Combine(ToolsDir, "DepotDownloader.exe");
        public static string BundledToolsDir => Path.Combine(Res.AssetsDir, "tools", "DepotDownloader-" + DdVersion);

        /// <summary>
        /// Returns at once if the exe already exists, without checking it again. The bundled path
        /// copies only the top-level files, overwriting existing ones; the hash check applies only
        /// to the download path.
        /// </summary>
        public static async Task EnsureTool(Action<string> log)
        {
            if (File.Exists(DdExe)) return;
            Directory.CreateDirectory(ToolsDir);
            // Prefer the DepotDownloader bundled with the launcher assets.
            var bundled = Path.Combine(BundledToolsDir, "DepotDownloader.exe");
            if (File.Exists(bundled))
            {
                foreach (var f in Directory.GetFiles(BundledToolsDir))
                    File.Copy(f, Path.Combine(ToolsDir, Path.GetFileName(f)), true);
                log("DepotDownloader 3.4.0-fo76qr (CHALLENGE_URL patch) installed from launcher assets.");
                return;
            }
            // Fallback: download the stock build from GitHub and verify its hash.
            string zip = Path.Combine(ToolsDir, "dd.zip");
            log("Bundled DepotDownloader missing; downloading stock 3.4.0 from GitHub...");
            using (var http = new HttpClient())
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("DD-FO76/" + Updater.CurrentText);
                var d = await http.GetByteArrayAsync(DdUrl);
                await File.WriteAllBytesAsync(zip, d);
            }
            // On a mismatch the zip is deleted and nothing is extracted, so the exe is still
            // missing and the next call tries again.
            var h = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(zip))).ToLowerInvariant();
            if (h != DdSha256)
            {
                File.Delete(zip);
                throw new Exception("DepotDownloader hash mismatch (" + h + "). Aborted.");
            }
            // Extraction overwrites existing files, and the zip is removed afterwards.
            ZipFile.ExtractToDirectory(zip, ToolsDir, true);
            File.Delete(zip);
            log("DepotDownloader verified (SHA-256 OK). " +
                "QR bitmap needs the fo76qr build — reinstall launcher assets if scan fails.");
        }

        /// <summary>Finds the Fallout76 folder of a local Steam install, or null.</summary>
        public static string FindLiveSteamFo76()
        {
            // The Steam root is checked before its libraries, and the first directory that
            // contains the game exe is returned. Any exception, such as a registry or file read
            // error, results in null.
            try
            {
                var roots = new List<string>();
                using (var steam = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    var p = steam?.GetValue("SteamPath") as string;
                    if (!string.IsNullOrEmpty(p)) roots.Add(p.Replace('/', '\\'));
                    foreach (var r in roots)
                    {
                        var libs = Path.Combine(r, "steamapps", "libraryfolders.vdf");
                        var dirs = new List<string> { r };
                        if (File.Exists(libs))
                            foreach (Match m in Regex.Matches(File.ReadAllText(libs), @"""path""\s+""([^""]+)"""))
                                dirs.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
                        foreach (var lib in dirs.Distinct())
                        {
                            var exe = Path.Combine(lib, "steamapps", "common", "Fallout76", "Fallout76.exe");
                            if (File.Exists(exe)) return Path.GetDirectoryName(exe);
                        }
                    }
                }
            }
            catch { }
            return null;
        }
    }

    /// <summary>Minimal Steam credential dialog.</summary>
    public class CredDialog : System.Windows.Window
    {
        /// <summary>
        /// The username is trimmed; the password is returned exactly as typed.
        /// </summary>
        public string User => userBox.Text.Trim();
        public string Pass => passBox.Password;
        readonly System.Windows.Controls.TextBox userBox = new();
        readonly System.Windows.Controls.PasswordBox passBox = new();

        public CredDialog(string lastUser)
        {
            Title = "Steam login";
            Width = 420;
            SizeToContent = System.Windows.SizeToContent.Height;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;

            var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(14) };
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Your own Steam account that owns Fallout 76. The password goes straight to " +
                       "DepotDownloader and is never saved by DD-FO76. Steam Guard codes are prompted in this launcher.",
                TextWrapping = System.Windows.TextWrapping.Wrap
            });
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Steam username",
                Margin = new System.Windows.Thickness(0, 10, 0, 2)
            });
            // A null lastUser shows as an empty box.
            userBox.Text = lastUser ?? "";
            panel.Children.Add(userBox);
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Steam password",
                Margin = new System.Windows.Thickness(0, 8, 0, 2)
            });
            panel.Children.Add(passBox);
            var go = new System.Windows.Controls.Button
            {
                Content = "Download",
                Padding = new System.Windows.Thickness(16, 4, 16, 4),
                Margin = new System.Windows.Thickness(0, 12, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                IsDefault = true
            };
            // Sets DialogResult only when both fields are non-empty, which closes a dialog shown
            // with ShowDialog. Otherwise it shows a prompt and the dialog stays open; IsDefault
            // lets Enter trigger this handler.
            go.Click += (_, _) =>
            {
                if (User.Length > 0 && Pass.Length > 0) { DialogResult = true; return; }
                System.Windows.MessageBox.Show(this, "Enter your Steam username and password.");
            };
            panel.Children.Add(go);
            Content = panel;
        }
    }
}
