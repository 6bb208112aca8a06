using System.IO.Pipes;

namespace Server76.Common
{
    /// <summary>
    /// The relaunch side of <see cref="GameProcessLauncher.Launch"/>: tells the launching program the
    /// game's process id, as one line on the pipe it named, so it can follow the game to its end.
    /// </summary>
    public static class GameProcessLifetime
    {
        public static void Report(string pipeName, int processId)
        {
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            pipe.Connect(5000);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(processId);
        }
    }
}
