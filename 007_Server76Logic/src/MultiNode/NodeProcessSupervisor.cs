using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using Server76.Common;
using Server76.Logic.Common;

namespace Server76.Logic.MultiNode;

/// <summary>
/// Runs this host's other worlds as child processes. Each child gets a runtime from
/// NodeRuntimePreparation whose settings name this master and the node's key, and is this
/// program's launcher started in node mode: <c>LAUNCHER --s76-node SETTINGS-FILE LOG-FILE</c>.
/// Its output lines come out through <see cref="NodeOutput"/>; closing its standard input asks it
/// to stop.
/// </summary>
public sealed class NodeProcessSupervisor : IDisposable
{
    /// <summary>The first argument that starts the launcher as a server-only node.</summary>
    public const string NodeModeArgument = "--s76-node";

    /// <summary>A child's graceful stop saves its players and hands them back to the master first.</summary>
    private static readonly TimeSpan StopGrace = TimeSpan.FromSeconds(30);

    /// <summary>Node id, output line, and whether the line came from standard error.</summary>
    public static event Action<string, string, bool> NodeOutput;

    private readonly object gate = new();
    private readonly Dictionary<string, Process> children = new(StringComparer.OrdinalIgnoreCase);
    private readonly string runtimeRoot;
    private int replacements;
    private bool disposed;

    public NodeProcessSupervisor(string runtimeRoot = null)
    {
        this.runtimeRoot = runtimeRoot ?? Path.Combine(AppContext.BaseDirectory, "NodeRuntime");
    }

    /// <summary>Starts every enabled node after the first, which is this process's own world.</summary>
    public void Start(SettingsContainer host)
    {
        ArgumentNullException.ThrowIfNull(host);
        foreach (ServerNodeSettings node in host.Nodes?.Where(n => n?.Enabled == true).Skip(1).ToArray() ?? [])
        {
            try
            {
                Launch(host, node.Id, string.IsNullOrEmpty(node.ServerKey) ? host.NodeRegistrationKey : node.ServerKey);
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Error, "Starting node {0} failed: {1}", node.Id, ex.Message);
            }
        }
    }

    /// <summary>
    /// Starts one more world like <paramref name="profile"/> beside the one it replaces, under a
    /// new node id and a free UDP port; it registers with the host's shared key. Returns its node id.
    /// </summary>
    public string StartReplacement(SettingsContainer host, ServerNodeSettings profile)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(profile);
        if (string.IsNullOrEmpty(host.NodeRegistrationKey))
            throw new InvalidOperationException("A replacement world registers with the host's NodeRegistrationKey, and none is set.");
        string id = $"{profile.Id}-r{Interlocked.Increment(ref replacements)}";
        SettingsContainer withReplacement = Json.Deserialize<SettingsContainer>(Json.Serialize(host));
        withReplacement.Nodes.Add(new ServerNodeSettings
        {
            Id = id,
            Name = profile.Name,
            WorldType = profile.WorldType,
            UdpPort = FreeUdpPort(),
            AdvertisedHost = profile.AdvertisedHost,
            EsmFiles = profile.EsmFiles,
            Plugins = profile.Plugins,
        });
        Launch(withReplacement, id, host.NodeRegistrationKey);
        return id;
    }

    public bool IsRunning(string nodeId)
    {
        lock (gate)
            return nodeId != null && children.TryGetValue(nodeId, out Process child) && !child.HasExited;
    }

    /// <summary>Stops one child; false when it is not running under this supervisor.</summary>
    public bool StopNode(string nodeId)
    {
        Process child;
        lock (gate)
        {
            if (nodeId == null || !children.Remove(nodeId, out child))
                return false;
        }
        if (child.HasExited)
        {
            child.Dispose();
            return false;
        }
        Stop(nodeId, child);
        return true;
    }

    public void Dispose()
    {
        KeyValuePair<string, Process>[] running;
        lock (gate)
        {
            if (disposed)
                return;
            disposed = true;
            running = children.ToArray();
            children.Clear();
        }
        Task.WaitAll(running.Select(c => Task.Run(() => Stop(c.Key, c.Value))).ToArray());
    }

    private void Launch(SettingsContainer host, string nodeId, string key)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (children.TryGetValue(nodeId, out Process running) && !running.HasExited)
                throw new InvalidOperationException($"Node {nodeId} is already running.");
        }
        PreparedNode prepared = NodeRuntimePreparation.Prepare(host, nodeId, runtimeRoot);
        prepared.Settings.SecondaryNode = new SecondaryNodeSettings
        {
            NodeId = prepared.Id,
            MasterUrl = $"https://127.0.0.1:{host.HttpsPort}/",
            Key = key,
            // The child trusts exactly this master's certificate.
            CertificateSha256 = Convert.ToHexString(SHA256.HashData(Certification.RSACertificate.RawData)),
            Supervised = true,
        };
        new SettingsFileStore(prepared.SettingsFile, writeBackup: false).Save(prepared.Settings);
        // The matchmaker hands this master's pre-shared key for every world, so the child's DTLS
        // sessions take it too, from where Certification reads it under the child's ServerData.
        string psk = Certification.PskPathUnder(prepared.Settings.ServerDataPath);
        Directory.CreateDirectory(Path.GetDirectoryName(psk));
        File.WriteAllBytes(psk, Certification.PSK);

        var start = new ProcessStartInfo
        {
            FileName = Environment.ProcessPath,
            WorkingDirectory = AppContext.BaseDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Run through the dotnet host, the launcher's own dll comes first.
        if (string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath), "dotnet", StringComparison.OrdinalIgnoreCase))
            start.ArgumentList.Add(Assembly.GetEntryAssembly()!.Location);
        start.ArgumentList.Add(NodeModeArgument);
        start.ArgumentList.Add(prepared.SettingsFile);
        start.ArgumentList.Add(prepared.LogFile);

        var child = new Process { StartInfo = start, EnableRaisingEvents = true };
        child.OutputDataReceived += (_, e) => { if (e.Data != null) NodeOutput?.Invoke(prepared.Id, e.Data, false); };
        child.ErrorDataReceived += (_, e) => { if (e.Data != null) NodeOutput?.Invoke(prepared.Id, e.Data, true); };
        child.Exited += (_, _) => OnExited(prepared.Id, child);
        child.Start();
        child.BeginOutputReadLine();
        child.BeginErrorReadLine();
        lock (gate)
            children[prepared.Id] = child;
        Logging.Write(LogLevel.Info, "Node {0} started as process {1} on UDP port {2}.", prepared.Id, child.Id, prepared.Settings.UdpPort);
    }

    private static void OnExited(string nodeId, Process child)
    {
        int code;
        try
        {
            code = child.ExitCode;
        }
        catch (InvalidOperationException)
        {
            // Stop already released the process.
            return;
        }
        NodeOutput?.Invoke(nodeId, $"Node process exited with code {code}.", code != 0);
        Logging.Write(code == 0 ? LogLevel.Info : LogLevel.Error, "Node {0} exited with code {1}.", nodeId, code);
    }

    private static void Stop(string nodeId, Process child)
    {
        try
        {
            if (!child.HasExited)
            {
                child.StandardInput.Close();
                if (!child.WaitForExit(StopGrace))
                {
                    Logging.Write(LogLevel.Warning, "Node {0} did not stop within {1} seconds; killing it.", nodeId, StopGrace.TotalSeconds);
                    child.Kill(true);
                    child.WaitForExit();
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
        {
            Logging.Write(LogLevel.Warning, "Stopping node {0}: {1}", nodeId, ex.Message);
        }
        finally
        {
            child.Dispose();
        }
    }

    private static int FreeUdpPort()
    {
        using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        probe.Bind(new IPEndPoint(IPAddress.Any, 0));
        return ((IPEndPoint)probe.LocalEndPoint!).Port;
    }
}
