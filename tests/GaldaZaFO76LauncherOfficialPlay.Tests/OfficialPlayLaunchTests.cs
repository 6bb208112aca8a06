using Server76.Logic;
using Server76.Logic.Common;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;

namespace GaldaZa.FO76Launcher.OfficialPlay.Tests;

/// <summary>
/// The server, started in this process as the launcher starts it, on the data stand-in's folder;
/// accounts are made on first sign-in.
/// </summary>
public sealed class LocalServer : IDisposable
{
    readonly Server server;
    readonly Thread thread;
    public int HttpsPort { get; }

    public LocalServer()
    {
        TestEnv.Init();
        var s = Settings.Instance;
        s.GameDirectory = Path.GetDirectoryName(GameDataStub.Program.Write(TestEnv.NewDir("data")));
        s.ServerDataPath = TestEnv.NewDir("serverdata");
        s.IsServer = true;
        s.EULAAccepted = true;
        s.ManagementEnabled = false;
        s.CreateAccountOnNonExist = true;
        s.HttpsPort = HttpsPort = TestEnv.FreePort();
        s.LocalHttpPort = TestEnv.FreePort();
        s.UdpPort = TestEnv.FreePort();
        server = new Server();
        ServiceHost.Register(server);
        thread = new Thread(server.Run) { IsBackground = true, Name = "Server" };
        thread.Start();
        server.StartupCompletion.GetAwaiter().GetResult();
    }

    public bool HasSession(string username) =>
        ServiceHost.GetService<AccountService>().ActiveSessions.Values.Any(a => a.AccountInfo.Username == username);

    public void Dispose()
    {
        server.RequestStop();
        thread.Join(TimeSpan.FromSeconds(60));
    }
}

/// <summary>005 launches the client stand-in against the server through the relay, with auto sign-in.</summary>
public class OfficialPlayLaunchTests : IClassFixture<LocalServer>
{
    readonly LocalServer server;

    public OfficialPlayLaunchTests(LocalServer server) => this.server = server;

    (int, string) Launch(Dictionary<string, string> env) => TestEnv.OfficialPlay(env,
        "--host", "127.0.0.1", "--https-port", server.HttpsPort.ToString(), "--world-id", "1", "--game-dir", TestEnv.GameDir());

    [Fact]
    public void AutoSignInLaunchesTheClientThroughTheRelayUntilItExits()
    {
        ServerPassword.Clear();

        var (code, output) = Launch(new() { ["DDFO76_OFFICIAL_ACCOUNT_USER"] = "alice", ["DDFO76_OFFICIAL_ACCOUNT_PASSWORD"] = "pw" });

        Assert.Equal(0, code);
        Assert.Contains("Auto sign-in ready", output);
        Assert.Matches(@"Relay listening on localhost:\d+, forwarding to 127\.0\.0\.1:" + server.HttpsPort, output);
        Assert.Contains("Client Relay HTTP Request-Line: POST /session/game-code-login", output);
        Assert.Contains("client: account alice", output);
        Assert.True(server.HasSession("alice"));
    }

    [Fact]
    public void WrongJoinPasswordRefusesSignInAndLaunch()
    {
        ServerPassword.Set("join-secret");
        try
        {
            var (code, output) = Launch(new()
            {
                ["DDFO76_OFFICIAL_JOIN_PASSWORD"] = "wrong",
                ["DDFO76_OFFICIAL_ACCOUNT_USER"] = "bob",
                ["DDFO76_OFFICIAL_ACCOUNT_PASSWORD"] = "pw",
            });

            Assert.Equal(6, code);
            Assert.Contains("Auto sign-in failed", output);
            Assert.DoesNotContain("Relay listening", output);
            Assert.False(server.HasSession("bob"));
        }
        finally
        {
            ServerPassword.Clear();
        }
    }
}
