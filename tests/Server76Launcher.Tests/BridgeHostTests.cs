using System.Text.Json;
using Server76;
using Server76.Launcher.Bridge;
using Server76.Logic.Common;
using static Server76Launcher.Tests.HostingTestEnv;

namespace Server76Launcher.Tests;

/// <summary>The launcher's start, its bridge dispatch and the shell routes, driven as the page drives them.</summary>
public class BridgeHostTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("launcher").FullName;

    public BridgeHostTests()
    {
        Settings.ConfigureFile(Path.Combine(dir, "Server76Settings.json"), false);
        Settings.LoadSettings(false);
        Program.Localization = new LocalizationHandler();
    }

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void MainOpensThePageInItsLanguageAndReturnsOnceTheWindowCloses()
    {
        using var page = new PageClient(() => Program.Main([]));

        var boot = Result(page.Call("shell.getBootInfo"));
        Assert.Equal("en", boot.GetProperty("language").GetString());
        Assert.DoesNotContain("NOKEY_", boot.GetProperty("eulaText").GetString());
        Assert.True(boot.GetProperty("localization").TryGetProperty("server.awaitingstartup", out _));

        page.Send(new { id = 2, method = "shell.quit" });
        Assert.True(page.Closed());
    }

    [Fact]
    public void RoutesAreNamedAfterTheirMethodsAndBindArgumentsByName()
    {
        using var page = new PageClient(() => new BridgeHost().Run());

        // Given in the other order than PickFolder declares them; the page answers the folder dialog.
        page.Send(new { id = 1, method = "shell.pickFolder", @params = new { defaultPath = "/srv/start", title = "Game folder" } });
        var dialog = page.WaitFor(m => m.TryGetProperty("__dialog", out _));
        Assert.Equal("Game folder", dialog.GetProperty("title").GetString());
        Assert.Equal("/srv/start", dialog.GetProperty("defaultPath").GetString());
        page.Send(new { __dialog = dialog.GetProperty("__dialog").GetInt32(), paths = new[] { "/srv/chosen" } });

        var reply = page.WaitFor(m => m.TryGetProperty("id", out var id) && id.GetInt64() == 1);
        Assert.Equal("/srv/chosen", Result(reply).GetString());
    }

    [Fact]
    public void EventsWaitForTheReadySignalWhileRepliesDoNot()
    {
        using var page = new PageClient(() => new BridgeHost().Run());

        BridgeHost.Instance.Push("test.early", new { n = 1 });
        Assert.False(Result(page.Call("shell.isGameDirValid")).GetBoolean());
        Assert.DoesNotContain(page.Received, m => m.TryGetProperty("event", out _));

        long readyId = page.Call("__ready").GetProperty("id").GetInt64();
        var received = page.Received.ToList();
        int early = received.FindIndex(m => m.TryGetProperty("event", out var e) && e.GetString() == "test.early");
        int ready = received.FindIndex(m => m.TryGetProperty("id", out var id) && id.GetInt64() == readyId);
        Assert.InRange(early, 0, ready - 1);
        Assert.Equal(1, received[early].GetProperty("data").GetProperty("n").GetInt32());

        BridgeHost.Instance.Push("test.late", null);
        page.WaitFor(m => m.TryGetProperty("event", out var e) && e.GetString() == "test.late");
    }

    [Fact]
    public void UnknownMethodsAndFailingHandlersAnswerWithTheirError()
    {
        using var page = new PageClient(() => new BridgeHost().Run());

        var unknown = page.Call("shell.noSuchMethod");
        Assert.False(unknown.GetProperty("ok").GetBoolean());
        Assert.Equal("Unknown bridge method 'shell.noSuchMethod'", unknown.GetProperty("error").GetString());

        // The missing password binds as null and the handler's own check answers.
        var missing = page.Call("settings.resetPassword", new { accountId = 1 });
        Assert.False(missing.GetProperty("ok").GetBoolean());
        Assert.Equal("Password cannot be empty.", missing.GetProperty("error").GetString());
    }

    [Fact]
    public void AcceptedEulaIsSavedAndDecliningClosesTheWindow()
    {
        using var page = new PageClient(() => new BridgeHost().Run());
        Assert.False(Result(page.Call("shell.getBootInfo")).GetProperty("eulaAccepted").GetBoolean());

        page.Call("shell.acceptEula");
        Assert.True(Result(page.Call("shell.getBootInfo")).GetProperty("eulaAccepted").GetBoolean());
        Settings.LoadSettings(false);
        Assert.True(Settings.Instance.EULAAccepted);

        page.Send(new { id = 9, method = "shell.declineEula" });
        Assert.True(page.Closed());
    }
}
