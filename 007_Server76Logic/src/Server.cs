using System.Globalization;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.WebMessages.Managers;
using Server76.Logic.MultiNode;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.Services.ServiceClasses.ServerHelper;
using Server76.Logic.World;
using Server76.Logic.World.Classes;

namespace Server76.Logic;

/// <summary>
/// Hosts the server lifecycle. The constructor loads certificates and transformers, Run drives
/// startup into the main loop, and StopServer or Dispose tears it down. It runs either as the
/// primary node or as a secondary node, depending on Settings.SecondaryNode.
/// </summary>
public class Server : ServiceBase
{
	private ConsoleCommands commands;

	/// <summary>
	/// Set only by the constructor. Run then starts nothing and only faults StartupCompletion with
	/// StatusMessage.
	/// </summary>
	private readonly bool failed;

	private WorldStateService worldState;
	private CommandService commandService;
	private GameTicks gameTicks;
	private SecondaryNodeConnection? secondaryConnection;
	private NodeProcessSupervisor? nodeSupervisor;
	public bool ServerRunning { get; private set; }
	public bool ServerInTickLoop { get; private set; }

	/// <summary>Graceful shutdown trigger (docker stop, host owner, console command).
	/// RUDP transports stay up until the world is actually saved — see StopServer.</summary>
	public void RequestStop() => stopRequested.Cancel();

	/// <summary>Gracefully retire this world, launching a compatible successor first.</summary>
	public bool RetireWorldForReplacement()
	{
		// A secondary node retires through its master connection and reports success without
		// launching a successor itself.
		if (secondaryConnection is not null) {
			secondaryConnection.Retire();
			return true;
		}
		// On the primary, matchmaking is closed only after a successor launched. If the launch
		// fails, this world keeps accepting matches.
		if (worldState is null || !LaunchReplacementWorld(worldState.WorldType, worldState.WorldID, NodeInstanceId)) {
			return false;
		}
		worldState.AcceptingMatches = false;
		return true;
	}

	/// <summary>Whether this process is a delivery-internal authenticated node child.</summary>
	public bool IsSupervisedNode => Settings.Instance.SecondaryNode?.Supervised == true;

	private bool LaunchReplacementWorld(WorldTypes type, int predecessorWorldId, Guid predecessorInstanceId)
	{
		// The first enabled profile with the same world type is used, and other matching profiles
		// are ignored.
		ServerNodeSettings? profile = HostNodeConfiguration?.Nodes?.FirstOrDefault(
			n => n.Enabled && n.WorldType == type);
		if (nodeSupervisor is null || profile is null) {
			Logging.Write(LogLevel.Error, "Cannot launch a replacement {0} world: this host has no local {0} node profile.", type);
			return false;
		}
		// Non-null here because profile came from it. The settings key only fills in a missing key
		// and never overwrites one.
		HostNodeConfiguration!.NodeRegistrationKey ??= Settings.Instance.NodeRegistrationKey;
		try {
			string childId = nodeSupervisor.StartReplacement(HostNodeConfiguration, profile);
			// Records the new child against the predecessor's world id and instance id. A throw
			// from the launch or from this call is logged and reported as false.
			ServiceHost.GetService<NodeRegistryService>(true, false).Registry
				.ExpectSuccessor(childId, predecessorWorldId, predecessorInstanceId);
			return true;
		} catch (Exception ex) {
			Logging.Write(LogLevel.Error, "Launching a replacement {0} world failed: {1}", type, ex.Message);
			return false;
		}
	}

	private void OnReplacementRequested(RegisteredNode node)
		=> LaunchReplacementWorld(node.Advertisement.WorldType, node.WorldId, node.Advertisement.InstanceId);

	/// <summary>Completes after the server is initialized and its RUDP listeners are
	/// bound and accepting commands. NodeSupervisor starts no ready-file node before then.</summary>
	public Task StartupCompletion => startup.Task;
	public bool IsChildNodeRunning(string nodeId) => nodeSupervisor?.IsRunning(nodeId) ?? false;
	public bool StopChildNode(string nodeId) => nodeSupervisor?.StopNode(nodeId) ?? false;
	public SettingsContainer? HostNodeConfiguration { get; set; }
	/// <summary>
	/// New on every Server instance, so a restarted process never reuses the predecessor instance
	/// id.
	/// </summary>
	public Guid NodeInstanceId { get; } = Guid.NewGuid();

	public string StatusMessage { get; private set; } = "";

	private readonly CancellationTokenSource stopRequested = new();
	/// <summary>
	/// Continuations run asynchronously so awaiters of StartupCompletion never run inline on the
	/// thread that completes it, which is the main loop.
	/// </summary>
	private readonly TaskCompletionSource startup = new(TaskCreationOptions.RunContinuationsAsynchronously);

	public static double MaxTick { get; private set; } = 1.0f;

	public Server()
	{
		// Every thread defaults to the invariant culture, so number and date formatting never
		// depends on the host locale.
		CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
		CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;

		Logging.Write(LogLevel.Important, "Loading certificates");

		Certification.Initialize();
		ScriptCache.Init();

		// Init all components and messages
		if (!ComponentTransformer.InitComponents() || !MessageTransformer.InitMessages()) {
			failed = true;
			StatusMessage = "Failed initializing core component/messages";
		}
		ServiceHost.DisableDispose<Server>();
	}
	public override void Init()
	{
	}

	/// <summary>
	/// Shutdown bulk server, finish up queues and locks. Just safe exit.
	/// </summary>
	public override void Dispose()
	{
		base.Dispose();
		ServerRunning = false;
		ServerInTickLoop = false;
		// TrySet* does nothing once the task has completed. This only faults StartupCompletion if
		// startup never finished.
		startup.TrySetException(new InvalidOperationException("Server stopped before startup completed."));
		DisposeSecondaryConnection();
		commands = null;
		ComponentTransformer.Dispose();
		MessageTransformer.Dispose();
		Certification.Release();
	}
	public void Run()
	{
		if (failed) {
			Logging.Write(LogLevel.Error, "One or more occured during startup.");
			startup.TrySetException(new InvalidOperationException(StatusMessage));
			return;
		}
		try {
			ServerRunning = true;
			// A stop requested before Run begins ends startup here. The cancellation is logged as
			// a checkpoint, not an error.
			stopRequested.Token.ThrowIfCancellationRequested();

			// Start Discord Bot Service
			if (Settings.Instance.SecondaryNode is null
				&& Settings.Instance.EnableDiscordBot) {
				ServiceHost.GetService<DiscordBotService>(true);
				Logging.Write(LogLevel.Checkpoint, "Starting Discord Bot Service...");
			}
			StatusMessage = "MTX catalog init";
			if (Settings.Instance.SecondaryNode is null)
				ServiceHost.GetService<MTXManager>(true);

			StatusMessage = "Network init";
			InitNetwork();
			stopRequested.Token.ThrowIfCancellationRequested();
			StatusMessage = "Starting main loop";
			StartMainLoop();
		} catch (Exception ex) {
			// Fast shutdown should not surface as a failed startup.
			Logging.Write(ex is OperationCanceledException ? LogLevel.Checkpoint : LogLevel.Error,
				"Server ended at stage '{0}': {1}", StatusMessage, ex.ToString());
			try {
				// StopServer saves players and needs the world state. Before the world state
				// exists, only the services are disposed.
				if (worldState != null && ServerRunning)
					StopServer();
				else
					ServiceHost.Dispose();
			} catch (Exception cleanupEx) {
				Logging.Write(LogLevel.Error, "Startup cleanup failed: {0}", cleanupEx);
			} finally {
				ServerRunning = false;
				ServerInTickLoop = false;
				try { DisposeSecondaryConnection(); } catch (Exception cleanupEx) { Logging.Write(LogLevel.Error, "Node cleanup failed: {0}", cleanupEx); }
				// Wraps the original exception so StartupCompletion callers see both the failing
				// stage and the cause.
				startup.TrySetException(
					new InvalidOperationException($"Server startup failed at {StatusMessage}.", ex));
			}
		} finally {
			// Also runs after a normal loop exit. By then startup has already succeeded, so the
			// TrySetException below is a no-op.
			ServerRunning = false;
			ServerInTickLoop = false;
			startup.TrySetException(new InvalidOperationException("Server stopped before startup completed."));
		}
	}

	private void InitNetwork()
	{
		// Secondary nodes skip the registry and the HTTP/HTTPS listeners entirely.
		if (Settings.Instance.SecondaryNode is not null) {
			// BSP on a node would publish the shard's per-world port as the tracker's primary port,
			// and Fallout would connect RUDP (HTTP checksums against the game-data endpoint) to it.
			Logging.Write(LogLevel.Checkpoint, "Secondary node: BSP HTTP/HTTPS listeners are disabled.");
			return;
		}
		// Primary node owns the registry API; startup fails fast if its listeners cannot bind.
		ServiceHost.GetService<NodeRegistryService>(true);
		Logging.Write(LogLevel.Checkpoint, "Starting Local HTTP on port {0}", Settings.Instance.LocalHttpPort);
		ServiceHost.GetService<HTTPService>(true).Bind(Settings.Instance.LocalHttpPort);
		Logging.Write(LogLevel.Checkpoint, "Starting HTTPS on port {0}", Settings.Instance.HttpsPort);
		ServiceHost.GetService<HTTPSService>(true).Bind(Settings.Instance.HttpsPort);
		// Logs the fingerprint so operators can match the certificate clients see against this
		// host.
		byte[] certHash = System.Security.Cryptography.SHA256.HashData(Certification.RSACertificate.RawData);
		Logging.Write(LogLevel.Checkpoint, "Master TLS certificate SHA-256: {0}", Convert.ToHexString(certHash));
	}

	public void StopServer()
	{
		// Guards against a second shutdown. The main loop, Run's cleanup and callers can all reach
		// this method.
		if (!ServerRunning)
			return;
		ServerInTickLoop = false;
		Logging.Write(LogLevel.Checkpoint, "Quiting server.");
		// Unsubscribed first so registry events during shutdown can no longer start replacement
		// worlds.
		if (ServiceHost.GetService<NodeRegistryService>(false, true)?.Registry is { } replacementRegistry)
			replacementRegistry.ReplacementRequested -= OnReplacementRequested;
		Interlocked.Exchange(ref nodeSupervisor, null)?.Dispose();
		// NotifyShutdown gates client traffic; keep the transports alive so
		// connected apps receive the shutdown notice instead of a hard drop.
		var world = ServiceHost.GetService<WorldStateService>(true);
		world.NotifyShutdown(true, 0);
		world.Dispose();
		// Polls every 50 ms until any in-flight tick finishes, so the save below does not overlap
		// a tick.
		while (world.ServerInTick)
			Task.Delay(50).Wait();
		world.SaveAllPlayers(null, false, true);
		// Final saves are queued while the master connection still exists, because that connection
		// is disposed right after.
		if (secondaryConnection is not null)
			ServiceHost.GetService<NodeSessionService>(true).QueueFinalSaves();
		DisposeSecondaryConnection();
		// No sessions remain; now it is safe to let the OS reclaim the UDP services.
		world.DisposeChildObjects();
		Task.Delay(1000).Wait();
		ServiceHost.Dispose();
		ComponentTransformer.Dispose();
		MessageTransformer.Dispose();
		ServiceHost.Destroy<Server>();
		Logging.Write(LogLevel.Checkpoint, "Server ended correctly.");
		ServerRunning = false;
	}

	// Server Game Loop
	private void StartMainLoop()
	{
		StatusMessage = "Init services";

		// Collision rentals are per managed worker, so ordinary tasks and parallel
		// physics/frame work may overlap up to this bound.
		int wantedWorkers = Math.Max(64, Environment.ProcessorCount * 16);
		ThreadPool.GetMinThreads(out int workerThreads, out int completionPortThreads);
		ThreadPool.SetMinThreads(Math.Max(workerThreads, wantedWorkers), Math.Max(completionPortThreads, wantedWorkers));

		// Start command interface
		commandService = ServiceHost.GetService<CommandService>(true);
		commands = new ConsoleCommands();
		commandService.Scan(commands);
		commandService.WriteOutPermissions();
		commandService.LoadPermissions();

		// Load player/identity persistence, but defer player-file restoration until
		// after ESM bootstrap/indexing. Restored players can legitimately touch ESM-only
		// locations/cells, and startup must not depend on external ESMs having warmed them.
		_ = ServiceHost.GetService<AccountService>(true);

		stopRequested.Token.ThrowIfCancellationRequested();

		// World state service
		worldState = ServiceHost.GetService<WorldStateService>(true);
		stopRequested.Token.ThrowIfCancellationRequested();
		// The secondary blocks here until the master assigns a world id. Startup cannot continue
		// without one.
		if (Settings.Instance.SecondaryNode is not null) {
			// NEVER realloc the session with the secondary...
			secondaryConnection = new SecondaryNodeConnection(
				Settings.Instance, () => worldState.ActorManager?.PeerCount ?? 0);
			worldState.SetWorldID(secondaryConnection.StartAsync().GetAwaiter().GetResult());
		} else {
			// ...and NEVER change the local ID's,
			// otherwise you'll shoot yourself in the foot in session management
			// (i.e. it breaks badly along the way once it's in a bad state)
			worldState.SetWorldID(1);
		}
		Logging.Write(LogLevel.Checkpoint, $"Using {worldState.WorldID} as world id");
		// Runs only after the world id is set.
		ServiceHost.GetService<AccountService>(true).PurgePlayers();


		StatusMessage = "Loading world data...";
		stopRequested.Token.ThrowIfCancellationRequested();
		worldState.LoadWorld();
		stopRequested.Token.ThrowIfCancellationRequested();
		// Node plugin order is applied after the base world has loaded.
		if (Settings.Instance.NodeEsmFiles is not null) {
			worldState.Mods.ConfigureNodePluginContent(
				ServiceHost.GetService<ESMService>(true).GetRuntimePluginOrder());
		}

		Logging.Write(LogLevel.Checkpoint, "Server loop starting..");
		Logging.Write(LogLevel.Important, "Server tick rate set to {0} ticks per sec", Settings.Instance.SnapshotRate);

		Logging.Write(LogLevel.Checkpoint, "Server entering tick loop. Ready for connections.");

		// Game ticks
		gameTicks = new GameTicks(Settings.Instance.SnapshotRate);
		// Disposed when the method returns. The finally below cancels ticking whether the loop
		// ends normally or throws.
		using var gameTickStop = new CancellationTokenSource();
		gameTicks.Start(gameTickStop.Token);
		try {

		stopRequested.Token.ThrowIfCancellationRequested();
		if (HostNodeConfiguration is not null) {
			nodeSupervisor = new NodeProcessSupervisor();
			nodeSupervisor.Start(HostNodeConfiguration);
			ServiceHost.GetService<NodeRegistryService>(true)
				.Registry.ReplacementRequested += OnReplacementRequested;
		}
		stopRequested.Token.ThrowIfCancellationRequested();
		// Marked ready only after the supervisor and registry hook are up. StartupCompletion
		// resolves last.
		// The world takes matches once its loop runs; RetireWorldForReplacement closes it again.
		worldState.AcceptingMatches = true;
		ServerInTickLoop = true;
		secondaryConnection?.MarkReady();
		StatusMessage = "Main loop started";
		startup.TrySetResult();

		// Actual loop
		while (ServerRunning) {
			// Checked once per second. StopServer clears ServerRunning, which also ends the loop.
			if (stopRequested.IsCancellationRequested || secondaryConnection?.LeaseLost == true) {
				Logging.Write(LogLevel.Checkpoint, "Stopping server after shutdown request or master lease loss.");
				StopServer();
				break;
			}
			Task.Delay(1000).Wait();
		}
		} finally {
			gameTickStop.Cancel();
		}
		Logging.Write(LogLevel.Checkpoint, "Server loop ended.");
	}

	private void DisposeSecondaryConnection()
	{
		// Exchange ensures each object is disposed at most once, even when Dispose, StopServer and
		// Run's cleanup all get here.
		Interlocked.Exchange(ref nodeSupervisor, null)?.Dispose();
		Interlocked.Exchange(ref secondaryConnection, null)?.Dispose();
	}

	// debug/status page
	public string GetServerRunInfo()
	{
		if (worldState != null && gameTicks != null) {
			var count = worldState.ActorManager.PeerCount;
			string result = $"{count} players online - {gameTicks.AverageTickMs:0.00}ms/tick (peak {gameTicks.PeakTickMs:0.00}ms, {gameTicks.AverageTicksPerSecond}/{gameTicks.TargetTicksPerSecond} tps) ";
			if (count != 0) {
				// Only the first peer's network stats are shown on this one-line summary.
				AccountSession webGuy = worldState.ActorManager.GetPeers().First();
				result += $" Ping:{webGuy.PingMs}ms CQ:{webGuy.QueuedComponents.Count} MQ:{webGuy.QueuedMessages.Count} BPS:{webGuy.BPSRate} T:{webGuy.ThrottleSpeed} PC:{webGuy.PacketCount}";
			}
			return result;
		}
		return "Server is starting...";
	}
	public List<string> GetServerRunInfoArray()
	{
		List<string> result = new List<string>();
		if (worldState != null && gameTicks != null) {
			result.Add($"{worldState.ActorManager.PeerCount} players online");
			result.Add($"World tick: {gameTicks.AverageTickMs:0.00}ms avg / {gameTicks.PeakTickMs:0.00}ms peak — {gameTicks.AverageTicksPerSecond}/{gameTicks.TargetTicksPerSecond} tps");
			// The per-phase breakdown is shown only while the world runs below its target tick
			// rate.
			if (gameTicks.AverageTicksPerSecond < gameTicks.TargetTicksPerSecond) {
				var slow = gameTicks.LastTickBreakdown;
				if (slow != null && slow.Count > 0) {
					// Only the three slowest phases are listed.
					var top = slow.OrderByDescending(kv => kv.Value).Take(3)
						.Select(kv => $"{kv.Key} {kv.Value:0.0}ms");
					result.Add("  Slowest: " + string.Join(", ", top));
				}
				// If the world thread hangs instead of ticking slowly, breakdown =
				// the last completed tick; this names what's currently executing.
				string currently = ServiceHost.CurrentTickService;
				if (currently != null)
					result.Add($"  Currently in: {currently}");
				if (!string.IsNullOrEmpty(worldState.LastTickPhases))
					result.Add($"  Phases(ms): {worldState.LastTickPhases}");
			}
			int streaming = worldState.CellManager.PendingStreamCount;
			result.Add(
				$" Cells: {worldState.CellManager.LoadedCellCount}" +
				(streaming > 0 ? $" (+{streaming} streaming)" : ""));
			if (worldState.ActorManager.ActorCount > 0) {
				result.Add($" Actors: {worldState.ActorManager.ActorCount}");
				var (objects, instanced) = worldState.ObjectManager.Count();
				result.Add($" Objects: {objects}, Instanced: {instanced} (tickable: {worldState.ObjectManager.TickableCount})");
			}
			if (worldState.ActorManager.PeerCount > 0) {
				result.Add("");
				result.Add($"Peers (pending gameplay events: {worldState.EventService.PendingCount}):");
				foreach (AccountSession session in worldState.ActorManager.GetPeers()) {
					try {
						Actor actor = session.ActiveActor;
						// The display name falls back from the player name to the username, then
						// to the actor id.
						string who = session.PlayerSession?.Name
							?? session.AccountInfo?.Username
							?? (actor != null ? TypeHelpers.ToHex(actor.EntityId) : "<no actor>");
						// An AI tag wins over the disconnected tag.
						string aiSuffix = actor?.IsAI == true ? " [AI]" : session.IsDisconnected ? " [DC]" : "";
						if (actor != null) {
							result.Add(
								$" {who}{aiSuffix}: {session.PingMs}ms " +
								$"CQ:{session.QueuedComponents.Count} MQ:{session.QueuedMessages.Count} " +
								$"Net:{session.NetworkTicksPerSecond}tps/{session.NetworkIdleMs:0}ms idle " +
								$"World:{session.WorldTicksPerSecond}tps/{session.WorldIdleMs:0}ms idle " +
								$"IQ:{session.IncomingBacklog} " +
								$"{actor.LoadingScreenWaitState}/{actor.TransportState} " +
								$"{TypeHelpers.ToDisplayString(actor.Position)} @ {TypeHelpers.ToHex(actor.LocationId)}");
						} else {
							result.Add(
								$" {who}{aiSuffix}: " +
								$"CQ:{session.QueuedComponents.Count} MQ:{session.QueuedMessages.Count} " +
								$"Net:{session.NetworkTicksPerSecond}tps/{session.NetworkIdleMs:0}ms idle " +
								$"World:{session.WorldTicksPerSecond}tps/{session.WorldIdleMs:0}ms idle " +
								$"IQ:{session.IncomingBacklog} " +
								"(no actor)");
						}
					} catch {
						// session can mutate concurrently; never let a bad read
						// break the console's periodic redraw timer
					}
				}
			} else {
				result.Add("No players detected.");
			}
		}
		return result;
	}

	public string SendCommand(string cmdLine)
	{
		// Console commands always run with the "admin" identity. Until StartMainLoop creates the
		// command service, nothing executes.
		if (commandService != null)
			return commandService.Execute("admin", cmdLine);
		return "Command interpreter not active yet.";
	}

	public List<(string name, string desc, string perm)> GetCommandList()
	{
		// Before startup, this returns an empty list instead of null.
		return commandService?.GetCommandList(null) ?? new List<(string name, string desc, string perm)>();
	}
}
