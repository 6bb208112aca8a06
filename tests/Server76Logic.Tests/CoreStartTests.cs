using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Server76.Logic.Common;
using Server76.Logic.Management;

namespace Server76.Logic.Tests;

/// <summary>The listeners a started server holds, its stop, and a restart on the same data.</summary>
public class CoreStartTests
{
    [Fact]
    public async Task ServerBindsItsListenersStopsAndStartsAgainWithItsAccounts()
    {
        var server = new TestServer(configure: s => s.ManagementEnabled = true);
        string data = server.ServerDataPath, game = server.GameDirectory;
        int udp = server.UdpPort;
        using (var management = new ManagementHost())
        using (var http = TestServer.Client())
        {
            try
            {
                // HTTP and HTTPS route through the same routing; the account API takes the web API key.
                var create = new HttpRequestMessage(HttpMethod.Post, server.Http("/api/accounts"))
                { Content = TestServer.Body(new { username = "kept", password = "pw" }) };
                create.Headers.Add("Authorization", "Bearer test-web-api-key");
                Assert.Equal(HttpStatusCode.Created, (await http.SendAsync(create)).StatusCode);
                Assert.Contains("\"required\"", await http.GetStringAsync(server.Https("/s76/auth/required")));
                Assert.Throws<SocketException>(() => new UdpClient(new IPEndPoint(IPAddress.Loopback, udp)).Dispose());
                Assert.Contains("\"code\"", await http.GetStringAsync($"https://127.0.0.1:{Settings.Instance.ManagementPort}/languages"));
            }
            finally { server.Stop(); }
            await Assert.ThrowsAnyAsync<HttpRequestException>(() => http.GetStringAsync(server.Http("/s76/auth/required")));
            new UdpClient(new IPEndPoint(IPAddress.Loopback, udp)).Dispose();
        }

        // Same folder, same ports: the listeners bind again and the account is still there.
        using var again = new TestServer(data, game);
        using var client = TestServer.Client();
        var login = await client.PostAsync(again.Https("/session/login"), TestServer.Body(new { username = "kept", password = "pw" }));
        using var json = JsonDocument.Parse(await login.Content.ReadAsStringAsync());
        Assert.Equal("kept", json.RootElement.GetProperty("platform").GetProperty("response").GetProperty("username").GetString());
    }
}
