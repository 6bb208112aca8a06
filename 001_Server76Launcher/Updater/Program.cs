// The updater bundled with the launcher. UpdateInstaller.PrepareAsync stages a release and
// UpdateInstaller.StartUpdater starts this program with:
//   Server76Updater <staged manifest> <launcher process id> <launcher executable>
// It waits for the launcher to exit, copies the staged files over the launcher's folder, removes
// the staging folder and starts the launcher again.
using System.Diagnostics;
using System.Text.Json;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: Server76Updater <manifest> <process id> [executable to restart]");
    return 2;
}

try
{
    using var launcher = Process.GetProcessById(int.Parse(args[1]));
    launcher.WaitForExit();
}
catch (ArgumentException)
{
    // The launcher has already exited.
}

using (var manifest = JsonDocument.Parse(File.ReadAllText(args[0])))
{
    var source = manifest.RootElement.GetProperty("Source").GetString()!;
    var target = manifest.RootElement.GetProperty("Target").GetString()!;
    foreach (var file in manifest.RootElement.GetProperty("Files").EnumerateArray().Select(f => f.GetString()!))
    {
        var destination = Path.Combine(target, file);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(Path.Combine(source, file), destination, true);
        Console.WriteLine("Updated " + file);
    }
}
Directory.Delete(Path.GetDirectoryName(Path.GetFullPath(args[0]))!, true);

if (args.Length > 2 && File.Exists(args[2]))
    Process.Start(new ProcessStartInfo(args[2]) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(args[2])! });
return 0;
