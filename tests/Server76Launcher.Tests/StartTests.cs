/*
 * Tests two start-up behaviours of the launcher: the localization lookup, and the startfo76
 * relaunch path of Program.Main. The relaunch test listens on a named pipe and passes the pipe's
 * name to Main in a --launcher-pipe argument. It then checks two things: the process id read from
 * the pipe equals the one a shell script records, and the script received every other argument in
 * order. Each test instance owns a temporary directory, which Dispose removes with its contents.
 */
using System.IO.Pipes;
using Server76;
using Server76.Logic.Common;

namespace Server76Launcher.Tests;

public class StartTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("launcher").FullName;

    /// <summary>
    /// The delete is recursive because the relaunch test leaves the script and started.txt inside.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void LookupIgnoresCaseAndMarksMissingKeys()
    {
        Settings.Instance.SelectedLanguage = "en";
        var localization = new LocalizationHandler();
        Assert.Equal(localization.Get("eula"), localization.Get("EULA"));
        Assert.Equal("IP: {0}", localization.Get("Launcher.IP"));
        // A missing key comes back as NOKEY_ plus the key in lower case. Given a format, the
        // lowered key fills {0} instead, so "?{0}" gives "?no.such.key".
        Assert.Equal("NOKEY_no.such.key", localization.Get("No.Such.Key"));
        Assert.Equal("?no.such.key", localization.Get("No.Such.Key", "?{0}"));

        // A language with no file keeps nothing of the one before.
        localization.SetLanguage("zz");
        Assert.Empty(localization.GetAll());
        Assert.Equal("NOKEY_eula", localization.Get("EULA"));
    }

    [Fact]
    public async Task RelaunchStartsTheGameWithoutThePipeArgumentAndReportsItsProcessId()
    {
        // The stand-in game writes its process id and arguments into its working directory.
        string game = Path.Combine(dir, "game.sh");
        // $$ is the script's own process id and $* its arguments. Because the test reads
        // started.txt from dir, the game is expected to run with dir as its working directory.
        File.WriteAllText(game, "#!/bin/sh\necho \"$$ $*\" > started.txt\n");
        File.SetUnixFileMode(game, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Eight hex characters from a fresh GUID keep concurrent runs from sharing a pipe name.
        string pipe = "s76-relaunch-" + Guid.NewGuid().ToString("N")[..8];
        using var listener = new NamedPipeServerStream(pipe, PipeDirection.In);
        // The listener starts before Main, so it is already waiting when the launcher connects.
        // ReadToEnd returns once the writer closes its end.
        var reported = Task.Run(() =>
        {
            listener.WaitForConnection();
            return new StreamReader(listener).ReadToEnd().Trim();
        });

        // The pipe argument must be taken out before the game starts, leaving the script only
        // -windowed -port=1.
        Program.Main(["startfo76", game, "-windowed", $"--launcher-pipe={pipe}", "-port=1"]);

        string pid = await reported.WaitAsync(TimeSpan.FromSeconds(30));
        string started = Path.Combine(dir, "started.txt");
        // The pid can arrive before the script has written its file. The loop polls up to 100
        // times at 100 ms (about 10 seconds) until the file exists and is not empty.
        for (int i = 0; i < 100 && (!File.Exists(started) || File.ReadAllText(started).Length == 0); i++)
            await Task.Delay(100);
        // Splitting with a count of 2 keeps every argument after the first space together in
        // line[1].
        var line = File.ReadAllText(started).Trim().Split(' ', 2);
        Assert.Equal(pid, line[0]);
        Assert.Equal("-windowed -port=1", line[1]);
    }
}
