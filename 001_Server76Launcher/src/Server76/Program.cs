/*
 * Entry point with three modes chosen from the arguments: start the game process, run a windowless
 * server node for a supervisor, or start the full launcher. The launcher path builds shared static
 * state in this order: logging, settings, localization (which reads the settings), invariant
 * culture, network addresses, then the ClientHelper, whose commands are registered with the
 * command service. It then runs the bridge host inside a management host and stops the logic and
 * logging once Run returns.
 */
using Server76.Common;
using Server76.Launcher.Bridge;
using Server76.Launcher.Classes;
using Server76.Launcher.User_Interface;
using Server76.Logic.Common;
using Server76.Logic.Management;
using Server76.Logic.MultiNode;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using System.Diagnostics;
using System.Runtime.Loader;

namespace Server76
{
    public class Program
    {
        public static ClientHelper Logic;
        public static LocalizationHandler Localization;

        private const string War = "Never changes";

        [STAThread]
        public static void Main(string[] args)
        {
            // Launch-helper mode: args[1] is the game executable and the remaining arguments go to
            // it.
            if (args.Length > 0 && args[0] == "startfo76")
            {
                StartFO76(args);
                return;
            }

            // Node mode: NodeProcessSupervisor starts this program as "--s76-node SETTINGS LOG" to
            // run one more world, with no window.
            if (args.Length > 2 && args[0] == NodeProcessSupervisor.NodeModeArgument)
            {
                RunNode(args);
                return;
            }

            Logging.Init("Log.txt");
            Settings.LoadSettings();
            Localization = new LocalizationHandler();
            Logging.Write(LogLevel.DEBUG, Localization.Get("Boot.SetCultureForcedENUS"));
            // Invariant culture on this thread and on threads created later keeps number and date
            // text the same on every machine.
            var cultureInfo = System.Globalization.CultureInfo.InvariantCulture;
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
            Thread.CurrentThread.CurrentCulture = cultureInfo;
            Thread.CurrentThread.CurrentUICulture = cultureInfo;

            // A non-blank override wins after trimming; otherwise a dedicated server looks up its
            // address through NetworkHelper, and any other mode gets 0.0.0.0.
            if (!string.IsNullOrWhiteSpace(Settings.Instance.OverrideIP))
                Settings.Instance.ExternalIP = Settings.Instance.OverrideIP.Trim();
            else Settings.Instance.ExternalIP = Settings.Instance.RunServerAs == Settings.RunServerAsTypes.Dedicated ? NetworkHelper.GetIP() : "0.0.0.0";

            Settings.Instance.LocalHttpPort = NetworkHelper.GetAvailablePort(40000, 60000);

            Logic = new ClientHelper();

            Logic.InitSettings();
            ServiceHost.GetService<CommandService>().Scan(Logic);          

            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                Logging.Write(LogLevel.ERROR, $"Unhandled exception: {e.ExceptionObject}");
            };

            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                Logging.Write(LogLevel.ERROR, $"Unobserved task exception: {e.Exception}");
                e.SetObserved();
            };

            using (ManagementHost management = new ManagementHost())
            {
                var h = new BridgeHost();
                h.Run();
                Logic.Stop();
                Logging.Stop();
            }
        }

        /// <summary>
        /// Runs the server until standard input closes, which is how the supervisor asks a node to
        /// stop, or until the server ends on its own. Log lines also go to standard output, which
        /// the supervisor reads.
        /// </summary>
        private static void RunNode(string[] args)
        {
            Logging.Init(args[2]);
            Logging.AddSubscriber((level, message) => Console.WriteLine(message));
            // The settings file must be configured before loading. IsServer is forced after
            // loading so the file cannot turn it off.
            Settings.ConfigureFile(args[1], false);
            Settings.LoadSettings();
            Settings.Instance.IsServer = true;

            var launcher = new ServerLauncher();
            launcher.StartServer();
            // Reading until null drains standard input and ends only when the supervisor closes
            // it; the loop checks every second whether that has happened or whether the server has
            // stopped.
            var input = Task.Run(() => { while (Console.In.ReadLine() != null) { } });
            while (!input.Wait(1000) && launcher.IsServerActive) { }
            launcher.StopServer();
            Logging.Stop();
        }

        private static void StartFO76(string[] args)
        {
            var processInfo = new ProcessStartInfo
            {
                WorkingDirectory = Path.GetDirectoryName(args[1])!,
                FileName = args[1],
                Arguments = string.Join(" ", args.Skip(2)),
                UseShellExecute = true
            };
            // The first argument with this prefix carries a pipe name. It is removed from the
            // game's arguments and reported back together with the new process id, and any error
            // there is ignored. E.g. [startfo76, C:\g\game.exe, -w, --launcher-pipe=abc] runs
            // game.exe with "-w" and reports "abc".
            const string pipeArgumentPrefix = "--launcher-pipe=";
            var pipeArgument = args.Skip(2).FirstOrDefault(arg => arg.StartsWith(pipeArgumentPrefix, StringComparison.Ordinal));
            processInfo.Arguments = string.Join(" ", args.Skip(2).Where(arg => arg != pipeArgument));
            using (var process = Process.Start(processInfo) ?? throw new InvalidOperationException("The game process could not be started."))
            {
                if (pipeArgument is not null)
                {
                    try
                    {
                        GameProcessLifetime.Report(pipeArgument[pipeArgumentPrefix.Length..], process.Id);
                    } 
                    catch (Exception){ }
                }
                // Waits half a second before the Process object is disposed and this helper exits.
                Task.Delay(500).Wait();
            }
            
        }
    }
}
