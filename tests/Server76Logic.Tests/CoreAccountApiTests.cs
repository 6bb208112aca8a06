using System.Net;
using System.Text;
using System.Text.Json;

namespace Server76.Logic.Tests;

/// <summary>The account REST API /api/accounts, as the HTTP listener hands it to AccountApi.Handle.</summary>
public class CoreAccountApiTests : IClassFixture<TestServerFixture>
{
    readonly TestServer server;
    readonly HttpClient http = TestServer.Client();

    public CoreAccountApiTests(TestServerFixture fixture) => server = fixture.Server;

    async Task<(HttpStatusCode Status, JsonElement Body)> Call(HttpMethod method, string path, string body = null, string key = "test-web-api-key")
    {
        var request = new HttpRequestMessage(method, server.Http(path));
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        request.Headers.Add("Authorization", "Bearer " + key);
        var response = await http.SendAsync(request);
        return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement);
    }

    [Fact]
    public async Task AccountsAreCreatedListedEditedAndDeleted()
    {
        var (status, created) = await Call(HttpMethod.Post, "/api/accounts", """{"username":"Sam","password":"pw","displayName":"Sam S"}""");
        Assert.Equal(HttpStatusCode.Created, status);
        uint id = created.GetProperty("id").GetUInt32();

        Assert.Contains((await Call(HttpMethod.Get, "/api/accounts")).Body.EnumerateArray(), a => a.GetProperty("username").GetString() == "Sam");
        var (edited, account) = await Call(HttpMethod.Put, $"/api/accounts/{id}", """{"username":"Sam","password":"","role":"admin"}""");
        Assert.Equal(HttpStatusCode.OK, edited);
        Assert.Equal("admin", account.GetProperty("role").GetString());
        Assert.Equal("admin", (await Call(HttpMethod.Get, $"/api/accounts/{id}")).Body.GetProperty("role").GetString());

        Assert.Equal(HttpStatusCode.OK, (await Call(HttpMethod.Delete, $"/api/accounts/{id}")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await Call(HttpMethod.Get, $"/api/accounts/{id}")).Status);
    }

    [Fact]
    public async Task WrongKeyDuplicateNameBadIdAndBadBodyAreRefused()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await Call(HttpMethod.Get, "/api/accounts", key: "wrong")).Status);
        Assert.Equal(HttpStatusCode.Created, (await Call(HttpMethod.Post, "/api/accounts", """{"username":"Twin","password":"pw"}""")).Status);
        Assert.Equal(HttpStatusCode.Conflict, (await Call(HttpMethod.Post, "/api/accounts", """{"username":"twin","password":"pw"}""")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Call(HttpMethod.Get, "/api/accounts/abc")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Call(HttpMethod.Post, "/api/accounts", """{"username":"","password":"pw"}""")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Call(HttpMethod.Post, "/api/accounts", "{not json")).Status);
    }
}
