using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using Server76.Logic.Common;

namespace Server76.Common
{
    /// <summary>
    /// Starts the game. A launch goes through the relaunch mode of a program of this project
    /// ("PROGRAM startfo76 GAME ARGS --launcher-pipe=NAME", the first argument the launcher and
    /// OfficialPlay both take): that mode starts the game, reports its process id on the named pipe
    /// (<see cref="GameProcessLifetime.Report"/>) and exits, so the game runs outside this process's tree.
    /// </summary>
    public static class GameProcessLauncher
    {
        public const string RelaunchVerb = "startfo76";
        public const string PipeArgumentPrefix = "--launcher-pipe=";

        /// <summary>The relaunch side: starts the game itself, from its own folder.</summary>
        public static Process Start(string gamePath, string arguments) => Process.Start(new ProcessStartInfo
        {
            FileName = gamePath,
            WorkingDirectory = Path.GetDirectoryName(gamePath) ?? "",
            Arguments = arguments,
            UseShellExecute = true,
        });

        /// <summary>
        /// Starts the game through the relaunch mode of <paramref name="relaunchHost"/> (this program
        /// when null) and returns the game's process id as the relaunch reports it.
        /// </summary>
        public static int Launch(string gamePath, string arguments, string relaunchHost = null)
        {
            string pipeName = "s76-game-" + Guid.NewGuid().ToString("N");
            using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            var psi = new ProcessStartInfo { FileName = relaunchHost ?? Environment.ProcessPath, UseShellExecute = false };
            // Run as "dotnet program.dll", the relaunch is that same command.
            if (relaunchHost == null && Path.GetFileNameWithoutExtension(psi.FileName) == "dotnet")
                psi.Arguments = "\"" + Assembly.GetEntryAssembly()!.Location + "\" ";
            psi.Arguments += $"{RelaunchVerb} \"{gamePath}\" {arguments} {PipeArgumentPrefix}{pipeName}";
            Logging.Write(LogLevel.Informational, "ProcessStartInfo[helper]: FileName={0}", psi.FileName);
            Logging.Write(LogLevel.Informational, "ProcessStartInfo[helper]: Arguments={0}", psi.Arguments);

            Task connected = pipe.WaitForConnectionAsync();
            using Process relaunch = Process.Start(psi) ?? throw new InvalidOperationException("The relaunch could not be started.");
            Task.WaitAny(new[] { connected, relaunch.WaitForExitAsync() }, TimeSpan.FromSeconds(60));
            // The report may still sit in the pipe's queue when the relaunch has already exited.
            if (!connected.Wait(TimeSpan.FromSeconds(2)))
                throw new InvalidOperationException(relaunch.HasExited
                    ? $"The relaunch ended with exit code {relaunch.ExitCode} before reporting the game's process id."
                    : "The relaunch did not report the game's process id.");
            using var reader = new StreamReader(pipe);
            string line = reader.ReadLine();
            return int.TryParse(line, out int pid)
                ? pid
                : throw new InvalidDataException("The relaunch reported no process id.");
        }
    }
}
