using Server76.Common.DiffHandling;
using Server76.Launcher.Bridge;
using Server76.Logic.Common;

namespace Server76Launcher.Tests;

public class InstallApiTests
{
    private static string GameFolder()
    {
        var dir = HostingTestEnv.NewFolder();
        File.WriteAllText(Path.Combine(dir, "Fallout76.exe"), "game");
        return dir;
    }

    [Fact]
    public void OnlyAFolderHoldingTheGameBecomesTheGameFolder()
    {
        HostingTestEnv.FreshSettings();
        var api = new InstallApi();
        var bad = HostingTestEnv.NewFolder();
        var good = GameFolder();

        Assert.False(HostingTestEnv.Wire(api.ValidateSourceDir(bad)).GetProperty("valid").GetBoolean());
        Assert.False(HostingTestEnv.Wire(api.ValidateSourceDir("")).GetProperty("valid").GetBoolean());
        Assert.False(HostingTestEnv.Wire(api.SetGameDirectory(bad)).GetProperty("ok").GetBoolean());
        Assert.NotEqual(bad, Settings.Instance.GameDirectory);

        Assert.True(HostingTestEnv.Wire(api.ValidateSourceDir(good)).GetProperty("valid").GetBoolean());
        Assert.True(HostingTestEnv.Wire(api.SetGameDirectory(good)).GetProperty("ok").GetBoolean());
        Settings.LoadSettings(false);
        Assert.Equal(good, Settings.Instance.GameDirectory);

        var missing = HostingTestEnv.Wire(api.ValidateTargetDir(Path.Combine(bad, "nope")));
        Assert.False(missing.GetProperty("exists").GetBoolean());
        var filled = HostingTestEnv.Wire(api.ValidateTargetDir(good));
        Assert.True(filled.GetProperty("exists").GetBoolean() && filled.GetProperty("hasFiles").GetBoolean());
        Assert.False(HostingTestEnv.Wire(api.ValidateTargetDir(bad)).GetProperty("hasFiles").GetBoolean());
    }

    [Fact]
    public void InstallsWithoutTheirFoldersAreRefusedBeforeStarting()
    {
        HostingTestEnv.FreshSettings();
        var api = new InstallApi();
        var bad = HostingTestEnv.NewFolder();
        var good = GameFolder();

        foreach (var refused in new[]
                 {
                     api.StartFullInstall(good, "", false, false),
                     api.StartFullInstall(null, bad, false, false),
                     api.StartFullInstall(bad, bad, false, false),
                     api.StartShortInstall(" ", false),
                     api.StartRecreateExe(good, Path.Combine(bad, "missing")),
                     api.StartRecreateExe(bad, good),
                 })
        {
            var answer = HostingTestEnv.Wire(refused);
            Assert.False(answer.GetProperty("started").GetBoolean());
            Assert.False(string.IsNullOrEmpty(answer.GetProperty("error").GetString()));
        }
        // The refused recreate left the target's executable in place.
        Assert.True(File.Exists(Path.Combine(good, "Fallout76.exe")));
    }

    [Fact]
    public void AFullInstallFromALiveVersionWithNoPublishedPatchEndsFailed()
    {
        HostingTestEnv.FreshSettings();
        // A managed assembly carries a file version, as the live game's exe does.
        var source = HostingTestEnv.NewFolder();
        File.Copy(typeof(InstallApi).Assembly.Location, Path.Combine(source, "Fallout76.exe"));
        var tools = HostingTestEnv.NewFolder();
        File.WriteAllText(Path.Combine(tools, DiffProcessor.PatchToolName), "");
        Environment.SetEnvironmentVariable("PATH", tools + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        using var diffServer = new LoopbackServer(tls: false, (method, path, body) => (404, ""));
        Settings.Instance.DiffServer = diffServer.Url;

        using var page = new PageClient(() => new BridgeHost().Run());
        page.Call("__ready");
        HostingTestEnv.Result(page.Call("install.startFullInstall", new { sourceDir = source, targetDir = HostingTestEnv.NewFolder(), dontDeleteFiles = true, copyDepots = false }));
        var done = page.WaitFor(m => m.TryGetProperty("event", out var e) && e.GetString() == "install.done").GetProperty("data");
        Assert.False(done.GetProperty("success").GetBoolean());
        Assert.Equal("full", done.GetProperty("flow").GetString());
    }

    [Fact]
    public void ARecreateWhosePatchToolFailsEndsFailed()
    {
        HostingTestEnv.FreshSettings();
        var source = HostingTestEnv.NewFolder();
        File.Copy(typeof(InstallApi).Assembly.Location, Path.Combine(source, "Fallout76.exe"));
        var tools = HostingTestEnv.NewFolder();
        var tool = Path.Combine(tools, DiffProcessor.PatchToolName);
        File.WriteAllText(tool, "#!/bin/sh\nexit 1\n");
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", tools + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        using var diffServer = new LoopbackServer(tls: false, (method, path, body) => (200, "diff"));
        Settings.Instance.DiffServer = diffServer.Url;

        using var page = new PageClient(() => new BridgeHost().Run());
        page.Call("__ready");
        HostingTestEnv.Result(page.Call("install.startRecreateExe", new { sourceDir = source, targetDir = HostingTestEnv.NewFolder() }));
        var done = page.WaitFor(m => m.TryGetProperty("event", out var e) && e.GetString() == "install.done").GetProperty("data");
        Assert.False(done.GetProperty("success").GetBoolean());
        Assert.Equal("recreate", done.GetProperty("flow").GetString());
    }

    [Fact]
    public void DepotInstructionsDependOnTheVariant()
    {
        var api = new InstallApi();
        string[] Lines(string variant) => HostingTestEnv.Wire(api.GetDepotInstructions(variant)).GetProperty("lines")
            .EnumerateArray().Select(l => l.GetString()!).ToArray();

        var full = Lines("full");
        var shortLines = Lines("short");
        Assert.Equal(4, full.Length);
        Assert.Equal("download_depot 1151340 1151341", shortLines[0]);
        Assert.Equal(full, shortLines[1..]);
        Assert.All(full, l => Assert.Equal(4, l.Split(' ').Length));
        Assert.Empty(Lines("other"));
    }

    [Fact]
    public void ConsolePatchIsReportedAndRemoved()
    {
        HostingTestEnv.FreshSettings();
        var api = new InstallApi();
        var game = GameFolder();
        var exe = Path.Combine(game, "Fallout76.exe");
        Settings.Instance.GameDirectory = game;

        Assert.Equal("NotPatched", HostingTestEnv.Wire(api.GetConsolePatchStatus()).GetProperty("state").GetString());
        File.Copy(exe, ConsolePatch.BackupPath(exe));
        File.WriteAllText(exe, "patched game");
        Assert.Equal("Patched", HostingTestEnv.Wire(api.GetConsolePatchStatus()).GetProperty("state").GetString());

        var removed = HostingTestEnv.Wire(api.RemoveConsolePatch());
        Assert.True(removed.GetProperty("ok").GetBoolean());
        Assert.Equal("NotPatched", removed.GetProperty("state").GetString());
        Assert.Equal("game", File.ReadAllText(exe));
    }
}
