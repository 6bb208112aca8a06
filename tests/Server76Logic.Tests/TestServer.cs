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
        // Fresh settings, saved beside the server data: a restart on the same data reads them
        // back (ports included), as a restarted launcher does.
        string settingsFile = Path.Combine(ServerDataPath, "Server76Settings.json");
        bool restart = File.Exists(settingsFile);
        Settings.ConfigureFile(settingsFile, false);
        Settings.LoadSettings(false);
        var s = Settings.Instance;
        if (!restart)
        {
            s.GameDirectory = GameDirectory;
            s.ServerDataPath = ServerDataPath;
            s.CacheDirectory = NewDir("cache");
            s.EULAAccepted = true;
            s.OverrideIP = "127.0.0.1";
            s.LocalHttpPort = FreePort();
            s.HttpsPort = FreePort();
            s.UdpPort = FreeUdpPort();
            s.ManagementPort = FreePort();
            s.WebAPIKey = "test-web-api-key";
        }
        s.IsServer = true;
        s.ExternalIP = "127.0.0.1";
        configure?.Invoke(s);
        Settings.SaveSettings(false);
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

    /// <summary>A client for the server's HTTP and HTTPS ports (its certificate is self-made).</summary>
    public static HttpClient Client() => new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
    }) { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>A JSON body with a Content-Length, as the server's request reader needs.</summary>
    public static StringContent Body(object value) => new(System.Text.Json.JsonSerializer.Serialize(value), System.Text.Encoding.UTF8, "application/json");

    public string Http(string path) => $"http://127.0.0.1:{HttpPort}{path}";
    public string Https(string path) => $"https://127.0.0.1:{HttpsPort}{path}";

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

/// <summary>One server shared by the tests of a class.</summary>
public sealed class TestServerFixture : IDisposable
{
    public TestServer Server { get; } = new();
    public void Dispose() => Server.Dispose();
}
