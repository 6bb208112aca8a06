using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Server76.Logic.Tests;

/// <summary>The game's web routes over the server's HTTPS listener (ParseURL, CallRoute, the route classes).</summary>
public class CoreRouteTests : IClassFixture<TestServerFixture>
{
    readonly TestServer server;
    readonly HttpClient http = TestServer.Client();

    public CoreRouteTests(TestServerFixture fixture) => server = fixture.Server;

    async Task<JsonElement> Json(HttpResponseMessage response)
        => JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    async Task<JsonElement> Get(string path, string token = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, server.Https(path));
        if (token != null) request.Headers.Add("X-Session-Token", token);
        return await Json(await http.SendAsync(request));
    }

    async Task<string> Login(string username, string password)
    {
        var reply = await Json(await http.PostAsync(server.Https("/session/login"), TestServer.Body(new { username, password, language = "en" })));
        return reply.GetProperty("platform").GetProperty("message").GetString() == "success"
            ? reply.GetProperty("platform").GetProperty("response").GetProperty("session_token").GetString()
            : null;
    }

    void CreateAccount(string username) => Assert.Equal("Created", server.Server.SendCommand($"server account create {username} pw user"));

    [Fact]
    public async Task LoginGivesASessionThatTheAccountSystemsCmsAndStoreRoutesServe()
    {
        CreateAccount("rita");
        string token = await Login("rita", "pw");
        Assert.NotNull(token);

        Assert.Equal("rita", (await Get("/beam/accounts/me", token)).GetProperty("account").GetProperty("username").GetString());
        Assert.False((await Get("/s76/auth/required")).GetProperty("required").GetBoolean());
        Assert.Equal(18000, (await Get("/notification/v1/system")).GetProperty("code").GetInt32());
        Assert.Equal("success", (await Get("/cms/v2/message")).GetProperty("platform").GetProperty("message").GetString());
        Assert.Equal("success", (await Get("/mtx-store/catalog", token)).GetProperty("platform").GetProperty("message").GetString());
        Assert.Equal("season01", (await Get("/gateway/bps/pub/seasons/progression", token)).GetProperty("season_id").GetString());
        // A route written "/x/?" also answers "/x", without the slash.
        Assert.Equal(16000, (await Get("/social/v3/friends", token)).GetProperty("code").GetInt32());
    }

    [Fact]
    public void RawChatClientsJoinIsAnsweredWithAuth2()
    {
        // Text without "HTTP/1.1" on the HTTPS port goes to the chat service.
        using var tcp = new TcpClient("127.0.0.1", server.HttpsPort);
        using var tls = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        tls.AuthenticateAsClient("127.0.0.1");
        tls.ReadTimeout = 10000;
        tls.Write(Encoding.UTF8.GetBytes("JOIN:walker:2.0:key"));
        var reply = new byte[5];
        tls.ReadExactly(reply);
        Assert.Equal("AUTH2", Encoding.UTF8.GetString(reply));
    }

    [Fact]
    public async Task UnknownRoutesWrongPasswordsAndBannedAccountsFail()
    {
        Assert.Equal("failed", (await Get("/no/such/route")).GetProperty("platform").GetProperty("message").GetString());

        CreateAccount("mallory");
        Assert.Null(await Login("mallory", "wrong"));
        Assert.NotNull(await Login("mallory", "pw"));
        Assert.Equal("Player banned", server.Server.SendCommand("server account ban mallory cheating"));
        Assert.Null(await Login("mallory", "pw"));
    }
}
