using System.Net;
using System.Net.Sockets;
using Server76.Logic;
using Server76.Logic.Common;
using Server76.Logic.Services;

namespace Server76.Logic.Tests;

/// <summary>
/// Starts a Server as the launcher's ServerLauncher does (settings first, registered, Run on its
/// own thread, wait for StartupCompletion) on a temp ServerData with the stand-in game data and
/// free loopback ports; Dispose stops it and waits for its shutdown.
/// </summary>
public sealed class TestServer : IDisposable
{
    public static readonly string Root = Directory.CreateTempSubdirectory("s76-server-tests-").FullName;

    public Server Server { get; private set; }
    public string ServerDataPath { get; }
    public string GameDirectory { get; }
    public int HttpPort => Settings.Instance.LocalHttpPort;
    public int HttpsPort => Settings.Instance.HttpsPort;
    public int UdpPort => Settings.Instance.UdpPort;
    Thread thread;

    /// <summary>Folders to reuse (a restart on the same data); null makes new ones.</summary>
    public TestServer(string serverDataPath = null, string gameDirectory = null, Action<SettingsContainer> configure = null)
    {
        GameDirectory = gameDirectory ?? Path.GetDirectoryName(GameDataStub.Program.Write(NewDir("game")));
        ServerDataPath = serverDataPath ?? NewDir("serverdata");
        var s = Settings.Instance;
        s.GameDirectory = GameDirectory;
        s.ServerDataPath = ServerDataPath;
        s.CacheDirectory = NewDir("cache");
        s.IsServer = true;
        s.EULAAccepted = true;
        s.RunServerAs = Settings.RunServerAsTypes.Local;
        s.OverrideIP = "127.0.0.1";
        s.ExternalIP = "127.0.0.1";
        s.LocalHttpPort = FreePort();
        s.HttpsPort = FreePort();
        s.UdpPort = FreeUdpPort();
        s.ManagementPort = FreePort();
        s.WebAPIKey = "test-web-api-key";
        configure?.Invoke(s);
        Start();
    }

    public void Start()
    {
        Server = new Server();
        ServiceHost.Register(Server);
        thread = new Thread(Server.Run) { IsBackground = true, Name = "Server" };
        thread.Start();
        if (!Server.StartupCompletion.Wait(TimeSpan.FromMinutes(3)))
            throw new TimeoutException("The server did not start.");
    }

    public void Stop()
    {
        if (Server is null)
            return;
        Server.RequestStop();
        if (!thread.Join(TimeSpan.FromMinutes(1)))
            throw new TimeoutException("The server did not stop.");
        Server = null;
    }

    public void Dispose() => Stop();

    public static string NewDir(string name) =>
        Directory.CreateDirectory(Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..6])).FullName;

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static int FreeUdpPort()
    {
        using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)u.Client.LocalEndPoint).Port;
    }
}
