using Server76.Logic;
using Server76.Logic.Common;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Launcher.Classes;

/// <summary>
/// Runs the game server inside this process: one Server at a time on its own thread, registered
/// so ServiceHost.GetService&lt;Server&gt; finds it.
/// </summary>
public class ServerLauncher
{
    private Thread serverThread;
    private RuntimeNodeProfile nodeProfile;

    /// <summary>The last server started; it stays set after it stopped on its own.</summary>
    public Server ServerReference { get; private set; }

    /// <summary>True while the server thread runs, from startup to the end of its shutdown.</summary>
    public bool IsServerActive => serverThread?.IsAlive == true;

    /// <summary>
    /// With node profiles, this process runs the first enabled one; with more than one, the
    /// server also starts and supervises the others.
    /// </summary>
    public void StartServer()
    {
        if (IsServerActive)
            return;
        // A server that ended on its own leaves its profile applied until the next start.
        Interlocked.Exchange(ref nodeProfile, null)?.Dispose();
        var settings = Settings.Instance;
        var nodes = settings.SecondaryNode is null
            ? settings.Nodes?.Where(n => n.Enabled).ToList() ?? []
            : [];
        var server = new Server();
        if (nodes.Count > 1)
            server.HostNodeConfiguration = settings;
        if (nodes.Count > 0)
            nodeProfile = new RuntimeNodeProfile(settings, nodes[0].Id);
        ServiceHost.Register(server);
        // A stopped server disposed every service, the command tree with it: the launcher's own
        // commands join the tree the new server will use.
        if (Server76.Program.Logic != null)
            ServiceHost.GetService<CommandService>().Scan(Server76.Program.Logic);
        ServerReference = server;
        serverThread = new Thread(server.Run) { IsBackground = true, Name = "Server" };
        serverThread.Start();
    }

    /// <summary>Blocks until the server is in its tick loop; throws when its startup failed.</summary>
    public void WaitForStartup()
    {
        ServerReference?.StartupCompletion.GetAwaiter().GetResult();
    }

    /// <summary>Asks the server to stop and waits until it has saved and shut down.</summary>
    public void StopServer()
    {
        if (ServerReference is null)
            return;
        ServerReference.RequestStop();
        serverThread?.Join();
        Interlocked.Exchange(ref nodeProfile, null)?.Dispose();
        ServerReference = null;
    }
}
