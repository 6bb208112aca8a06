using System.Diagnostics;
using Server76.Logic.Common;
using Server76.Logic.Common.Commands;
using Server76.Logic.ModSupport;
using Server76.Logic.MultiNode;

namespace Server76.Common
{
    /// <summary>
    /// The client side of a launch, shared by the launcher and OfficialPlay: it brings the server's
    /// client mods (and, with no world picked, every world's) into the game folder, starts the game
    /// through this program's relaunch mode and raises <see cref="ClientStopped"/> when the game ends.
    /// The game talks plain HTTP to 127.0.0.1:LocalHttpPort (given to it as "--s76-http=HOST:PORT"):
    /// a local server listens there itself, a remote one is reached through <see cref="RemoteConnectionRelay"/>.
    /// </summary>
    public class ClientHelper
    {
        /// <summary>The helper made last.</summary>
        public static ClientHelper Instance { get; private set; }

        /// <summary>True while the game of a launch to a remote server runs, with no server in this process.</summary>
        public static bool ClientOnlyLaunch { get; private set; }

        public event Action ClientStopped;

        public RemoteConnectionRelay RemoteConnectionRelay { get; private set; }

        public ClientHelper()
        {
            Instance = this;
        }

        /// <summary>Fills what a launch reads and the settings may leave unset.</summary>
        public void InitSettings()
        {
            SettingsContainer settings = Settings.Instance;
            if (settings.LocalHttpPort == 0)
                settings.LocalHttpPort = NetworkHelper.GetAvailablePort(40000, 60000);
            Directory.CreateDirectory(settings.CacheDirectory);
        }

        /// <summary>
        /// Starts the game against the server at host:httpsPort, which the game reaches on
        /// 127.0.0.1:localHttpPort. localServer: that server runs in this process.
        /// </summary>
        public void Launch(string host, int localHttpPort, int httpsPort, bool localServer, int worldId = 0, Guid instanceId = default)
        {
            SettingsContainer settings = Settings.Instance;
            string gamePath = Path.Combine(settings.GameDirectory, settings.GameExecutable);
            if (!File.Exists(gamePath))
                throw new FileNotFoundException("Game executable missing: " + gamePath, gamePath);

            ClientOnlyLaunch = !localServer;
            LauncherSession.SelectedWorldId = worldId;
            LauncherSession.SelectedWorldInstanceId = instanceId;
            LauncherSession.InstalledWorlds = null;
            if (settings.Mods)
                ApplyServerMods(host, httpsPort, worldId, instanceId);

            // The game inherits the sign-in code through the relaunch; it stays off the command line.
            Environment.SetEnvironmentVariable("S76_LOGIN_CODE", settings.UseAutoLogin ? settings.AutoLoginGUID : null);
            int pid = GameProcessLauncher.Launch(gamePath, "--s76-http=127.0.0.1:" + localHttpPort);
            Logging.Write(LogLevel.Informational, "Game process {0} started against {1}:{2}", pid, host, httpsPort);
            new Thread(() => WaitForGame(pid)) { IsBackground = true, Name = "GameProcessWatch" }.Start();
        }

        /// <summary>
        /// Checks the server password when the server asks for one, opens the relay to
        /// address:port on the local HTTP port and launches the game through it.
        /// </summary>
        public bool LaunchToIP(string address, ushort port, string password, out string error, int worldId = 0, Guid instanceId = default)
        {
            if (!ServerAuthClient.EnsureAuthorized(address, port, password, out error))
                return false;

            RemoteConnectionRelay?.Dispose();
            RemoteConnectionRelay = new RemoteConnectionRelay(address, port, (ushort)Settings.Instance.LocalHttpPort, LauncherSession.Id, worldId);
            if (!RemoteConnectionRelay.Connect())
            {
                error = $"Could not reach {address}:{port}: {RemoteConnectionRelay.LastError}";
                return false;
            }
            try
            {
                Launch(address, Settings.Instance.LocalHttpPort, port, false, worldId, instanceId);
                return true;
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Error, "Launch to {0}:{1} failed: {2}", address, port, ex);
                error = ex.Message;
                RemoteConnectionRelay.Dispose();
                return false;
            }
        }

        /// <summary>Closes the relay; a running game is left alone.</summary>
        public void Stop()
        {
            RemoteConnectionRelay?.Dispose();
        }

        [Command("client.connect", "admin", "Starts the game against a remote server", "address", "port", "server password (optional)")]
        public string ConnectCommand(string address, ushort port, string password = null)
        {
            return LaunchToIP(address, port, password, out string error) ? "Game started." : error;
        }

        [Command("client.stop", "admin", "Closes the relay to the remote server")]
        public void StopCommand()
        {
            Stop();
        }

        private void ApplyServerMods(string host, int httpsPort, int worldId, Guid instanceId)
        {
            var mods = new ModManager();
            string cache = Path.Combine(Settings.Instance.CacheDirectory, "Mods");
            LauncherWorld[] worlds = worldId == 0 ? FetchWorlds(host, httpsPort) : [];
            if (worlds.Length > 0)
            {
                mods.InitWorlds(host, httpsPort, cache, worlds);
                LauncherSession.InstalledWorlds = worlds.ToDictionary(w => w.Id, w => w.InstanceId);
            }
            else
                mods.Init(host, httpsPort, cache, worldId, instanceId);
            mods.ApplyMods(cache);
        }

        /// <summary>The server's worlds that carry an instance id; none when it lists no worlds.</summary>
        private static LauncherWorld[] FetchWorlds(string host, int httpsPort)
        {
            try
            {
                return LauncherWorlds.Fetch(host, httpsPort).GetAwaiter().GetResult()
                    .Where(w => w.InstanceId != Guid.Empty).ToArray();
            }
            catch (HttpRequestException ex)
            {
                Logging.Write(LogLevel.Warning, "Worlds of {0}:{1} unknown ({2}); the server's own mods are used.", host, httpsPort, ex.Message);
                return [];
            }
        }

        private void WaitForGame(int pid)
        {
            try
            {
                using Process game = Process.GetProcessById(pid);
                game.WaitForExit();
            }
            catch (ArgumentException)
            {
                // Already gone.
            }
            Logging.Write(LogLevel.Informational, "Game process exited ({0})", pid);
            Stop();
            ClientOnlyLaunch = false;
            ClientStopped?.Invoke();
        }
    }
}
