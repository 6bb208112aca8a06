using System.Net.Http;

namespace Server76.Logic.Tests;

public class CoreStartTests
{
    [Fact]
    public void ServerStartsAnswersAndStops()
    {
        using var server = new TestServer();
        using var http = new HttpClient();
        var r = http.GetAsync($"http://127.0.0.1:{server.HttpPort}/s76/auth/required").Result;
        Assert.True(r.IsSuccessStatusCode, r.ToString());
    }
}
