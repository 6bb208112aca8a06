using System.Net;
using System.Text.Json;
using Server76.Logic.Common;
using Server76.Logic.Management;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Tests;

/// <summary>The management panel on its own HTTPS port: assets, admin login, dashboard and its gates.</summary>
public sealed class CoreManagementTests : IDisposable
{
    readonly TestServer server = new(configure: s => s.ManagementEnabled = true);
    readonly ManagementHost management = new();
    readonly HttpClient http = TestServer.Client();

    public void Dispose()
    {
        management.Dispose();
        server.Dispose();
    }

    string Url(string path) => $"https://127.0.0.1:{Settings.Instance.ManagementPort}{path}";

    async Task<(HttpStatusCode Status, string Body)> Send(HttpMethod method, string path, object body = null, string session = null)
    {
        var request = new HttpRequestMessage(method, Url(path)) { Content = body == null ? null : TestServer.Body(body) };
        if (session != null) request.Headers.Add("X-Admin-Session", session);
        var response = await http.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    async Task<string> Login(string username, string password)
    {
        var (status, body) = await Send(HttpMethod.Post, "/admin/login", new { username, password });
        return status == HttpStatusCode.OK ? JsonDocument.Parse(body).RootElement.GetProperty("token").GetString() : null;
    }

    [Fact]
    public async Task PanelServesItsPageAndAnAdminSeesTheDashboard()
    {
        Assert.Contains("panel.js", (await Send(HttpMethod.Get, "/")).Body);
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Get, "/panel.js")).Status);
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Get, "/panel.css")).Status);

        Assert.Equal("Created", server.Server.SendCommand("server account create boss pw admin"));
        string session = await Login("boss", "pw");
        var (status, body) = await Send(HttpMethod.Get, "/admin/dashboard", session: session);
        Assert.Equal(HttpStatusCode.OK, status);
        var master = JsonDocument.Parse(body).RootElement.GetProperty("nodes")[0];
        Assert.True(master.GetProperty("healthy").GetBoolean());
    }

    [Fact]
    public async Task NonAdminsStrangersAndBannedAdminsAreRefused()
    {
        Assert.Equal("Created", server.Server.SendCommand("server account create user1 pw user"));
        Assert.Null(await Login("user1", "pw"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(HttpMethod.Get, "/admin/dashboard")).Status);

        Assert.Equal("Created", server.Server.SendCommand("server account create boss2 pw admin"));
        Assert.Null(await Login("boss2", "wrong"));
        string session = await Login("boss2", "pw");
        Assert.NotNull(session);
        // A ban ends the admin's panel session at its next request.
        var boss = ServiceHost.GetService<AccountService>().GetAccountByUsername("boss2");
        ServiceHost.GetService<AccountService>().Ban(boss.Id);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(HttpMethod.Get, "/admin/dashboard", session: session)).Status);
        Assert.Null(await Login("boss2", "pw"));
    }
}
