/*
 * Main launcher window: loads config and state, applies branding, and runs PLAY. The constructor
 * fills the window from the config (cfg) and the saved state (st), then hands over to the account
 * and server-password setup. Play_Click checks the client folder, picks credentials from the
 * session or saved accounts, syncs mod files with the server and starts the game through
 * GameLaunch. The launch and its play log stay alive until the next PLAY or until the window
 * closes. cfg is reloaded before installs and plays, while st is one object shared by every part
 * of the window and written with Core.SaveState.
 */
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DD_FO76.App;

namespace GaldaZa.FO76Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// One HttpClient shared by every request from this window.
    /// </summary>
    private static readonly HttpClient Http = MakeHttp();
    private bool installing;
    private string? sessionUser, sessionPass;
    /// <summary>
    /// suppress is raised while the code itself changes the account dropdowns, so their change
    /// handlers skip auto-login.
    /// </summary>
    private bool suppress;
    /// <summary>
    /// Sentinel item in the account dropdown that means signed out.
    /// </summary>
    private const string NewLogin = "New login...";

    // Game-server join password: kept in protected state (migrated once from launcher.json),
    // never logged.
    private bool joinPassSuppress;

    private Config cfg = Core.LoadConfig();
    private readonly JsonObject st = Core.LoadState();

    public MainWindow()
    {
        InitializeComponent();
        // Clear Mark-of-the-Web from our own folder before anything else loads from it.
        try { Motw.UnblockTree(Core.AppDir); } catch { }
        // Imports settings from a previous install into st and cfg before they are read below.
        PreviousInstall.Import(st, cfg);
        Title = cfg.serverName + " v" + Updater.CurrentText;
        TitleBlock.Text = cfg.serverName;
        VersionBlock.Text = "v" + Updater.CurrentText;
        try { Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/launcher.ico")); } catch { }
        Tagline.Text = cfg.tagline;
        FolderBox.Text = st["clientFolder"]?.GetValue<string>() ?? "";
        try
        {
            // The first embedded image found is used; if neither exists, the default background
            // stays.
            using var s = Res.Open("dd-fo76-launcher-art.png") ?? Res.Open("launcher-bg.png");
            if (s != null)
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes the image during EndInit, so the stream can be disposed when the
                // using block ends. Freeze makes the bitmap read-only.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.StreamSource = s;
                bmp.EndInit();
                bmp.Freeze();
                Bg.Source = bmp;
                if (bmp.PixelWidth > 0 && bmp.PixelHeight > 0)
                {
                    var ar = (double)bmp.PixelWidth / bmp.PixelHeight;
                    // The window height follows the image's aspect ratio plus 40. For example, a
                    // width of 960 with a 1920x1080 image gives 960 / 1.777... = 540, so the
                    // height is 580.
                    Height = Math.Round(Width / ar) + 40;
                }
            }
        }
        catch
        {
            // Any image load error switches to a plain gradient background.
            Root.Background = new LinearGradientBrush(
                System.Windows.Media.Color.FromRgb(10, 18, 16),
                System.Windows.Media.Color.FromRgb(40, 28, 10), 90);
        }
        // If the accent colour string cannot be parsed, the Play button keeps its default colour.
        try { PlayBtn.Background = (Brush)new BrushConverter().ConvertFromString(cfg.accentColor); } catch { }
        // Validate returns null for a usable folder, so the status then shows Ready.
        Status.Text = Validate(FolderBox.Text) ?? "Ready.";
        InitExtras();
        InitServerPassword();
    }

    private static HttpClient MakeHttp()
    {
        // The 12-second timeout applies to every request, including each port attempt in DoLogin.
        // The user agent carries the launcher version.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DD-FO76/" + Updater.CurrentText);
        return http;
    }

    private static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Returns the accounts object inside st, creating it if missing, so callers can read, add and
    /// remove entries directly. Persisting the changes is left to the caller through
    /// Core.SaveState.
    /// </summary>
    private JsonObject Accounts()
    {
        if (st["accounts"] is not JsonObject accounts)
        {
            accounts = new JsonObject();
            st["accounts"] = accounts;
        }
        return accounts;
    }

    private string? Validate(string f)
    {
        if (string.IsNullOrEmpty(f))
            return "Choose or install your FO76 1.4.1.6 client folder.";
        if (!ClientSync.LooksLikeCleanClient(f))
        {
            if (!File.Exists(Path.Combine(f, cfg.clientExe)))
                return $"{cfg.clientExe} not found in that folder.";
            if (Directory.Exists(Path.Combine(f, "ServerData")) || File.Exists(Path.Combine(f, "Server76.Launcher.exe")))
                return "That folder looks like Server76 — use a clean FO76 client folder (no Server76 files).";
            return "Client folder incomplete (need Fallout76.exe + Data\\SeventySix.esm).";
        }
        var v = Core.ClientVersion(f, cfg.clientExe);
        if (v != null && !v.StartsWith(cfg.requiredClientVersion))
            return $"Client is {v}; Server76 needs {cfg.requiredClientVersion}.";
        return null;
    }

    private void Browse_Click(object s, RoutedEventArgs e)
    {
        var d = new Microsoft.Win32.OpenFolderDialog { Title = "Select FO76 1.4.1.6 client folder" };
        if (d.ShowDialog(this) == true)
        {
            FolderBox.Text = d.FolderName;
            // The picked folder is saved even if it is invalid; the status shows what is wrong.
            st["clientFolder"] = d.FolderName;
            Core.SaveState(st);
            Status.Text = Validate(d.FolderName) ?? "Ready.";
        }
    }

    private void Play_Click(object s, RoutedEventArgs e)
    {
        // PLAY is ignored while an install is running.
        if (installing) return;
        var folder = FolderBox.Text;
        var err = Validate(folder);
        if (err != null) { Status.Text = err; return; }
        if (!EnsureServerPasswordOrPrompt()) return;

        // Any previous play log is disposed before a new one is created.
        try { _activePlayLog?.Dispose(); } catch { }
        _activePlayLog = null;
        try
        {
            cfg = Core.LoadConfig();  // pick up launcher.json edits (hostname/ports) without a restart
            var (host, via) = Core.ResolveServer(cfg, st);
            var playLog = new PlayLog(msg => Dispatcher.Invoke(() => LogBox.AppendText(msg + "\n")));
            _activePlayLog = playLog;
            void Write(string msg) => playLog.Write(msg);
            Write($"resolve host={host} via={via} https={cfg.httpsPort}");
            var user = sessionUser;
            var pass = sessionPass;
            // Credentials fall back in order: the session, then the typed user's saved password,
            // then the last user's saved password. A failed decrypt leaves pass null, so the next
            // fallback is tried.
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
            {
                var typed = UserBox.Text.Trim();
                if (typed.Length > 0 && Accounts()[typed]?.GetValue<string>() is { Length: > 0 } enc)
                { user = typed; pass = Dpapi.Unprotect(enc); }
            }
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
            {
                var last = st["lastUser"]?.GetValue<string>();
                if (last != null && Accounts()[last]?.GetValue<string>() is { Length: > 0 } enc)
                { user = last; pass = Dpapi.Unprotect(enc); }
            }

            // SyncedFiles sync before the official launch.
            Status.Text = $"Syncing mods → {host}:{cfg.httpsPort}…";
            SetTransferProgress(0, 0, 0, "SyncedFiles");
            // Sync is called directly, not awaited, and the bar is cleared as soon as it returns.
            ClientSync.Sync(folder, host, cfg.httpsPort, Write,
                (pct, got, total, label) => Dispatcher.Invoke(() => SetTransferProgress(pct, got, total, label ?? "SyncedFiles")));
            ClearTransferProgress();

            // The game process itself is started by the official launch path; the join
            // password is passed along and never logged.
            _activeLaunch?.Dispose();
            // The previous launch is disposed before a new one replaces it. The new one stays in
            // _activeLaunch so it can be disposed on the next PLAY or on close.
            var official = new GameLaunch();
            _activeLaunch = official;
            Status.Text = $"Official LaunchToIP → {host}:{cfg.httpsPort} ({via})…";
            official.Launch(folder, cfg.clientExe, host, cfg.httpsPort, user, pass, CurrentServerPassword(), Write);
            // GameProcess may be null, in which case the PID in the status is empty.
            var pid = official.GameProcess?.Id;
            Write("play.log=" + playLog.Path);
            if (!string.IsNullOrEmpty(official.OfficialLogPath))
                Write("official-play.log=" + official.OfficialLogPath);
            Status.Text = $"Official startfo76 PID {pid}. Keep DD-FO76 open. Log: {playLog.Path}";
        }
        catch (DotNetRuntimeMissingException ex)
        {
            try { if (_activePlayLog != null) _activePlayLog.Write("ERROR: " + ex.Message); } catch { }
            Status.Text = "Error: " + ex.Message;
            // The install prompt is offered only when the runtime check itself reports a problem.
            if (!ex.Check.Ok) DotNetRuntime.PromptInstall(this, ex.Check);
            try { _activePlayLog?.Dispose(); } catch { }
            _activePlayLog = null;
        }
        catch (Exception ex)
        {
            // On any error the play log receives the message and is then disposed and cleared, so
            // the next PLAY starts fresh.
            try { if (_activePlayLog != null) _activePlayLog.Write("ERROR: " + ex.Message); } catch { }
            Status.Text = "Error: " + ex.Message + (_activePlayLog != null ? " (see " + _activePlayLog.Path + ")" : "");
            try { _activePlayLog?.Dispose(); } catch { }
            _activePlayLog = null;
        }
    }

    private GameLaunch? _activeLaunch;
    private PlayLog? _activePlayLog;

    /// <summary>
    /// Disposes the active launch and play log when the window closes.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _activeLaunch?.Dispose();
        _activeLaunch = null;
        try { _activePlayLog?.Dispose(); } catch { }
        _activePlayLog = null;
        base.OnClosed(e);
    }

    private void Help_Click(object s, RoutedEventArgs e) => MessageBox.Show(this,
        "DD-FO76 — GaldaZa Fallout 76 (Server76) player launcher\n\n" +
        "1. Own Fallout 76 on Steam.\n" +
        "2. Install / Repair Client downloads FO76 1.4.1.6 depots with YOUR Steam login (DepotDownloader).\n" +
        "3. Pick a clean folder (default D:\\DD-FO76). Never put Server76 server files in the client folder.\n" +
        "4. Create Account with the shared Discord invite (everyone uses the same code; A-Z0-9 and dashes), then Log in + Save credentials (DPAPI).\n" +
        "5. Log in (or Save credentials) in the launcher, then PLAY.\n" +
        "   PLAY syncs SyncedFiles, then drives official ClientHelper.LaunchToIP via\n" +
        "   DD-FO76.OfficialPlay (official relay, FOPatch, Fallout76.ini, ModManager,\n" +
        "   startfo76 Process.Start). DD does not write Fallout76Custom.ini and does not\n" +
        "   create the Fallout76 process. Join password from DPAPI/launcher.json (never\n" +
        "   logged). Keep DD-FO76 open while playing. play.log gets request/response lines only.\n\n" +
        "Depots (app 1151340): 1151342/3/4/5 at the 1.4.1.6 manifests in launcher.json.\n" +
        "Fallout76.exe: after depots, DD-FO76 fetches myfo.online/diffs/{yourLiveVersion}/Fallout76.exe.hdiff and runs hpatchz (same as stock Server76). Needs a live Steam FO76 install. Backs up any prior exe.\n\n" +
        "OfficialPlay needs matching .NET 10 runtimes (NETCore patch >= AspNetCore):\n" +
        "  winget upgrade/install Microsoft.DotNet.Runtime.10 and Microsoft.DotNet.AspNetCore.10\n" +
        "(The launcher detects a missing/mismatched runtime before Play and offers one-click install.)\n\n" +
        "Server: " + cfg.serverHostWan + " HTTPS " + cfg.httpsPort + " / UDP " + cfg.udpPort + ".",
        "Help — DD-FO76", MessageBoxButton.OK, MessageBoxImage.Information);

    private void ServerSettings_Click(object s, RoutedEventArgs e)
    {
        // The pre-fill value is the saved override, else serverHost, else serverHostWan.
        var userHost = st["serverHostOverride"]?.GetValue<string>() ?? cfg.serverHost ?? cfg.serverHostWan;
        // The dialog's text box is pre-filled by reading its non-public field t through
        // reflection; if that fails, the box starts empty.
        var dlg = new InputDialog("Server host", "Hostname or IP for the Server76 host (HTTPS " + cfg.httpsPort + " / UDP " + cfg.udpPort + "):") { Owner = this };
        // pre-fill current value
        try { var field = dlg.GetType().GetField("t", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance); (field?.GetValue(dlg) as System.Windows.Controls.TextBox)!.Text = userHost; } catch { }
        // A cancelled or empty entry changes nothing. Otherwise the override goes into st, and the
        // whole config is written back to launcher.json in the app folder; a failed file write is
        // ignored.
        if (dlg.ShowDialog() == true && dlg.Value.Length > 0)
        {
            st["serverHostOverride"] = dlg.Value;
            cfg.serverHost = dlg.Value;
            try
            {
                var cfgPath = Path.Combine(Core.AppDir, "launcher.json");
                cfg.serverHost = dlg.Value;
                File.WriteAllText(cfgPath, JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
            Core.SaveState(st);
            Status.Text = "Server host set to " + dlg.Value;
            ServerInfoBlock.Text = dlg.Value + ":" + cfg.httpsPort;
        }
    }
}
