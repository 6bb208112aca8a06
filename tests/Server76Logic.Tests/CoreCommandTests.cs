using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Server76.Logic.Common;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Tests;

/// <summary>Console commands from the launcher console, the in-game console, the web API and Discord.</summary>
public class CoreCommandTests : IClassFixture<TestServerFixture>
{
    readonly TestServer server;
    readonly HttpClient http = TestServer.Client();

    public CoreCommandTests(TestServerFixture fixture) => server = fixture.Server;

    static string RoleOf(string username) => ServiceHost.GetService<AccountService>().GetAccountByUsername(username)?.Role;

    [Fact]
    public void LauncherConsoleRunsCommandsWithTheirArguments()
    {
        Assert.Contains("server account create", server.Server.SendCommand("help"));
        Assert.Equal("Created", server.Server.SendCommand("server account create dan pw user"));
        Assert.Equal("user", RoleOf("dan"));
        Assert.Equal("No command found that matches given commandline", server.Server.SendCommand("nosuchcommand"));
    }

    [Fact]
    public void WritingPermissionsKeepsALineForEachCommandWhoseNameIsPartOfAnother()
    {
        string path = Path.Combine(server.ServerDataPath, "permissions.cfg");
        File.WriteAllLines(path, ["listcoc:admin"]);
        ServiceHost.GetService<CommandService>().WriteOutPermissions();
        var lines = File.ReadAllLines(path);
        Assert.Single(lines, line => line.StartsWith("listcoc:"));
        Assert.Contains("coc:*", lines);
    }

    [Fact]
    public void DeopTakesAdminFromAnAccountWhoseOnlyRoleItIs()
    {
        Assert.Equal("Created", server.Server.SendCommand("server account create ann pw admin"));
        Assert.Equal("Done", server.Server.SendCommand("server deop ann"));
        Assert.DoesNotContain("admin", RoleOf("ann"));
    }

    [Fact]
    public async Task InGameConsoleRunsTheDottedCommandItTranslatesToWithTheCallersRole()
    {
        Assert.Equal("Created", server.Server.SendCommand("server account create op1 pw admin"));
        Assert.Equal("Created", server.Server.SendCommand("server account create guest1 pw user"));

        Assert.Equal(["Created"], await Console("op1", "server.account.create zed pw user"));
        Assert.Equal("user", RoleOf("zed"));
        Assert.Equal(["You are not allowed to run this command"], await Console("guest1", "server.account.create zed2 pw user"));
        Assert.Null(RoleOf("zed2"));
    }

    /// <summary>Signs in, opens the chat WebSocket on the HTTPS port and sends one console line.</summary>
    async Task<List<string>> Console(string username, string line)
    {
        var session = ServiceHost.GetService<AccountService>().Login(username, "pw");
        using var socket = new ClientWebSocket();
        socket.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
        socket.Options.SetRequestHeader("x-session-token", session.Token ?? SetToken(session));
        await socket.ConnectAsync(new Uri($"wss://127.0.0.1:{server.HttpsPort}/chatv2"), CancellationToken.None);
        await socket.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { t = "console", msg = line })), WebSocketMessageType.Text, true, CancellationToken.None);
        var replies = new List<string>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var buffer = new byte[65536];
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, timeout.Token);
            using var frame = JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count));
            if (frame.RootElement.GetProperty("t").GetString() != "console") continue;
            replies.Add(frame.RootElement.GetProperty("text").GetString());
            return replies;
        }
    }

    [Fact]
    public void TwoChatFramesThatArriveInOneReadAreBothAnswered()
    {
        Assert.Equal("Created", server.Server.SendCommand("server account create tess pw user"));
        var session = ServiceHost.GetService<AccountService>().Login("tess", "pw");
        using var tcp = new TcpClient("127.0.0.1", server.HttpsPort);
        using var tls = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        tls.AuthenticateAsClient("127.0.0.1");
        tls.ReadTimeout = 10000;
        tls.Write(Encoding.ASCII.GetBytes("GET /chatv2 HTTP/1.1\r\nHost: 127.0.0.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
            $"Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\nx-session-token: {session.Token ?? SetToken(session)}\r\n\r\n"));
        for (int ends = 0; ends < 4; ends = tls.ReadByte() is '\r' or '\n' ? ends + 1 : 0) { }
        // Two masked (with a zero key) text frames, written at once.
        byte[] frame = [0x81, 0x80, 0, 0, 0, 0, .. Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { t = "console", msg = "nosuchcommand" }))];
        frame[1] |= (byte)(frame.Length - 6);
        tls.Write([.. frame, .. frame]);
        for (int answered = 0; answered < 2; )
        {
            var head = new byte[2];
            tls.ReadExactly(head);
            int length = head[1] < 126 ? head[1] : tls.ReadByte() << 8 | tls.ReadByte();
            var body = new byte[length];
            tls.ReadExactly(body);
            if (JsonDocument.Parse(body).RootElement.GetProperty("t").GetString() == "console") answered++;
        }
    }

    static string SetToken(Server76.Logic.NetworkHandling.AccountSession session)
    {
        session.SetToken(Guid.NewGuid().ToString());
        return session.Token;
    }

    [Fact]
    public async Task WebApiRunsCommandsAsAdminWithTheKeyAndAsGuestWithout()
    {
        var keyed = new HttpRequestMessage(HttpMethod.Get, server.Https("/api/server/account/create/amy/pw/user"));
        keyed.Headers.Add("Authorization", "Bearer test-web-api-key");
        Assert.Equal("Created", await (await http.SendAsync(keyed)).Content.ReadAsStringAsync());
        Assert.Equal("user", RoleOf("amy"));

        var wrong = new HttpRequestMessage(HttpMethod.Get, server.Https("/api/server/account/create/amy2/pw/user"));
        wrong.Headers.Add("Authorization", "Bearer wrong");
        Assert.Equal("No key or invalid key", await (await http.SendAsync(wrong)).Content.ReadAsStringAsync());
        Assert.Equal("You are not allowed to run this command", await http.GetStringAsync(server.Https("/public/api/server/account/create/amy3/pw/user")));
        Assert.Null(RoleOf("amy2"));
    }

    [Fact]
    public void StartQuestForAnUnknownPlayerTakesTheErrorPathOfItsNeighbours()
    {
        // startquest, like its neighbours that return nothing, says so in the log.
        if (!Logging.IsEnabled(LogLevel.Error))
            Logging.Init(Path.Combine(TestServer.NewDir("log"), "server.log"), LogLevel.Error);
        LogLevel verbosity = Logging.LogVerbosity;
        Logging.LogVerbosity = LogLevel.Informational;
        var lines = new System.Collections.Concurrent.ConcurrentQueue<string>();
        int subscriber = Logging.AddSubscriber((_, line) => lines.Enqueue(line));
        try
        {
            Assert.Equal("", server.Server.SendCommand("startquest nobody 00F76055"));
            Assert.True(SpinWait.SpinUntil(() => lines.Any(l => l.Contains("startquest: no active actor for nobody")), TimeSpan.FromSeconds(10)));
            Assert.DoesNotContain(lines, l => l.Contains("Couldn't execute command startquest"));
        }
        finally
        {
            Logging.RemoveSubscriber(subscriber);
            Logging.LogVerbosity = verbosity;
        }
    }

    [Fact]
    public async Task DiscordCommandsReachTheBotModulesOrElseTheServerCommandsAsGuest()
    {
        // DiscordBotService loads its modules from this assembly and runs any other "!" text as a
        // server command for role "*".
        var modules = new Discord.Commands.CommandService();
        await modules.AddModulesAsync(typeof(Server).Assembly, null);
        Assert.Equal(["coc", "deop", "equip", "help", "item", "npc", "nuke", "op"], modules.Commands.Select(c => c.Name).Order());
        Assert.False(modules.Search("server account create eve pw admin").IsSuccess);
        var commands = ServiceHost.GetService<CommandService>();
        Assert.Contains("Showing Help", commands.Execute("*", "help"));
    }
}
