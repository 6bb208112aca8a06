/*
 * Tests ServersApi against LoopbackServer hosts: saving, listing, renaming and deleting entries,
 * status and worlds read from a host's endpoints, the offline and paused status answers, and
 * keeping a password only after the host accepts it. Each host answers by path, with 404 for paths
 * the test does not set up.
 */
using System.Text.Json;
using Server76.Launcher.Bridge;

namespace Server76Launcher.Tests;

public class ServersApiTests
{
    /// <summary>
    /// Reads the id of an entry from its wire form, as returned by Add or Update.
    /// </summary>
    private static uint Id(object mapped) => HostingTestEnv.Wire(mapped).GetProperty("id").GetUInt32();

    [Fact]
    public async Task SavedServerShowsItsHostsStatusAndWorlds()
    {
        HostingTestEnv.FreshSettings();
        // The motd holds two Players lines and a free text line, and the worlds endpoint answers
        // with text that is not JSON.
        using var host = new LoopbackServer(tls: true, (method, path, body) => path switch
        {
            "/public/api/server/motd" => (200, "Players: 3\r\nGameMode: Survival\r\nPlayers: a,b,c\r\nWelcome home"),
            "/s76/auth/required" => (200, "{\"required\":false}"),
            "/s76/worlds" => (200, "not json"),
            _ => (404, ""),
        });
        var api = new ServersApi();

        var id = Id(api.Add("Loopback", "127.0.0.1", host.Port));
        Assert.Contains(HostingTestEnv.Wire(api.List()).EnumerateArray(), s => s.GetProperty("id").GetUInt32() == id);

        var status = HostingTestEnv.Wire(await api.FetchStatus("127.0.0.1", host.Port));
        Assert.True(status.GetProperty("online").GetBoolean());
        Assert.Equal("3/52 (SRV)", status.GetProperty("players").GetString());
        Assert.Contains("Welcome home", status.GetProperty("motd").GetString());
        // Not protected because /s76/auth/required answers required false.
        Assert.False(status.GetProperty("passwordProtected").GetBoolean());

        // A world list that can't be read stands for the primary world alone.
        var world = Assert.Single(await api.GetWorlds("127.0.0.1", host.Port));
        // The single fallback world has id 1.
        Assert.Equal(1, world.Id);

        var renamed = HostingTestEnv.Wire(api.Update(id, "Renamed", "127.0.0.1", host.Port)!);
        Assert.Equal("Renamed", renamed.GetProperty("serverName").GetString());
        api.Delete(id);
        Assert.DoesNotContain(HostingTestEnv.Wire(api.List()).EnumerateArray(), s => s.GetProperty("id").GetUInt32() == id);
        // Updating a deleted id returns null rather than throwing.
        Assert.Null(api.Update(id, "Gone", "127.0.0.1", host.Port));
    }

    [Fact]
    public async Task StatusOfAnUnreachableHostOrWhileChecksArePaused()
    {
        HostingTestEnv.FreshSettings();
        var api = new ServersApi();
        ushort closedPort;
        // Disposed at once, so the port is one that just had a listener and now has none.
        using (var gone = new LoopbackServer(tls: false, (_, _, _) => (200, ""))) closedPort = gone.Port;

        var offline = HostingTestEnv.Wire(await api.FetchStatus("127.0.0.1", closedPort));
        Assert.False(offline.GetProperty("online").GetBoolean());
        // A refused connection gives online false and Offline as the players text.
        Assert.Equal("Offline", offline.GetProperty("players").GetString());

        // PauseChecks is static, so the finally resets it for every later test.
        HostApi.PauseChecks = true;
        try
        {
            // While paused the answer is marked paused, even for a port that would be offline.
            var paused = HostingTestEnv.Wire(await api.FetchStatus("127.0.0.1", closedPort));
            Assert.True(paused.GetProperty("paused").GetBoolean());
        }
        finally { HostApi.PauseChecks = false; }
    }

    [Fact]
    public async Task PasswordIsRememberedOnlyOnceTheHostAcceptsIt()
    {
        HostingTestEnv.FreshSettings();
        // The validate endpoint reads the password from the JSON body and accepts only "open
        // sesame".
        using var host = new LoopbackServer(tls: true, (method, path, body) => path switch
        {
            "/s76/auth/required" => (200, "{\"required\":true}"),
            "/s76/auth/validate" => JsonDocument.Parse(body).RootElement.GetProperty("password").GetString() == "open sesame"
                ? (200, "{\"ok\":true,\"error\":\"\"}")
                : (200, "{\"ok\":false,\"error\":\"Wrong password.\"}"),
            _ => (404, ""),
        });
        var api = new ServersApi();
        var id = Id(api.Add("Locked", "127.0.0.1", host.Port));
        string SavedPassword() => HostingTestEnv.Wire(api.SavedPassword(id)).GetProperty("password").GetString();

        Assert.True(HostingTestEnv.Wire(await api.PasswordRequired("127.0.0.1", host.Port)).GetProperty("required").GetBoolean());

        var wrong = HostingTestEnv.Wire(await api.Authenticate(id, "127.0.0.1", host.Port, "guess", true));
        Assert.False(wrong.GetProperty("ok").GetBoolean());
        Assert.Equal("Wrong password.", wrong.GetProperty("error").GetString());
        // A rejected password is not kept even though remembering it was asked for.
        Assert.Null(SavedPassword());

        Assert.True(HostingTestEnv.Wire(await api.Authenticate(id, "127.0.0.1", host.Port, "open sesame", true)).GetProperty("ok").GetBoolean());
        Assert.Equal("open sesame", SavedPassword());
        Assert.True(HostingTestEnv.Wire(api.List()).EnumerateArray().First(s => s.GetProperty("id").GetUInt32() == id).GetProperty("hasSavedPassword").GetBoolean());

        // Pointing the entry at another address drops the password kept for the old one.
        api.Update(id, "Locked", "127.0.0.1", (ushort)(host.Port == 1 ? 2 : host.Port - 1));
        // The update above used a neighbouring port, 2 when the host is on port 1 and otherwise
        // one less, e.g. 5000 becomes 4999, so it stays in ushort range and differs from the
        // host's.
        Assert.Null(SavedPassword());

        api.Update(id, "Locked", "127.0.0.1", host.Port);
        // Authenticated again so ForgetPassword has a saved password to clear.
        await api.Authenticate(id, "127.0.0.1", host.Port, "open sesame", true);
        api.ForgetPassword(id);
        Assert.Null(SavedPassword());
        api.Delete(id);
    }
}
