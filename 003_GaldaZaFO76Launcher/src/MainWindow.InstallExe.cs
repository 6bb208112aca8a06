/*
 * Downloads, assembles and patches the game client, and streams the downloader's output into the
 * window. Install_Click asks for a folder and a Steam sign-in mode, then runs RunDepot once per
 * configured depot and maps each depot's progress onto its own share of one bar. RunDepot starts
 * DepotDownloader in one of two ways: in a visible console, or hidden with redirected streams. In
 * the hidden case, ReadStream splits the output into lines, passes QR challenges to a QR window,
 * reports progress and hands prompts to AnswerPrompt. Once every depot succeeds, FlattenDepots
 * merges the depot folders into the client root, EnsureExeAsync rebuilds the executable, and the
 * client files are synced with the server.
 */
using System.IO;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DD_FO76.App;

namespace GaldaZa.FO76Launcher;

public partial class MainWindow
{
    /// <summary>
    /// The install log lives in the launcher's state folder, so it survives across runs. It is also
    /// the path shown in the install error box.
    /// </summary>
    private static string InstallLogPath => Path.Combine(Core.StateDir, "install.log");
    private static void InstallLog(string s)
    {
        // Appends one timestamped line per call. Any write failure is swallowed, so logging can
        // never abort an install.
        try { File.AppendAllText(InstallLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {s}\r\n"); } catch { }
    }

    /// <summary>
    /// Marshals onto the UI thread with Dispatcher.Invoke, so the reader tasks and installer
    /// helpers can call it from background threads. The caller blocks until the text is appended.
    /// </summary>
    private void Log(string s) => Dispatcher.Invoke(() => { LogBox.AppendText(s + "\n"); LogBox.ScrollToEnd(); });

    /// <summary>
    /// Shows the bar for a fraction in 0..1, clamped to 0..100 on the bar, with byte counts
    /// formatted by FormatProgress. The label's text is never displayed; it only acts as a switch.
    /// When a label is passed and both byte counts are zero or less, the text becomes a bare
    /// percentage, so 0.337 shows as 34%.
    /// </summary>
    private void SetTransferProgress(double pct01, long got, long total, string? label = null)
    {
        ProgPanel.Visibility = Visibility.Visible;
        Prog.Value = Math.Clamp(pct01 * 100.0, 0, 100);
        ProgText.Text = DotNetRuntime.FormatProgress(pct01, got, total);
        if (!string.IsNullOrEmpty(label) && total <= 0 && got <= 0)
            ProgText.Text = ((int)Math.Round(Math.Clamp(pct01, 0, 1) * 100)) + "%";
    }

    /// <summary>
    /// Hides and resets the bar. IsBusy in the update code treats a visible panel as busy, so this
    /// must run whenever a transfer ends.
    /// </summary>
    private void ClearTransferProgress()
    {
        ProgPanel.Visibility = Visibility.Collapsed;
        Prog.Value = 0;
        ProgText.Text = "";
    }

    /// <summary>
    /// The installing flag blocks a second click while an install runs. The finally block resets it
    /// on every exit from the try, including the early return when a depot fails.
    /// </summary>
    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (installing) return;
        cfg = Core.LoadConfig();   // pick up launcher.json edits without a restart

        // An empty folder box falls back to the config's default install folder.
        var suggested = string.IsNullOrEmpty(FolderBox.Text)
            ? Core.DefaultInstallFolder(cfg) : FolderBox.Text;
        var dir = suggested;
        // Yes keeps the suggested folder, No opens a folder picker, and Cancel aborts before any
        // state changes.
        var pick = MessageBox.Show(this,
            $"Install FO76 1.4.1.6 to:\n{suggested}\n\nYes = use this folder\nNo = choose another\nCancel = abort\n\nYou must own Fallout 76 on Steam. ~90+ GB free space recommended. Do NOT mix Server76 server files into this folder.",
            "Install / Repair Client", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (pick == MessageBoxResult.Cancel) return;
        if (pick == MessageBoxResult.No)
        {
            var fd = new Microsoft.Win32.OpenFolderDialog { Title = "Choose FO76 1.4.1.6 install folder" };
            if (fd.ShowDialog(this) != true) return;
            dir = fd.FolderName;
        }

        // The mode dialog receives the remembered Steam user and flag, which RunDepot and the
        // downloader output record, so a previous sign-in can be reused. Its Choice string selects
        // the branch taken in RunDepot.
        var mode = new ModeDialog(st["steamUser"]?.GetValue<string>(), st["steamRemembered"]?.GetValue<bool>() ?? false) { Owner = this };
        if (mode.ShowDialog() != true) return;
        CredDialog? cd = null;
        // Only password mode collects credentials up front. The other modes sign in through the QR
        // window, a saved session or a console window.
        if (mode.Choice == "password")
        {
            cd = new CredDialog(st["steamUser"]?.GetValue<string>()) { Owner = this };
            if (cd.ShowDialog() != true) return;
        }

        // From here on the UI is locked; the finally block below undoes each of these changes.
        installing = true;
        InstallBtn.IsEnabled = PlayBtn.IsEnabled = false;
        LogBox.Visibility = Visibility.Visible; LogBox.Clear();
        SetTransferProgress(0, 0, 0, "Preparing");
        Status.Text = "Preparing download...";
        try
        {
            // Creates the target folder (a no-op if it already exists) and makes sure the
            // downloader tool is present before any depot runs.
            Directory.CreateDirectory(dir);
            await Installer.EnsureTool(Log);
            var depots = cfg.depots;
            // An empty depot list would also divide by zero in the progress math below, so it is
            // rejected first.
            if (depots == null || depots.Count == 0) throw new Exception("launcher.json has no depots list.");
            var done = 0;
            foreach (var d in depots)
            {
                // Each depot owns an equal slice of the bar. With 4 depots and done = 2, basePct
                // is 0.5 and span is 0.25, so a depot progress of 0.5 shows as 0.5 + 0.5 * 0.25 =
                // 62.5%.
                var basePct = (double)done / depots.Count;
                var span = 1.0 / depots.Count;
                Status.Text = $"Downloading depot {d.depot} ({d.name})... ({done + 1}/{depots.Count})";
                SetTransferProgress(basePct, 0, 0, $"Depot {done + 1}/{depots.Count}");
                Log($"=== Depot {d.depot} manifest {d.manifest} ({d.name}) ===");
                InstallLog($"depot {d.depot} {d.manifest}");
                var ok = await RunDepot(dir, d.depot, d.manifest, mode.Choice, cd,
                    (pct, got, total) =>
                    {
                        SetTransferProgress(basePct + pct * span, got, total, "Depot " + d.name);
                        Status.Text = $"Downloading depot {d.depot} ({d.name})… {DotNetRuntime.FormatProgress(pct, got, total)} ({done + 1}/{depots.Count})";
                    });
                // A failed depot stops the whole install before flattening or patching. Files
                // already downloaded stay in the folder for the next attempt.
                if (!ok)
                {
                    Status.Text = "Depot " + d.depot + " failed. Fix Steam Guard / ownership and retry — downloads resume.";
                    return;
                }
                done++;
                // Snaps the bar to the exact boundary in case the last progress line stopped
                // short; for example, 3 of 4 done shows 75%.
                SetTransferProgress((double)done / depots.Count, 0, 0, $"Depot {done}/{depots.Count}");
            }

            // Flattening comes before the exe step, because that step's extra-file copy only runs
            // once the client exe is found directly in the client root.
            FlattenDepots(dir, Log);
            Status.Text = "Recreating Fallout76.exe 1.4.1.6 (myfo.online hpatchz)...";
            await EnsureExeAsync(dir, Log);
            // Sync the Server76 mod pack right after install
            try
            {
                // The host comes from the config plus any saved override. A sync failure is only
                // logged as a warning and does not fail the install.
                var (host, _) = Core.ResolveServer(cfg, st);
                ClientSync.Sync(dir, host, cfg.httpsPort, Log, null);
            }
            catch (Exception ex) { Log("Client sync warning: " + ex.Message); }
            FolderBox.Text = dir;
            // The folder is saved only after everything above has succeeded, so a failed install
            // leaves the previous client folder setting untouched.
            st["clientFolder"] = dir;
            Core.SaveState(st);
            // A version that cannot be read shows as ?.
            var ver = Core.ClientVersion(dir, cfg.clientExe) ?? "?";
            Status.Text = $"Install ready ({ver}). Review login, then PLAY.";
            MessageBox.Show(this, $"FO76 client staged at:\n{dir}\n\nFallout76.exe: {ver}\n\nDepots + myfo.online differential patch applied (backup kept if an older exe was replaced).", "Install done");
        }
        catch (Exception ex) { Status.Text = "Install error: " + ex.Message; InstallLog("ERROR " + ex); MessageBox.Show(this, ex.Message + "\n\nFull log: " + InstallLogPath, "Install error", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { installing = false; ClearTransferProgress(); InstallBtn.IsEnabled = PlayBtn.IsEnabled = true; Title = cfg.serverName + " v" + Updater.CurrentText; }
    }

    /// <summary>
    /// Decides whether an unterminated tail of output is waiting for input. Known progress and
    /// status lines are ruled out first. After that, prompt words or text ending in ? or : count as
    /// a prompt, unless the text asks the user to confirm or approve in the app, which needs no
    /// typed answer. For example, Enter account password: matches, while Got depot key ... result:
    /// OK is excluded by the first test.
    /// </summary>
    private static bool IsSteamPrompt(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return false;
        if (Regex.IsMatch(s, "manifest request code|Got AppInfo|Got depot key|Downloading depot|Processing depot|Fetching manifest|result:\\s*", RegexOptions.IgnoreCase))
            return false;
        return Regex.IsMatch(s, "(STEAM GUARD|two-factor|2 factor|auth code|Enter |enter the|code:|password:|\\?\\s*$|:\\s*$)", RegexOptions.IgnoreCase)
            && !Regex.IsMatch(s, "(confirm|approve).*(app|mobile)", RegexOptions.IgnoreCase);
    }
    /// <summary>
    /// A row made only of block characters and spaces belongs to a text-drawn QR code. An empty
    /// line does not qualify, because All is true for empty strings.
    /// </summary>
    private static bool IsQrAsciiRow(string line) => line.Length > 0 && line.All(ch => ch == '█' || ch == ' ' || ch == '▀' || ch == '▄');

    /// <summary>
    /// Runs one depot download and returns whether it succeeded. The mode string chooses how Steam
    /// sign-in happens. Console mode returns early; every other mode runs the downloader hidden
    /// with all three standard streams redirected.
    /// </summary>
    private async Task<bool> RunDepot(string dir, string depot, string manifest, string mode, CredDialog? cd,
        Action<double, long, long>? progress = null)
    {
        // All modes share this base argument list; mode-specific switches are appended after it.
        var args = new List<string> { "-app", cfg.steamAppId, "-depot", depot, "-manifest", manifest,
                                      "-dir", dir, "-validate" };
        // QR mode signs in by phone scan and saved mode reuses the remembered Steam user. Both ask
        // the downloader to remember the login.
        if (mode == "qr") { args.Add("-qr"); args.Add("-remember-password"); }
        else if (mode == "saved") { args.Add("-username"); args.Add(st["steamUser"].GetValue<string>()); args.Add("-remember-password"); }
        else if (mode == "console")
        {
            // Run DepotDownloader in its own console window so Steam Guard can be answered there.
            var user = st["steamUser"]?.GetValue<string>() ?? "";
            // If no Steam user is remembered, the name is asked for on the UI thread. Cancelling,
            // or leaving it blank, fails the depot without starting anything.
            if (user.Length == 0)
            {
                user = Dispatcher.Invoke(() =>
                {
                    var d = new InputDialog("Steam username", "Steam username:") { Owner = this };
                    return d.ShowDialog() == true ? d.Value : "";
                });
                if (user.Length == 0) return false;
                st["steamUser"] = user;
                Core.SaveState(st);
            }

            // Arguments containing spaces are wrapped in quotes, so a folder C:\Games\FO 76
            // becomes "C:\Games\FO 76"; all other arguments pass unchanged.
            var quoted = string.Join(" ", args.Concat(new[] { "-username", user, "-remember-password" }).Select(a => a.Contains(' ') ? "\"" + a + "\"" : a));
            // The whole command is wrapped in one extra pair of quotes so cmd keeps the quoted exe
            // path intact. The echo and pause keep the window open after the download ends.
            var wpsi = new ProcessStartInfo("cmd.exe", $"/c \"\"{Installer.DdExe}\" {quoted} & echo. & echo Done. & pause\"")
            { WorkingDirectory = Installer.ToolsDir, UseShellExecute = true };
            using var wp = Process.Start(wpsi)!;
            // This waits for the console window (cmd plus the pause), not just the downloader. The
            // method then marks the login as remembered and reports success without checking an
            // exit code.
            await wp.WaitForExitAsync();
            st["steamRemembered"] = true; Core.SaveState(st);
            return true;
        }
        else { args.Add("-username"); args.Add(cd!.User); args.Add("-remember-password"); args.Add("-password"); args.Add(cd.Pass); st["steamUser"] = cd.User; Core.SaveState(st); }

        // The process runs hidden with all three streams redirected, so output can be parsed and
        // prompts answered through standard input.
        var psi = new ProcessStartInfo(Installer.DdExe)
        { WorkingDirectory = Installer.ToolsDir, UseShellExecute = false,
          CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
          RedirectStandardInput = true };
        // ArgumentList passes each item as its own argument, so no manual quoting is needed here,
        // unlike the console branch.
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["DOTNET_CONSOLE_ANSI_COLOR"] = "false";

        // The QR window is created before the process starts so it already exists when the first
        // challenge line arrives. It is closed on approval or in the finally block.
        QrWindow? qrWin = null;
        if (mode == "qr")
        {
            qrWin = new QrWindow { Owner = this };
            qrWin.Show();
            Status.Text = "Scan the QR code with the Steam Mobile App (Steam Guard → scan).";
        }

        try
        {
            using var p = Process.Start(psi)!;
            // partial holds the text after the last line break. The stdout and stderr readers
            // share it, so every access goes through lockObj.
            var lockObj = new object();
            var partial = "";
            // prompting is set while a prompt is being answered, so the other reader does not
            // answer at the same time. lastPromptAnswered keeps the same unfinished text from
            // being answered twice.
            var prompting = false;
            var lastPromptAnswered = "";

            // Runs on the UI thread because it is started through Dispatcher.InvokeAsync, so its
            // own Dispatcher.Invoke calls execute inline. A prompt that mentions password but no
            // Steam Guard code gets the password from the credential dialog, or from a fresh
            // dialog if none was given. Any other prompt goes to a text dialog, and the answer is
            // written to standard input.
            void AnswerPrompt(string prompt)
            {
                prompting = true;
                if (System.Text.RegularExpressions.Regex.IsMatch(prompt, "password", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                    && !System.Text.RegularExpressions.Regex.IsMatch(prompt, "STEAM GUARD|auth code|two-factor", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    // If the dialog is cancelled, pw stays empty and an empty line is still
                    // written to standard input.
                    var pw = cd?.Pass ?? "";
                    if (pw.Length == 0)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            var d = new CredDialog(cd?.User ?? st["steamUser"]?.GetValue<string>()) { Owner = this, Title = "Steam password needed" };
                            pw = d.ShowDialog() == true ? d.Pass : "";
                        });
                    }
                    // Write failures, for example after the process has exited, are ignored. Only
                    // a placeholder is logged, never the password.
                    try { p.StandardInput.WriteLine(pw); p.StandardInput.Flush(); InstallLog("<password sent>"); } catch { }
                }
                else
                {
                    Dispatcher.Invoke(() =>
                    {
                        Status.Text = "Steam Guard code needed...";
                        // The dialog shows at most the last 400 characters of the prompt text.
                        var promptText = prompt.Length > 400 ? prompt[^400..] : prompt;
                        var d = new InputDialog("Steam Guard / Steam", promptText) { Owner = this };
                        var answer = d.ShowDialog() == true ? d.Value : "";
                        try { p.StandardInput.WriteLine(answer); p.StandardInput.Flush(); InstallLog("<answered prompt>"); } catch { }
                    });
                }
                // Clearing partial after answering drops the prompt text so the next read does not
                // match it again.
                lock (lockObj) { partial = ""; }
                prompting = false;
            }

            // Reads raw chunks rather than lines, because prompts end without a newline. Complete
            // lines are split off under the lock and handled afterwards, and the remaining tail is
            // tested as a prompt. For example, the chunk a\nEnter code: yields the line a and the
            // prompt Enter code:.
            async Task ReadStream(StreamReader r)
            {
                var buf = new char[4096];
                int n;
                while ((n = await r.ReadAsync(buf, 0, buf.Length)) > 0)
                {
                    List<string> lines = new();
                    string? prompt = null;
                    lock (lockObj)
                    {
                        partial += new string(buf, 0, n);
                        int nlpos;
                        // Either \r or \n ends a line. A \r\n pair therefore gives an empty
                        // segment, which the blank check drops, and carriage-return progress
                        // updates become separate lines.
                        while ((nlpos = partial.IndexOfAny(new[] { '\n', '\r' })) >= 0)
                        {
                            var segment = partial[..nlpos];
                            partial = partial[(nlpos + 1)..];
                            if (segment.Trim().Length > 0) lines.Add(segment);
                        }
                        // Only the incomplete tail is tested, since a prompt waits on its own
                        // unfinished line for the answer.
                        if (partial.Trim().Length > 0 && IsSteamPrompt(partial))
                            prompt = partial.Trim();
                    }
                    foreach (var line in lines)
                    {
                        // The QR challenge URL only feeds the QR window; it never reaches the visible log.
                        var challenge = Regex.Match(line, @"^CHALLENGE_URL\s+(\S+)", RegexOptions.IgnoreCase);
                        if (challenge.Success)
                        {
                            // The URL is only passed to the QR window; the install log gets a
                            // fixed note instead.
                            var url = challenge.Groups[1].Value;
                            InstallLog("CHALLENGE_URL (hidden from UI log)");
                            Dispatcher.Invoke(() =>
                            {
                                qrWin?.RenderUrl(url);
                                Status.Text = "Scan the QR code with the Steam Mobile App (Steam Guard → scan).";
                            });
                            continue;
                        }
                        if (IsQrAsciiRow(line)) continue; // old ASCII slab fallback
                        if (line.Contains("sign in with this QR code", StringComparison.OrdinalIgnoreCase))
                            continue; // stock banner + ASCII block must not reach Log
                        if (line.Contains("The QR code has changed", StringComparison.OrdinalIgnoreCase))
                        { InstallLog(line); continue; }
                        // When the output suggests reusing the login with -remember-password, the
                        // user name and the remembered flag are saved. Install_Click passes these
                        // to the mode dialog next time.
                        var rem = Regex.Match(line, @"login with -username (\S+) -remember-password");
                        if (rem.Success) { st["steamUser"] = rem.Groups[1].Value; st["steamRemembered"] = true; Core.SaveState(st); }
                        // Steam approved — QR/prompt is stale; close it so the Mobile App scan doesn't hang
                        if (Regex.IsMatch(line, @"(Got AppInfo|Got depot key|Downloading depot|manifest request code)", RegexOptions.IgnoreCase))
                            Dispatcher.Invoke(() => { if (qrWin != null) { qrWin.Close(); qrWin = null; } });
                        // Every line not filtered out above goes to both the install log file and
                        // the visible log.
                        InstallLog(line);
                        Log(line);
                        // A progress line updates the caller's bar, which maps it into this
                        // depot's slice. Otherwise the status reflects approval requests or
                        // general download activity.
                        if (DotNetRuntime.TryParseTransferProgress(line, out var pct, out var got, out var total))
                            Dispatcher.Invoke(() =>
                            {
                                progress?.Invoke(pct, got, total);
                                Status.Text = "Downloading depot " + depot + "… " + DotNetRuntime.FormatProgress(pct, got, total);
                            });
                        else if (Regex.IsMatch(line, @"(confirm|approve).*(app|mobile)|mobile app", RegexOptions.IgnoreCase))
                            Dispatcher.Invoke(() => Status.Text = "Approve the sign-in in your Steam Mobile App, then wait...");
                        else if (Regex.IsMatch(line, @"(Downloading depot|Processing depot|Got depot key|Fetching|manifest)", RegexOptions.IgnoreCase))
                            Dispatcher.Invoke(() => Status.Text = "Downloading depot " + depot + "...");
                    }

                    // A prompt is answered only when none is in progress and it differs from the
                    // last one answered. The reader awaits the answer before reading further.
                    if (prompt != null && !prompting && prompt != lastPromptAnswered)
                    {
                        lastPromptAnswered = prompt;
                        InstallLog(prompt);
                        Log(prompt);
                        await Dispatcher.InvokeAsync(() => AnswerPrompt(prompt));
                        // partial was cleared after answering, so the same text seen again is a new prompt.
                        lastPromptAnswered = "";
                    }
                }
            }

            // Both streams are read to their end before waiting for exit. Exit code 0 counts as
            // success and also marks the Steam login as remembered.
            await Task.WhenAll(ReadStream(p.StandardOutput), ReadStream(p.StandardError));
            await p.WaitForExitAsync();
            if (p.ExitCode == 0) { st["steamRemembered"] = true; Core.SaveState(st); }
            return p.ExitCode == 0;
        }
        finally
        {
            // Closes the QR window on every exit path, including an exception from Process.Start.
            if (qrWin != null) { try { qrWin.Close(); } catch { } qrWin = null; }
        }
    }

    /// <summary>
    /// Moves depot_* folders into the client root and then deletes them, whether they sit directly
    /// in the client folder or are nested under app_*. When two depots contain the same relative
    /// path, the one merged later wins. A failed delete is ignored and leaves that folder behind.
    /// </summary>
    private static void FlattenDepots(string dir, Action<string> log)
    {
        foreach (var depDir in Directory.GetDirectories(dir, "depot_*"))
        {
            log("Merging " + Path.GetFileName(depDir) + " → client root");
            CopyMerge(depDir, dir);
            try { Directory.Delete(depDir, true); } catch { }
        }
        foreach (var client in Directory.GetDirectories(dir, "app_*"))
        {
            foreach (var depDir in Directory.GetDirectories(client, "depot_*"))
            { CopyMerge(depDir, dir); try { Directory.Delete(depDir, true); } catch { } }
            try { Directory.Delete(client, true); } catch { }
        }
    }

    /// <summary>
    /// Copies every file under src to the same relative path under dst, creating folders as needed
    /// and overwriting existing files; src\Data\a.ba2 lands at dst\Data\a.ba2. Empty subfolders are
    /// not recreated.
    /// </summary>
    private static void CopyMerge(string src, string dst)
    {
        foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(src, f);
            var target = Path.Combine(dst, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(f, target, true);
        }
    }

    /// <summary>
    /// Rebuilds the client exe through ExePatcher. Its progress arrives as 0..100 and is scaled to
    /// the bar's 0..1, so 45 shows as 0.45. Errors are logged and rethrown so Install_Click reports
    /// them.
    /// </summary>
    private async Task EnsureExeAsync(string dir, Action<string> log)
    {
        try
        {
            await ExePatcher.Ensure1416Exe(dir, cfg, log, pct =>
            {
                Dispatcher.Invoke(() =>
                {
                    SetTransferProgress(Math.Clamp(pct / 100.0, 0, 1), 0, 0, "Fallout76.exe");
                    Status.Text = $"Recreating Fallout76.exe 1.4.1.6... {pct:0}%";
                });
            });
            // If a local 1.4.1.6 client copy exists, fill in top-level files the client is
            // missing (never the exe itself).
            var localClientDir = @"I:\FO76\Client-1.4.1.6";
            // The extra copy runs only when the local copy folder exists and the client exe is
            // already in the client root.
            if (Directory.Exists(localClientDir) && File.Exists(Path.Combine(dir, cfg.clientExe)))
            {
                foreach (var file in Directory.GetFiles(localClientDir, "*.*", SearchOption.TopDirectoryOnly))
                {
                    var name = Path.GetFileName(file);
                    // The exe is skipped by name so the patched one is never replaced. Other
                    // top-level files are copied only if they are missing.
                    if (name.Equals("Fallout76.exe", StringComparison.OrdinalIgnoreCase)) continue;
                    var target = Path.Combine(dir, name);
                    if (!File.Exists(target)) File.Copy(file, target);
                }

                // Bin64 only when the client has none yet
                var srcBin = Path.Combine(localClientDir, "Bin64");
                if (Directory.Exists(srcBin) && !Directory.Exists(Path.Combine(dir, "Bin64")))
                    CopyMerge(srcBin, Path.Combine(dir, "Bin64"));
            }
        }
        catch (Exception ex) { log("EXE recreate error: " + ex.Message); throw; }
    }
}
