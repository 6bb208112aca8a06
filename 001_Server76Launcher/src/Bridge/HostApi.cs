/*
 * Connects a bridge page to the local server launcher. Page calls start or stop the server, join a
 * remote node, run console commands, rebuild the game databases or gather log archives. Progress
 * goes back to the page as pushed events: state, log lines and run info. OnHostReady must run
 * first, because until then every push is skipped. The static PauseChecks flag is raised while a
 * server starts or a remote join is in progress, and lowered on stop or failure. OnWindowClosing
 * undoes the subscriptions and stops the server.
 */
using System.Diagnostics;
using System.IO.Compression;
using Server76.Common;
using Server76.Launcher.Classes;
using Server76.Logic;
using Server76.Logic.Common;
using Server76.Logic.MultiNode;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Logging = Server76.Logic.Common.Logging;

namespace Server76.Launcher.Bridge;

internal sealed class RecordNifCandidate
{
    public uint RecordFormId { get; set; }
    public string? RecordSignature { get; set; }
    public string? Field { get; set; }
    public string? Path { get; set; }
    public RecordVisualKind Kind { get; set; }
}

public class HostApi : IBridgeApi, IBridgeApiLifecycle
{
    public ServerLauncher ServerLauncherRef { get; } = new();

    private BridgeHost? host;
    private int subscriberId;
    private int runInfoLoopRunning;

    public string Prefix => "host";

    public static bool PauseChecks { get; set; }

    public void OnHostReady(BridgeHost bridgeHost)
    {
        // Until this assignment, host is null and every host?.Push in this class is silently
        // skipped.
        host = bridgeHost;
        Program.Logic.ClientStopped += OnRemoteClientStopped;
    }

    private void OnRemoteClientStopped()
    {
        // A client-only launch produces no clientStopped push and leaves the host state untouched.
        if (ClientHelper.ClientOnlyLaunch)
            return;

        // PauseChecks stays raised only while the local server is still in its tick loop.
        PauseChecks = IsRunning;
        host?.Push("host.clientStopped", new { });
        PushState(starting: false);
    }

    public void OnWindowClosing()
    {
        Program.Logic.ClientStopped -= OnRemoteClientStopped;
        Program.Logic.Stop();
        ServerLauncherRef.StopServer();
        NodeProcessSupervisor.NodeOutput -= OnNodeOutput;
        // Zero is the "no subscriber" sentinel, shared with EnsureLogSubscriber.
        if (subscriberId != 0)
            Logging.RemoveSubscriber(subscriberId);
        Server76.Logic.Common.Settings.Instance.IsServer = false;
    }

    /// <summary>
    /// A server that exists but has not yet entered its tick loop counts as not running.
    /// </summary>
    private bool IsRunning => ServerLauncherRef.ServerReference?.ServerInTickLoop == true;

    public object GetStartInfo() => BuildState(starting: false);

    private object BuildState(bool starting)
    {
        // Read once so that Running, CanModMenu, CanLaunchClient and ConsoleVisible all agree
        // within one snapshot.
        var running = IsRunning;
        // While the server is running, the node list comes from its host configuration.
        var displayed = ServerLauncherRef.ServerReference?.ServerRunning == true
            ? ServerLauncherRef.ServerReference.HostNodeConfiguration ?? Server76.Logic.Common.Settings.Instance
            : Server76.Logic.Common.Settings.Instance;
        string statusString;
        // Starting takes priority over running, so the page shows the awaiting-startup text while
        // WaitForStartup blocks.
        if (starting)
            statusString = Program.Localization.Get("Server.AwaitingStartup", "NOKEY_{0}");
        else if (running)
            statusString = "Stop all local servers";
        else
            statusString = string.Format(Program.Localization.Get("Launcher.HostAndLaunch", "NOKEY_{0}"), Server76.Logic.Common.Settings.Instance.ServerMode);
        // Local mode advertises GetIP; any other RunServerAs value advertises the LAN address.
        string requiredConnectionString = Server76.Logic.Common.Settings.Instance.RunServerAs == Settings.RunServerAsTypes.Local
            ? NetworkHelper.GetIP()
            : NetworkHelper.GetLANIP();
        string networkText = string.Format(Program.Localization.Get("Launcher.NetworkAccess", "NOKEY_{0}"), Server76.Logic.Common.Settings.Instance.RunServerAs) + " - "
                                          + string.Format(Program.Localization.Get("Launcher.IP", "NOKEY_{0}"), requiredConnectionString) + " "
                                          + string.Format(Program.Localization.Get("Launcher.Port", "NOKEY_{0}"), Server76.Logic.Common.Settings.Instance.HttpsPort) + "\n"
                                          + Program.Localization.Get("Launcher.ClickToCopy", "NOKEY_{0}");
        // Only enabled nodes are listed, and index 0 after filtering becomes the primary. For
        // example, nodes [A disabled, B, C] give B the id "$master" with the host's running state,
        // while C keeps its own id and is asked through IsChildNodeRunning.
        return new
        {
            Running = running,
            Starting = starting,
            ButtonText = statusString,
            NetworkText = networkText,
            Ip = requiredConnectionString,
            HttpsPort = Server76.Logic.Common.Settings.Instance.HttpsPort,
            AutoLoginVisible = Server76.Logic.Common.Settings.Instance.UseAutoLogin,
            AutoLoginText = Server76.Logic.Common.Settings.Instance.UseAutoLogin
                ? string.Format(Program.Localization.Get("Launcher.AutoLoginEnabledAs", "NOKEY_{0}"), Server76.Logic.Common.Settings.Instance.AutoLoginUser)
                : "",
            CopyText = Program.Localization.Get("Launcher.CopyPastePrefix", "NOKEY_{0}") +
                        "\r\nIP: " + requiredConnectionString + " Port: " + Server76.Logic.Common.Settings.Instance.HttpsPort,
            CanModMenu = running,
            CanLaunchClient = running,
            ConsoleVisible = running,
            Nodes = (displayed.Nodes ?? new List<ServerNodeSettings>())
                .Where(n => n.Enabled)
                .Select((n, i) => new
                {
                    Id = i == 0 ? "$master" : n.Id,
                    Name = n.Name,
                    Primary = i == 0,
                    Running = i == 0 ? running : ServerLauncherRef.ServerReference?.IsChildNodeRunning(n.Id) == true
                }).ToArray()
        };
    }

    private void PushState(bool starting = false)
    {
        host?.Push("host.state", BuildState(starting));
    }

    public object StopNode(string nodeId)
    {
        // "$master" stops the whole server rather than a single child. Any other id goes to
        // StopChildNode, and a false result returns an error without pushing state.
        if (nodeId == "$master")
        {
            ServerLauncherRef.StopServer();
            PauseChecks = false;
        }
        else if (ServerLauncherRef.ServerReference?.StopChildNode(nodeId) != true)
            return new { Ok = false, Error = "This local node is already stopped or is not managed by this host." };

        PushState();
        return new { Ok = true };
    }

    private void EnsureLogSubscriber()
    {
        if (subscriberId != 0)
            return;

        // Master log lines are tagged "$master". Child node output arrives separately through
        // OnNodeOutput with its own id and an error flag.
        subscriberId = Logging.AddSubscriber((logLevel, msg) =>
        {
            // Debug entries never reach the page through this subscriber.
            if (logLevel is LogLevel.Debug)
                return;

            host?.Push("host.log", new
            {
                Line = msg,
                NodeId = "$master"
            });
        });

        // Attached only once, together with the log subscriber, and detached in OnWindowClosing.
        NodeProcessSupervisor.NodeOutput += OnNodeOutput;
    }

    private void OnNodeOutput(string nodeId, string line, bool error)
    {
        host?.Push("host.log", new
        {
            NodeId = nodeId,
            Line = line,
            Error = error
        });
    }

    public object ToggleSelfHost()
    {
        // Running means this call stops the server, which makes the method a toggle.
        if (IsRunning)
        {
            PauseChecks = false;
            ServerLauncherRef.StopServer();
            PushState();
            return new { Ok = true };
        }

        try
        {
            // Raised before StartServer and lowered again in the catch, so a failed start leaves
            // checks active.
            PauseChecks = true;
            EnsureLogSubscriber();
            host?.Push("host.log", new { Line = "Checking if we need to rebuild the database structures... one moment!" });
            ServerLauncherRef.StartServer();

            Logging.Write(LogLevel.Proc, "Wait for server start.");

            // Pushed before the blocking wait so the page can show the starting state while
            // startup is in progress.
            PushState(starting: true);

            if (ServerLauncherRef.ServerReference == null)
            {
                Logging.Write(LogLevel.Error, "Can't continue - server is not active?");
                PushState();
                return new { Ok = false, Error = "Server is not active" };
            }

            // Blocks the calling thread until startup completes. Only after that does the run-info
            // loop start, since the loop exits at once if the tick loop is not yet active.
            ServerLauncherRef.WaitForStartup();
            StartRunInfoLoop();
            PushState();

            return new
            {
                Ok = true,
                Started = true,
                WorldCount = ServerLauncherRef.ServerReference?.HostNodeConfiguration?.Nodes?.Count(n => n.Enabled) ?? 1
            };
        }
        catch (Exception ex)
        {
            PauseChecks = false;
            Logging.Write(LogLevel.Error, ex.ToString());
            PushState();
            return new { Ok = false, Error = ex.Message };
        }
    }

    // Start this host as a dedicated LAN server (no local game).
    public object RunServerOnly()
    {
        try
        {
            // Marks this instance as a server; OnWindowClosing resets the flag to false.
            Server76.Logic.Common.Settings.Instance.IsServer = true;
            EnsureLogSubscriber();
            host?.Push("host.log", new { Line = "Checking if we need to rebuild the database structures... one moment!" });
            PauseChecks = true;
            ServerLauncherRef.StartServer();
            Logging.Write(LogLevel.Proc, "Wait for server start.");
            PushState(starting: true);
            ServerLauncherRef.WaitForStartup();
            StartRunInfoLoop();
            PushState();
            return new { Ok = true };
        }
        catch (Exception ex)
        {
            PauseChecks = false;
            Logging.Write(LogLevel.Error, ex.ToString());
            PushState();
            return new { Ok = false, Error = ex.Message };
        }
    }

    public object GetWorlds()
    {
        // Lists worlds reachable at the loopback address, projected into the world option shape.
        return WorldMatchmaking.Available("127.0.0.1")
            .Select(w => new ServersApi.WorldOption(w.WorldId, w.Advertisement.Name, w.Advertisement.WorldType.ToString(), w.Advertisement.PlayerCount, w.Advertisement.Capacity, w.Advertisement.InstanceId))
            .ToArray();
    }

    public object LaunchClient(int worldId = 0, Guid instanceId = default)
    {
        // Refuses when a client process with that name already exists, or when no local server is
        // in its tick loop.
        if (Process.GetProcessesByName("Fallout76").Length != 0)
            return new { Ok = false };
        if (!IsRunning)
            return new { Ok = false };
        Program.Logic.Launch("127.0.0.1", Server76.Logic.Common.Settings.Instance.LocalHttpPort, Server76.Logic.Common.Settings.Instance.HttpsPort, true, worldId, instanceId);
        return new { Ok = true };
    }

    // Join a remote LAN node.
    public object ConnectRemote(string address, ushort port, int worldId = 0, Guid instanceId = default)
    {
        PauseChecks = true;
        EnsureLogSubscriber();
        Logging.Write(LogLevel.Info, "Connecting to {0}:{1}...", address, port);
        bool success;
        string error;
        try
        {
            // error is assigned as an out parameter here, so it is definitely set on the success
            // path too.
            success = Program.Logic.LaunchToIP(address, port, null, out error, worldId, instanceId);
        }
        catch
        {
            // On an exception, PauseChecks reverts to whether the local server runs, and the
            // exception propagates to the caller.
            PauseChecks = IsRunning;
            throw;
        }
        if (!success)
        {
            Logging.Write(LogLevel.Error, error);
            PauseChecks = false;
        }
        return new { Ok = success, Error = error };
    }

    private void StartRunInfoLoop()
    {
        // The 0-to-1 swap lets only one loop run at a time; later calls return while a loop is
        // active.
        if (Interlocked.CompareExchange(ref runInfoLoopRunning, 1, 0) != 0)
            return;

        SafeTask.Start(() =>
        {
            try
            {
                // Ends when the tick loop stops or the server reference becomes null.
                while (ServerLauncherRef.ServerReference?.ServerInTickLoop == true)
                {
                    try
                    {
                        var info = ServerLauncherRef.ServerReference.GetServerRunInfoArray();
                        host?.Push("host.runinfo", new { Text = string.Join("\n", info) });
                    }
                    catch { }
                    // A 150 ms delay gives roughly six or seven run-info pushes per second.
                    Task.Delay(150).Wait();
                }
            }
            finally
            {
                // The flag is cleared before the final push, so a new start can launch a fresh
                // loop, and the page receives the stopped state.
                Interlocked.Exchange(ref runInfoLoopRunning, 0);
                PushState();
            }
        });
    }

    public object GetCommands()
    {
        var server = ServerLauncherRef.ServerReference;
        if (server == null)
            return Array.Empty<object>();
        var commands = server.GetCommandList();
        // Sorted by command name, the first tuple item.
        return commands.OrderBy(c => c.Item1)
                       .Select(c => new { Command = c.Item1, Description = c.Item2, Args = c.Item3 })
                       .ToList();
    }

    public object SendCommand(string text)
    {
        var server = ServerLauncherRef.ServerReference;
        if (server == null)
            return new { Ok = false };
        var feedback = server.SendCommand(text);
        // Feedback is logged at Info, so it reaches the page through the log subscriber when one
        // is registered.
        Logging.Write(LogLevel.Info, feedback);
        return new { Ok = true };
    }

    public object DeleteGameDatabases()
    {
        // Rebuilding is refused while a server is active, and ServerRunning tells the page why.
        if (ServerLauncherRef?.IsServerActive == true)
            return new { Ok = false, ServerRunning = true };

        EnsureLogSubscriber();
        // Set before the services restart so that preparation performs a full rebuild.
        ESMPreparationService.DoFullRebuild = true;

        try
        {
            // Runs in the background and returns Ok immediately. The catch below only covers
            // scheduling, not failures inside the task.
            SafeTask.Start(() =>
            {
                ServiceHost.Destroy<ESMDataService>();
                if (ServiceHost.ServiceExists<ESMPreparationService>())
                    ServiceHost.GetService<ESMPreparationService>().Init();
                else
                    ServiceHost.GetService<ESMPreparationService>(start: true);
            }).ContinueWith(s =>
            {
                // ContinueWith with default options runs whether the rebuild succeeded or failed.
                // It tears down the three ESM services and then notifies the page.
                ServiceHost.Destroy<ESMDataService>();
                ServiceHost.Destroy<ESMPreparationService>();
                ServiceHost.Destroy<ESMService>();
                host?.Push("host.dbsDeleted", new { });
            });
            return new { Ok = true };
        }
        catch (Exception ex)
        {
            Logging.Write(LogLevel.Error, ex.ToString());
            return new { Ok = false, Error = ex.Message };
        }
    }

    public object CreateSupportZip()
    {
        const string folderName = "support";
        // A single-argument Combine yields just "support", so the folder is relative to the
        // current working directory.
        var supportFolder = Path.Combine(folderName);
        var tempFolder = Path.Combine(supportFolder, "tmp");
        var clientZip = Path.Combine(supportFolder, "supportZip-client.zip");
        var serverZip = Path.Combine(supportFolder, "supportZip-server.zip");

        Directory.CreateDirectory(supportFolder);
        Directory.CreateDirectory(tempFolder);

        if (File.Exists(clientZip)) File.Delete(clientZip);
        if (File.Exists(serverZip)) File.Delete(serverZip);

        var clientLogsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "My Games", "Server 76", "Logs");

        // A missing logs folder gives an empty list, which still produces an empty archive.
        var clientLogFiles = Directory.Exists(clientLogsFolder)
            ? Directory.GetFiles(clientLogsFolder, "*.log")
            : Array.Empty<string>();

        CreateZipFromFiles(clientZip, clientLogFiles);

        // Falls back to a "logs" folder under the application base directory when LogDirectory is
        // null.
        var serverLogsFolder = Server76.Logic.Common.Logging.LogDirectory
                               ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");

        if (Directory.Exists(serverLogsFolder))
        {
            foreach (var file in Directory.GetFiles(serverLogsFolder, "*.txt"))
            {
                // Copied into tmp with overwrite; a file that fails to copy is skipped so the
                // others still make it into the archive.
                try { File.Copy(file, Path.Combine(tempFolder, Path.GetFileName(file)), true); }
                catch { }
            }
        }

        CreateZipFromFiles(serverZip, Directory.GetFiles(tempFolder, "*.txt"));
        // The temporary copies are removed once zipped; only the two archives remain.
        Directory.Delete(tempFolder, true);

        // Returns the absolute folder path so the page can open it.
        return new { Dir = Path.GetFullPath(supportFolder) };
    }

    private static void CreateZipFromFiles(string zipPath, IEnumerable<string> files)
    {
        // ZipArchiveMode.Create cannot open an existing file, so any previous archive is deleted
        // first.
        if (File.Exists(zipPath)) File.Delete(zipPath);
        using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var file in files)
            archive.CreateEntryFromFile(file, Path.GetFileName(file), CompressionLevel.Optimal);
    }
}
