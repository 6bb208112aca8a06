/*
 * Checks UpdateApi against a LoopbackServer that answers /releases/version.json with a JSON body
 * and answers every other path with 404. SetUpdateServer trims the address and saves it in the
 * settings. Check fetches version.json under that address and builds the download URL from its
 * file field. GetState keeps the last result. The second test covers no address, a 404, a body
 * with no version, a blank address and the start-up toggle.
 */
using Server76.Launcher.Bridge;
using Server76.Logic.Common;

namespace Server76Launcher.Tests;

public class UpdateApiTests
{
    [Fact]
    public async Task CheckFindsANewerBuildOnTheUpdateServer()
    {
        HostingTestEnv.FreshSettings();
        using var server = new LoopbackServer(tls: false, (method, path, body) => path == "/releases/version.json"
            ? (200, "{\"version\":\"99.1.0\",\"file\":\"Server76Launcher-99.1.0.zip\",\"sha256\":\"AB12\",\"notes\":\"Fixes\"}")
            : (404, ""));
        var api = new UpdateApi();

        // Leading and trailing spaces are trimmed, but the trailing slash is kept.
        var set = HostingTestEnv.Wire(api.SetUpdateServer(" " + server.Url + "releases/ "));
        Assert.Equal(server.Url + "releases/", set.GetProperty("updateServer").GetString());
        // Reloading from disk shows the address was saved to the settings file, not only held in
        // memory.
        Settings.LoadSettings(false);
        Assert.Equal(server.Url + "releases/", Settings.Instance.UpdateServer);

        var info = await api.Check();
        Assert.False(info.Failed, info.Error);
        Assert.True(info.UpdateAvailable);
        Assert.Equal("99.1.0", info.LatestVersion);
        // The download URL is the server address followed by the file field from version.json.
        Assert.Equal(server.Url + "releases/Server76Launcher-99.1.0.zip", info.DownloadUrl);
        // The hash is returned in lower case.
        Assert.Equal("ab12", info.Sha256);
        Assert.Equal("99.1.0", HostingTestEnv.Wire(api.GetState()).GetProperty("last").GetProperty("latestVersion").GetString());
    }

    [Fact]
    public async Task CheckReportsAMissingOrUnreadableServer()
    {
        HostingTestEnv.FreshSettings();
        var api = new UpdateApi();

        var unset = await api.Check();
        Assert.True(unset.Failed);
        Assert.False(unset.UpdateAvailable);

        using var server = new LoopbackServer(tls: false, (method, path, body) =>
            path.StartsWith("/broken/") ? (200, "{\"file\":\"x.zip\"}") : (404, ""));
        api.SetUpdateServer(server.Url + "missing");
        var missing = await api.Check();
        Assert.True(missing.Failed);
        Assert.False(string.IsNullOrEmpty(missing.Error));

        api.SetUpdateServer(server.Url + "broken");
        // A 200 reply with no version field still counts as a failure.
        Assert.True((await api.Check()).Failed);

        // A blank address keeps the one set before.
        api.SetUpdateServer("  ");
        Assert.Equal(server.Url + "broken", Settings.Instance.UpdateServer);

        // With either toggle off the start-up check asks nobody.
        api.SetCheckEnabled(false);
        // With checking turned off, CheckOnStartup makes no request and returns null.
        Assert.Null(await api.CheckOnStartup());
        Settings.LoadSettings(false);
        Assert.False(Settings.Instance.CheckForUpdates);
    }
}
