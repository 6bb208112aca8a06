using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Models;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.UDPPacketTypes;
using Server76.Logic.Data.WebMessages.Managers;
using Server76.Logic.Data.WebMessages.Packets;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.NetworkHandling;

public sealed class AccountSession : IDisposable
{
	// Per-peer 1Hz stats timer. It holds a 'this' reference, so it is cancelled on teardown
	// to keep its callback from running against a session that is going away.
	private System.Threading.Timer bpsTimer;

	// Idle watchdog state, written from the peer's network thread and read by the timeout
	// check. Only accessed through LastIncomingUtc, which uses Interlocked.
	private long lastIncomingUtcTicks;

	// Rate-limits the silence warning so it does not repeat on every tick while the timeout
	// is pending.
	private DateTime lastSilenceWarnUtc = DateTime.MinValue;
	private readonly object bethesdaSocketsLock = new();
	private readonly List<Stream> bethesdaSockets = [];
	private long lastNetworkCompleted = Stopwatch.GetTimestamp();
	private long lastWorldCompleted = Stopwatch.GetTimestamp();

	// Position in incomingDrain of the next fragment to hand to the protocol. The batch is
	// spliced out of incomingMessagePackets, so a packet deferred by the per-tick cap must
	// not be re-taken on the next tick.
	private int incomingDrainOffset;
	private static readonly Comparison<MessagePacket> OrderNoWrap = (a, b) =>
	{
		int result = a.SequenceNumber.CompareTo(b.SequenceNumber);
		return result != 0 ? result : a.FragmentNumber.CompareTo(b.FragmentNumber);
	};
	private static readonly Comparison<MessagePacket> OrderWrap = (a, b) =>
	{
		// Sequence numbers below 128 are moved up by 256 so a batch that crossed the 255-to-0 seam
		// keeps its order. For example, 250 stays 250 and 3 becomes 259, so 250 sorts before 3.
		int aSequence = a.SequenceNumber < 128 ? a.SequenceNumber + 256 : a.SequenceNumber;
		int bSequence = b.SequenceNumber < 128 ? b.SequenceNumber + 256 : b.SequenceNumber;
		int result = aSequence.CompareTo(bSequence);
		return result != 0 ? result : a.FragmentNumber.CompareTo(b.FragmentNumber);
	};
	private readonly PlayerDataService dataService;
	private readonly List<MessagePacket> incomingMessagePackets = [];
	private List<MessagePacket> incomingDrain = [];
	private WorldStateService worldState;
	private WorldStateSenderService worldStateData;

	// Throttle RAMP. mode is a flag combination; 0 disables throttling entirely.
	private const int ThrottleMaxLevel = 8;
	private const float ThrottleRttHighMs = 250f;
	private const float ThrottleRttOkMs = 120f;
	private const int ThrottleBpsHighBytes = 60000;
	private int throttleLevel = 1;
	private uint componentSendTick;
	private volatile bool sessionRunning;
	private Thread netThread;
	private Thread worldThread;
	private int processingNetworkTick;
	private int processingWorldTick;
	private int currentBytes;
	private int currentPacketCount;
	private int networkTicks;
	private int worldTicks;
	private int disconnected;
	public Stream PushySocket { get; set; }
	public Stream BethesdaSocket { get; set; }
	public Stream ChatSocket { get; set; }
	public ushort ClientId { get; private set; }
	public string RefreshToken { get; private set; }
	public uint AvatarId { get; private set; }
	public string Token { get; private set; }
	public PresencePacket Presence { get; set; }
	public bool AppearOffline { get; set; }
	public bool DoNotDisturb { get; set; }
	public string SessionId { get; private set; }
	public PlayerSession PlayerSession { get; private set; }
	public string NetworkID { get; private set; }
	public Actor ActiveActor { get; private set; }
	public EndPoint UDPEndPoint { get; private set; }
	public Account AccountInfo { get; private set; }
	public SequenceProcessor Processor { get; private set; }
	public uint PeerIndex { get; private set; }
	public ulong LobbyId { get; set; }
	public bool NuclearWinterTeamFill { get; set; }
	public double TimePlayed { get; private set; }
	public uint TimeStart { get; private set; }
	public bool ClientIsActive { get; private set; }
	public bool ActorIsActive { get; private set; }
	public bool IsDisconnected => Volatile.Read(ref disconnected) != 0;
	public bool IsRestoringQuests { get; set; }
	public bool HasReceivedClientMotion { get; private set; }
	public uint SnapshotOccupiedFurnitureId { get; set; }
	// This player's pending fast-travel timer and the caps charged for it, refunded on cancel.
	public uint FastTravelTimerId { get; set; }
	public int FastTravelChargedCaps { get; set; }
	public Actor SnapshotSpectatorTarget { get; set; }
	public string RequestId { get; private set; }
	public string TicketSecret { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
	public string Language { get; private set; }
	/// <summary>
	/// This is the byte count sent since the last 1 Hz Tick, capped at 65535. The throttle's volume
	/// gauge therefore saturates just above its 60000 threshold. The setter overwrites the running
	/// count.
	/// </summary>
	public ushort BPSRate { get => (ushort)Math.Min(ushort.MaxValue, Volatile.Read(ref currentBytes)); set => Interlocked.Exchange(ref currentBytes, value); }
	public int NetworkTicksPerSecond { get; private set; }
	public int WorldTicksPerSecond { get; private set; }
	public double NetworkIdleMs => Stopwatch.GetElapsedTime(Interlocked.Read(ref lastNetworkCompleted)).TotalMilliseconds;
	public double WorldIdleMs => Stopwatch.GetElapsedTime(Interlocked.Read(ref lastWorldCompleted)).TotalMilliseconds;
	public string LoginClientId { get; private set; }
	public string LauncherSessionId { get; set; }
	public int SelectedWorldId { get; set; }
	public Guid SelectedWorldInstanceId { get; set; }
	public IReadOnlyDictionary<int, Guid> InstalledWorlds { get; set; }
	public byte LastPacketSequenceNumber { get; set; }
	public System.Collections.Generic.Dictionary<uint, int> LastInventorySyncSignatures { get; } = new();
	public ModSupport.ModValueStore ModValues { get; } = new();
	public uint LastSent { get; set; }
	public uint SentTeamEntity { get; set; }
	public ThrottleType ThrottleSpeed { get; set; }
	public uint NetworkTargetBandwidth { get; private set; }
	public uint NetworkTargetReliableCount { get; private set; }
	public ClientRealtimeMetricsComponent LastClientMetrics { get; private set; }

	/// <summary>Time this peer's client last sent us anything, in UTC.</summary>
	public DateTime LastIncomingUtc
	{
		// Before the first write this reads as DateTime.MinValue. The timeout check only runs
		// after SetGameLink has set it.
		get => new(Interlocked.Read(ref lastIncomingUtcTicks), DateTimeKind.Utc);
		private set => Interlocked.Exchange(ref lastIncomingUtcTicks, value.Ticks);
	}

	/// <summary>The client's congestion / reliable-budget target (see <see cref="NetworkTargetBandwidth"/>).</summary>
	public void ApplyNetworkDiagnostics(idNetNetworkDiagnostics msg)
	{
		if (msg is null)
		{
			return;
		}
		// TargetOutboundRMICount is a message count, not a byte budget - so keep both
		// independently rather than overloading one.
		NetworkTargetBandwidth = msg.TargetBandwidth;
		NetworkTargetReliableCount = msg.TargetOutboundRMICount;
	}

	public void SetClientMetrics(ClientRealtimeMetricsComponent metrics)
	{
		if (metrics is not null)
		{
			LastClientMetrics = metrics;
		}
	}

	/// <summary>
	/// The client's own congestion state drives the reliable budget: reliables ride every
	/// packet, so when the client is throttling us the reliable payload must drop too.
	/// Bandwidth target is bytes/sec split over our snapshot tick; MaxOutbound is a message
	/// count. Both fall back to the <see cref="Settings"/> defaults when the client has
	/// not reported anything.
	/// </summary>
	public (int Bytes, int Messages) GetReliableBudget()
	{
		// A floor of 1 keeps the division below from being by zero.
		int tick = Math.Max(1, Server76.Logic.Common.Settings.Instance.SnapshotRate);
		int maxBytes = Math.Max(1000, Server76.Logic.Common.Settings.Instance.RMSGByteBudget);
		int bytes = maxBytes;
		if (NetworkTargetBandwidth > 0)
		{
			// Integer bytes-per-tick. For example, a target of 300000 at SnapshotRate 20 gives
			// 15000, which is then clamped to between 1000 and maxBytes. maxBytes is at least
			// 1000, so the clamp's minimum never exceeds its maximum.
			bytes = (int)Math.Clamp(NetworkTargetBandwidth / (uint)tick, 1000u, (uint)maxBytes);
		}

		int messages = Math.Max(1, Server76.Logic.Common.Settings.Instance.RMSGMsgBudget);
		if (NetworkTargetReliableCount > 0)
		{
			// A reported count is clamped to 1..64. Without a report, the setting is used, with a
			// floor of 1.
			messages = (int)Math.Clamp(NetworkTargetReliableCount, 1u, 64u);
		}

		return (bytes, messages);
	}

	public ushort PacketCount { get; private set; }
	public bool ProcessingNetworkTick => Volatile.Read(ref processingNetworkTick) != 0;
	public bool ProcessingWorldTick => Volatile.Read(ref processingWorldTick) != 0;

	/// <summary>Time this peer last spent processing incoming packets this tick, in ms.</summary>
	public float IncomingMs { get; private set; }

	/// <summary>Time this peer last spent sending its outgoing packet this tick, in ms.</summary>
	public float OutgoingMs { get; private set; }

	/// <summary>Time this peer last spent on its world-state thread this tick, in ms.</summary>
	public float WorldStateMs { get; private set; }

	/// <summary>Total network-tick cost this tick, in ms.</summary>
	public float Latency { get; private set; }

	/// <summary>
	/// Round-trip time, in ms, from the most recent ping the client reported back.
	/// 0 until the client has reported at least one ping.
	/// </summary>
	public float PingMs { get; private set; }

	/// <summary>
	/// Record a ping the client just echoed back, as the round trip between the echoed
	/// server timestamp and now.
	/// </summary>
	public void RecordPing(uint echoedServerTimestamp, uint nowServerTimestamp)
	{
		// A wrapped or reordered timestamp, where now is before the echo, would underflow the
		// unsigned subtraction, so it is ignored.
		if (nowServerTimestamp < echoedServerTimestamp)
		{
			return;
		}

		uint rtt = nowServerTimestamp - echoedServerTimestamp;
		if (rtt > 10000)
		{
			return; // Stale or otherwise bogus - left untouched rather than displayed.
		}

		PingMs = rtt;
	}
	public System.Collections.Concurrent.ConcurrentQueue<EncapsulatedMessage> QueuedMessages { get; private set; } = new();
	public QueuedComponentCollection QueuedComponents { get; } = new();
	public HashSet<uint> SentSocialEntries { get; } = [];
	public HashSet<uint> PendingSocialEntries { get; } = [];
	public ConcurrentDictionary<uint, byte> SentWaterRefs { get; } = new();
	public ConcurrentDictionary<uint, DateTime> WaterInRangeSince { get; } = new();
	public PeerUpdateTracker UpdateTracker { get; private set; } = new();

	public AccountSession(Account account)
	{
		AccountInfo = account;
		AvatarId = 643660;
		SessionId = Guid.NewGuid().ToString();
		RefreshToken = Guid.NewGuid().ToString();
		dataService = ServiceHost.GetService<PlayerDataService>(true, false);
		TimeStart = (uint)DateTimeOffset.Now.ToUnixTimeSeconds();
	}

	/// <summary>
	/// Track an additional Bethesda socket connected on this PID (the client opens several).
	/// <see cref="BethesdaSocket"/> always holds the most recent one, so existing
	/// singular-socket send paths keep working; the fan-out sites use <see cref="BethesdaSockets"/>
	/// so server pushes reach the socket the client is actually listening on.
	/// </summary>
	public void AddBethesdaSocket(Stream socket)
	{
		if (socket is null)
		{
			return;
		}

		lock (bethesdaSocketsLock)
		{
			// A socket already tracked is not added again, but it still becomes the current one.
			if (!bethesdaSockets.Contains(socket))
			{
				bethesdaSockets.Add(socket);
			}
			BethesdaSocket = socket;
		}
	}

	/// <summary>
	/// Forget a Bethesda socket once its connector has disconnected, so dead sockets stop
	/// accumulating in <see cref="bethesdaSockets"/> and so
	/// <see cref="BethesdaSocket"/> falls back to a socket that is still open.
	/// </summary>
	public void RemoveBethesdaSocket(Stream socket)
	{
		if (socket is null)
		{
			return;
		}

		lock (bethesdaSocketsLock)
		{
			bethesdaSockets.Remove(socket);
			if (ReferenceEquals(BethesdaSocket, socket))
			{
				// This falls back to the most recently added remaining socket, or null when none
				// remain.
				BethesdaSocket = bethesdaSockets.LastOrDefault();
			}
		}
	}

	/// <summary>
	/// Snapshot of every Bethesda socket currently connected on this PID. Server pushes must
	/// go to all of them, since the client does not listen for them on every socket.
	/// </summary>
	public Stream[] BethesdaSockets
	{
		get
		{
			lock (bethesdaSocketsLock)
			{
				// A copy is returned so callers can iterate without holding the lock.
				return bethesdaSockets.ToArray();
			}
		}
	}

	public void SetGameLink(WorldStateService worldState, EndPoint sender, ushort clientId, bool skipTick = false)
	{
		// A relink from another client only tears down the old link and returns. This call does
		// not link, so the client must retry. The same client is a no-op.
		if (ActorIsActive)
		{
			if (ClientId != clientId)
			{
				// A different client is linking the same account while the old link is still
				// active. The old link belongs to a dead client, so tear it down and let the
				// retry connect.
				Logging.Write(Server76.Logic.Common.LogLevel.Error, "Re-link for account {0} ({1}) from client {2} while client {3} is still active - dropping the stale link; the retry will connect.", AccountInfo?.Id, AccountInfo?.Username, clientId, ClientId);
				Disconnect(immediate: false, reason: "relink");
			}
			else
			{
				Logging.Write(Server76.Logic.Common.LogLevel.Information, "Duplicate game-link token for client {0}; already linked.", clientId);
			}
			return;
		}

		try
		{
			ClientIsActive = true;

			this.worldState = worldState;
			worldStateData = worldState?.SenderService;
			// This re-arms a session that an earlier Disconnect marked. Otherwise the new loops
			// would exit straight away.
			Interlocked.Exchange(ref disconnected, 0);
			HasReceivedClientMotion = false;
			LastIncomingUtc = DateTime.UtcNow;
			lastSilenceWarnUtc = DateTime.MinValue;

			// The old ClientId is unmapped here because it is overwritten a few lines below.
			if (worldState is not null && ClientId != 0 && ClientId != clientId)
			{
				// Session starts before the client link callback provides the actual gameplay id;
				// unmap that placeholder when the first real link call upgrades the session key.
				worldState.ActorManager.UnmapClientId(ClientId);
			}

			// Each link gets a new processor, and the packets a previous link left queued or in the
			// drain are dropped, so that link's sequence, ack and baseline state is not reused.
			lock (incomingMessagePackets)
			{
				incomingMessagePackets.Clear();
				incomingDrainOffset = incomingDrain.Count;
			}
			Processor = new SequenceProcessor(clientId, true);
			Processor.Reset();
			NetworkID = BitConverter.GetBytes(clientId).ToHex(false);
			ClientId = clientId;

			// This must follow the worldState assignment above. With no world state, PeerIndex
			// keeps its old value.
			SetPeer();

			UDPEndPoint = sender;
			if (worldState is null)
			{
				// No WorldStateService: client/peer state stays set, but there is no world
				// service to create the actor with.
				return;
			}

			// The actor must exist before LoadPeerActor, which dereferences it.
			ActiveActor = new Actor(worldState.PoolService.GetFreeID(PoolTypes.ENTITY), 7, this);
			if (Server76.Logic.Common.Settings.Instance.GodMode)
			{
				ActiveActor.GodMode = true;
			}

			TimePlayed = 0;
			LobbyId = 0;
			Logging.Write(Server76.Logic.Common.LogLevel.Information, "Creating link for {0} to clientId {1}, session {2}, peer {3}", sender.ToString(), clientId, SessionId, PeerIndex);
			LoadPeerActor();
			worldState.AddToActivePeers(this);

			// Per-peer 1Hz stats tick on its own timer.
			bpsTimer = new System.Threading.Timer(_ => Tick(), null, 0, 1000);

			// This is set only after every step above succeeded, so a failed setup never makes a
			// later relink look like a duplicate. It is set before the loops start, so the timeout
			// check treats the peer as linked.
			ActorIsActive = true;

			StartPeerLoops();
		}
		catch (Exception e)
		{
			Logging.Write(Server76.Logic.Common.LogLevel.Error, "Error during SetGameLink for client {0}, error {1}", clientId, e);
			// There is no recoverable path half-way through character activation, so fully
			// tear the session down. Disconnect() and its post disconnect path both tolerate
			// the nulls left behind by the failed setup.
			ActorIsActive = false;
			Disconnect(immediate: true, reason: "logout");
		}
	}

	private void LoadPeerActor()
	{
		// Values stored by a previous link on this session must not carry over.
		ModValues.Clear();

		ActiveActor.SetDefaultsForActor(this, WorldStateService.Appalachia, FormIDRemapper.FormIndexLists.RaceList.human, true, 150, 1, FormIDRemapper.FormIndexLists.NPCs.MaleRobot, 0);
		worldState.PerkHandler.GrantPlayerBasePerks(ActiveActor);
		// A default loadout is applied below both for a character in creation and for one with no
		// saved data.
		bool saveNewChar = ActiveActor.IsInCharGen;
		if (!ActiveActor.IsInCharGen)
		{
			// Load the character's stored data from the save tables. If none exists
			// (a fresh account or a new character) fall through to character creation.
			if (!worldState.SaveService.LoadPlayer(this, ActiveActor, worldState.WorldType == WorldTypes.NuclearWinter))
			{
				saveNewChar = true;
				// PlayerSession must already be set (via SetPlayerSession or
				// GetNewCharacterSession). A null one throws here, and SetGameLink then tears the
				// session down.
				if (!PlayerSession.IsComplete)
				{
					ActiveActor.IsInCharGen = true;
					PlayerSession.IsComplete = true;
				}
			}
		}
		else
		{
			ActiveActor.IsInCharGen = true;
			// Brand-new character: mark its record complete up front.
			PlayerSession.IsComplete = true;
		}

		if (saveNewChar)
		{
			ActiveActor.GetLoadout(FormIDRemapper.FormIndexLists.NPCs.MaleRobot, 0);
		}

		if (worldState.WorldType != WorldTypes.NuclearWinter)
		{
			MtxConsumables.DeliverOnJoin(this, false);
		}
		// Register the character's learned recipes with the crafting bookkeeping.
		worldState.Inventories.LearnRecipesFromInventory(ActiveActor);
		ActiveActor?.UpdateComponent<PlayerPrivateCoreSnapshotComponent>((item) =>
		{
			item.CalculatedServerFPS = (byte)Server76.Logic.Common.Settings.Instance.SnapshotRate;
			item.ServerTimeMS = worldState.Timestamp;
			item.CachedWorldspaceID = ActiveActor.LocationId;
		});

		ActiveActor?.UpdateComponent<PlayerCoreSnapshotComponent>((item) =>
		{
			item.LastMoveCampTimestamp = worldState.Timestamp;
		});
	}

	public void SetPeer()
	{
		if (worldState is null)
		{
			return;
		}

		// The index is one above the pool id, so a linked peer never has index 0. PostDisconnect2
		// resets it to 0.
		PeerIndex = worldState.PoolService.GetFreeID(PoolTypes.PEER) + 1;
	}

	/// <summary>
	/// Start this peer's own processing threads: one for the network tick (process inbound
	/// UDP, then send outbound UDP) and one for the world-state tick. Each runs its own clock,
	/// sleeping for whatever's left of the configured per-tick interval and yielding when a
	/// tick overruns it.
	/// </summary>
	private void StartPeerLoops()
	{
		sessionRunning = true;
		netThread = new Thread(() => RunPeerLoop(NetSendReceiveTick, "net")) { IsBackground = true, Name = $"PeerNet-{PeerIndex}" };
		worldThread = new Thread(() => RunPeerLoop(WorldStateTick, "world")) { IsBackground = true, Name = $"PeerWorld-{PeerIndex}" };
		netThread.Start();
		worldThread.Start();
	}

	private void RunPeerLoop(Action tick, string name)
	{
		var stopwatch = new Stopwatch();
		// Watchdog: log any single tick that takes longer than the per-tick budget, at most
		// once a second so log volume stays bounded.
		DateTime lastOverrunLog = DateTime.MinValue;
		// The loop ends when DisposeTimers clears sessionRunning or when Disconnect marks the
		// session.
		while (sessionRunning && !IsDisconnected)
		{
			// The interval is recomputed every pass, so a SnapshotRate change applies live. At
			// rate 30 it is 33 ms after truncation. Rates above 1000 give the 1 ms floor.
			int intervalMs = Math.Max(1, (int)(1000f / Math.Max(1, Server76.Logic.Common.Settings.Instance.SnapshotRate)));
			stopwatch.Restart();

			try
			{
				tick();
			}
			catch (Exception e)
			{
				Logging.Write(Server76.Logic.Common.LogLevel.Error, "Error in peer {0} {1} loop: {2}", PeerIndex, name, e);
			}

			int remainingMs = intervalMs - (int)stopwatch.ElapsedMilliseconds;
			if (remainingMs > 0)
			{
				// A bare Thread.Sleep here rounds the tick up to the scheduler tick (~15.6 ms),
				// so the loop would not run at the configured SnapshotRate.
				PrecisionSleep.Sleep(remainingMs);
			}
			else
			{
				// Tick overran - yield to other work instead of tight-looping, and surface it.
				if ((DateTime.UtcNow - lastOverrunLog).TotalSeconds >= 1)
				{
					Logging.Write(Server76.Logic.Common.LogLevel.Error, "Peer {0} {1} tick overran: {2}ms (budget {3}ms)", PeerIndex, name, stopwatch.ElapsedMilliseconds, intervalMs);
					lastOverrunLog = DateTime.UtcNow;
				}
				Thread.Yield();
			}
		}
	}

	/// <summary>
	/// One reliable-UDP service pass, driven by this peer's network thread: consume
	/// inbound encapsulated-UDP fragments (<see cref="ProcessIncomingPackets"/>), then send
	/// this peer's outgoing packet (<see cref="ProcessOutgoingPackets"/>). Incoming and
	/// outgoing work are timed separately.
	/// </summary>
	public void NetSendReceiveTick()
	{
		// If a tick is still running, this call is skipped. The finally block always clears the
		// flag, including on early returns, and PostDisconnect2 waits on it.
		if (Interlocked.CompareExchange(ref processingNetworkTick, 1, 0) != 0)
		{
			return;
		}

		Stopwatch watch = Stopwatch.StartNew();
		try
		{
			if (IsDisconnected)
			{
				return;
			}

			// Reaper first: a peer whose client has gone silent is finished before this tick
			// spends any time reading or sending for it.
			if (CheckPeerTimeout())
			{
				return;
			}

			TimeSpan t0 = watch.Elapsed;
			ProcessIncomingPackets();
			TimeSpan t1 = watch.Elapsed;
			IncomingMs = MathF.Round((float)(t1 - t0).TotalMilliseconds, 1);
			ProcessOutgoingPackets();
			OutgoingMs = MathF.Round((float)(watch.Elapsed - t1).TotalMilliseconds, 1);
		}
		catch (Exception e)
		{
			Logging.Write(Server76.Logic.Common.LogLevel.Error, "Error during NetSendReceiveTick for peer {0}, acct {1}, error {2}", PeerIndex, AccountInfo.Id, e);
		}
		finally
		{
			watch.Stop();
			Latency = MathF.Round((float)watch.Elapsed.TotalMilliseconds, 1);
			Interlocked.Increment(ref networkTicks);
			// This timestamp feeds NetworkIdleMs.
			Interlocked.Exchange(ref lastNetworkCompleted, Stopwatch.GetTimestamp());
			Volatile.Write(ref processingNetworkTick, 0);
		}
	}

	/// <summary>
	/// Detect a dead client and finish its session so the slot is released.
	///
	/// The encapsulated UDP protocol never signals a disconnect to the server, so a client
	/// that sent nothing for longer than the configured timeout is reaped here.
	///
	/// Only a linked client (ActorIsActive) can time out; a client still mid-handshake is
	/// left alone so slow logins are never cut off.
	///
	/// Returns true when this call finished the session - the caller bails out of its tick
	/// instead of processing a peer that is already tearing down.
	/// </summary>
	private bool CheckPeerTimeout()
	{
		int timeout = Server76.Logic.Common.Settings.Instance.PeerTimeoutSeconds;
		if (timeout <= 0)
		{
			return false;
		}

		// NPC/override activations ride a bare Actor on ClientId 0 - there is no client to time out.
		if (ClientId == 0 || !ActorIsActive || ActiveActor?.IsAI == true)
		{
			return false;
		}

		DateTime now = DateTime.UtcNow;
		// SetGameLink resets LastIncomingUtc, so a fresh link starts with a zero silence count.
		double silent = (now - LastIncomingUtc).TotalSeconds;
		if (silent < timeout)
		{
			return false;
		}

		// Rate-limit the warning.
		if ((now - lastSilenceWarnUtc).TotalSeconds >= timeout)
		{
			lastSilenceWarnUtc = now;
			Logging.Write(Server76.Logic.Common.LogLevel.Error,
				"Peer {0} (client {1}, actor {2}, acct {3}) sent nothing for {4:0}s (timeout {5}s) - reaping session",
				PeerIndex, ClientId, ActiveActor?.EntityId.ToHex(), AccountInfo?.Id, silent, timeout);
		}

		// A non-immediate disconnect runs PostDisconnect 5 s later through the world timer
		// service.
		Disconnect(immediate: false, reason: "timeout");
		return true;
	}

	/// <summary>
	/// World-state pass, driven by this peer's own world-state thread: hands this peer to
	/// <c>WorldStateSenderService.Process</c>.
	/// </summary>
	public void WorldStateTick()
	{
		if (Interlocked.CompareExchange(ref processingWorldTick, 1, 0) != 0)
		{
			return;
		}

		Stopwatch watch = Stopwatch.StartNew();
		try
		{
			if (IsDisconnected)
			{
				return;
			}

			worldStateData.Process(this);
		}
		catch (Exception e)
		{
			Logging.Write(Server76.Logic.Common.LogLevel.Error, "Error during WorldStateTick for peer {0}, acct {1}, error {2}", PeerIndex, AccountInfo.Id, e);
		}
		finally
		{
			watch.Stop();
			WorldStateMs = MathF.Round((float)watch.Elapsed.TotalMilliseconds, 1);
			Interlocked.Increment(ref worldTicks);
			Interlocked.Exchange(ref lastWorldCompleted, Stopwatch.GetTimestamp());
			Volatile.Write(ref processingWorldTick, 0);
		}
	}

	/// <summary>
	/// Queue a component for this client's next outgoing snapshot, keyed by
	/// (entityId, componentId) so a newer part supersedes a stale one.
	/// </summary>
	public void Queue(EncapsulatedComponent encapsulatedComponent)
	{
		// NPC/override activations carry a bare Actor and no client link; queueing a component
		// for one of them does nothing, so drop it up front.
		if (ActiveActor?.IsAI == true)
		{
			return;
		}

		// ClientId 0 means there is no client link, so the component is dropped.
		if (encapsulatedComponent?.Header is null || ClientId == 0)
		{
			return;
		}

		// Hold back the player's own motion component until the client has sent its first motion.
		if (!HasReceivedClientMotion && ActiveActor is not null && encapsulatedComponent.Header.EntityId == ActiveActor.EntityId && encapsulatedComponent.Header.ComponentId == (uint)ComponentType.RemoteServerActorMotionComponent)
		{
			return;
		}

		QueuedComponents.Enqueue(encapsulatedComponent.Header.EntityId, encapsulatedComponent.Header.ComponentId, encapsulatedComponent);
	}

	public override int GetHashCode()
	{
		return HashCode.Combine(AccountInfo.Id, PeerIndex, ClientId);
	}

	public void Queue(EncapsulatedMessage encapsulatedMessage)
	{
		if (ActiveActor?.IsAI == true)
		{
			return;
		}

		if (encapsulatedMessage is null || ClientId == 0)
		{
			return;
		}

		try
		{
			QueuedMessages.Enqueue(encapsulatedMessage);
		}
		catch (Exception e)
		{
			Logging.Write(Server76.Logic.Common.LogLevel.Error, "Error during Queue Msg: {0}", e);
		}
	}

	public void SetPlayerSession(PlayerSession playerData)
	{
		if (playerData is not null)
		{
			Logging.Write(Server76.Logic.Common.LogLevel.Information, "Setting current player session data to {0}", Server76.Logic.Common.ObjectToString.ToString(playerData));

			PlayerSession = playerData;
		}
	}

	/// <summary>
	/// Drop this session's record reference if it points at the deleted character, forcing
	/// GetNewCharacterSession() to resolve (or create) a record on the next connect instead of
	/// resurrecting the deleted one. Only clears when the ids match.
	/// </summary>
	public void ClearDeletedCharacter(uint playerId)
	{
		if (PlayerSession?.Id == playerId)
		{
			PlayerSession = null;
		}
	}

	public string GetRequestToken()
	{
		RequestId = Guid.NewGuid().ToString();
		Logging.Write(Server76.Logic.Common.LogLevel.Information, "Client {0} has server request token {1}", ClientId, RequestId);
		return RequestId;
	}

	public string LoginTicket()
	{
		// The ticket ends in this session's secret, which the UDP token must carry to link to it.
		return $"Server76Ticket#{AccountInfo?.Id}:{PlayerSession?.Id}#{TicketSecret}";
	}

	/// <summary>Incoming fragments not yet handed to the protocol.</summary>
	public int IncomingBacklog
	{
		get
		{
			lock (incomingMessagePackets)
			{
				// This counts fragments still waiting for a swap plus those left unprocessed in
				// the current drain batch.
				return incomingMessagePackets.Count + Math.Max(0, incomingDrain.Count - incomingDrainOffset);
			}
		}
	}

	// Cap each fragment-processing tick at a quarter of the snapshot interval so a backlog cannot eat the frame budget.
	public void ProcessIncomingPackets()
	{
		// Hand at most this many fragments to the protocol per tick; the rest stay in the
		// drain for the next tick.
		const int IncomingMaxPackets = 64;

		// Snapshot the pending packets while holding the lock, so the peer's UDP receive
		// thread is not blocked while the batch is processed.
		List<MessagePacket> drain = incomingDrain;
		// A new batch is taken only once the previous one is fully handed over. Fragments deferred
		// by the caps stay at incomingDrainOffset and are not re-read or re-sorted.
		if (incomingDrainOffset >= drain.Count)
		{
			lock (incomingMessagePackets)
			{
				if (incomingMessagePackets.Count == 0)
				{
					return;
				}

				// drain is the same list as incomingDrain, so this clears and refills the kept
				// buffer instead of allocating a new one each tick.
				drain.Clear();
				drain.AddRange(incomingMessagePackets);
				incomingMessagePackets.Clear();
			}

			// Put the batch into sequence order; a batch that spans the byte wrap seam sorts
			// with the wrap applied.
			if (drain.Count > 1)
			{
				MessagePacket first = drain[0];
				byte min = first.SequenceNumber;
				byte max = min;
				for (int i = 1; i < drain.Count; i++)
				{
					byte s = drain[i].SequenceNumber;
					if (s < min) { min = s; }
					if (s > max) { max = s; }
				}

				// Wrap-straddling batch: range > 128 means both the 0x00 and 0xFF regions are present.
				drain.Sort(max - min > 128 ? OrderWrap : OrderNoWrap);
			}

			incomingDrainOffset = 0;
		}

		long start = Stopwatch.GetTimestamp();
		// With SnapshotRate 20 the budget is 1000 / 20 / 4 = 12.5 ms. With a rate of 500 it would
		// be 0.5 ms, which is raised to the 1 ms floor.
		double budgetMs = Math.Max(1d, 1000d / Math.Max(1, Server76.Logic.Common.Settings.Instance.SnapshotRate) / 4); // quarter of the snapshot interval
		int processed = 0;
		// The loop stops at 64 fragments, when the event service has 4096 or more pending events,
		// or when the time budget runs out. The budget is checked after each fragment, so at least
		// one fragment is handed over whenever the other caps allow.
		while (incomingDrainOffset < drain.Count && processed++ < IncomingMaxPackets && (worldState?.EventService?.PendingCount ?? 0) < 4096)
		{
			OnPacketMessage(drain[incomingDrainOffset++]);
			if (Stopwatch.GetElapsedTime(start).TotalMilliseconds >= budgetMs)
			{
				break;
			}
		}
	}

	/// <summary>The client's own measured network tick rate, averaged over its reported log streams. 0 when unknown.</summary>
	private int GetClientNetworkTps()
	{
		List<ClientRealtimeMetricsComponent.ClientMetric> cm = LastClientMetrics?.ClientMetrics;
		if (cm is null || cm.Count == 0)
		{
			return 0;
		}

		int sum = 0;
		int counted = 0;
		foreach (var m in cm)
		{
			if (m.NetworkTPS > 0)
			{
				sum += m.NetworkTPS;
				counted++;
			}
		}

		return counted > 0 ? sum / counted : 0;
	}

	/// <summary>
	/// Returns the snapshot interval multiplier (1 = every tick).
	/// </summary>
	private int GetThrottleInterval()
	{
		// The result is stored back, so the ramp moves at most one step per network tick.
		return throttleLevel = RampThrottle(throttleLevel, (int)ThrottleSpeed, PingMs, BPSRate);
	}

	/// <summary>
	/// The throttle ramp, kept pure so it can be tested. mode is a ThrottleType flag field;
	/// bit 1 gauges ping and bit 2 gauges volume. The level rises while any enabled gauge is
	/// over its high threshold and drops by one while every enabled gauge is inside its OK
	/// band. mode 0 disables throttling and holds the level at 1.
	/// </summary>
	public static int RampThrottle(int level, int mode, float pingMs, int bps)
	{
		if (mode == 0)
		{
			return 1;
		}

		// The high test looks at each enabled gauge on its own. Ping has a hold band between 120
		// and 250 ms where the level neither rises nor falls. Volume uses one threshold for both
		// tests, so it alone never holds the level.
		bool high = ((mode & 1) != 0 && pingMs > ThrottleRttHighMs)
			|| ((mode & 2) != 0 && bps > ThrottleBpsHighBytes);
		bool ok = ((mode & 1) == 0 || pingMs <= ThrottleRttOkMs)
			&& ((mode & 2) == 0 || bps <= ThrottleBpsHighBytes);

		if (high)
		{
			// For example, with mode 3 and a ping of 300 ms, level 4 becomes 5. It never goes
			// above 8.
			return Math.Min(level + 1, ThrottleMaxLevel);
		}

		if (ok)
		{
			// For example, with a ping of 100 ms and 20000 bytes, level 4 becomes 3. It never
			// drops below 1. A mode with neither bit 1 nor bit 2 set always counts as ok and ramps
			// down to 1.
			return Math.Max(level - 1, 1);
		}

		return level;
	}

	public void ProcessOutgoingPackets()
	{
		int interval = GetThrottleInterval();
		// With an interval of 4, components go out on ticks 0, 4, 8 and so on. ActiveActor must be
		// non-null here.
		bool sendComponents = (componentSendTick++ % (uint)interval == 0) && !ActiveActor.PauseDirtyComponentSending;

		// Reliables ride every packet, so the client's own congestion drives how many go out per packet.
		(int rBytes, int rMsgs) = GetReliableBudget();
		Logging.Write(Server76.Logic.Common.LogLevel.Debug, "Creating packets for {0} - {1} RMSGs, {2} comps - Throttle {3}, RBudget {4}b/{5}msg, CompTick {6} (every {7}, clientTPS {8})",
			ClientId, QueuedMessages.Count, QueuedComponents.Count, ThrottleSpeed, rBytes, rMsgs, sendComponents, interval, GetClientNetworkTps());

		// ThrottleSpeed only affects the component interval above. The processor is always given
		// ThrottleType.None.
		foreach (MessagePacket packet in Processor.GetMessagePacket(QueuedMessages, sendComponents ? QueuedComponents : null, worldState.Timestamp, ClientId, ThrottleType.None, rBytes, rMsgs))
		{
			worldState.UDP.Send(this, packet.ToBytes(), out ushort sentBytes);
			Interlocked.Add(ref currentBytes, sentBytes);
			Interlocked.Increment(ref currentPacketCount);
		}

		// Keep sending reliable work that is still unsent, up to the configured cap per tick.
		int spin = 0;
		// Extra passes are bounded by RMSGSlotSize and stop at the first pass that emits no
		// packet, so unsent work that yields nothing cannot spin the loop.
		while (spin++ < Server76.Logic.Common.Settings.Instance.RMSGSlotSize)
		{
			if (!Processor.HasUnsentReliableWork(QueuedMessages))
			{
				break;
			}

			bool anySent = false;
			foreach (MessagePacket packet in Processor.GetMessagePacket(QueuedMessages, null, worldState.Timestamp, ClientId, ThrottleType.None, rBytes, rMsgs))
			{
				worldState.UDP.Send(this, packet.ToBytes(), out ushort sentBytes);
				Interlocked.Add(ref currentBytes, sentBytes);
				Interlocked.Increment(ref currentPacketCount);
				anySent = true;
			}

			if (!anySent)
			{
				break;
			}
		}
	}

	/// <summary>
	/// Queues a message for this client's next outgoing packet.
	/// </summary>
	public void SendDirect(BaseGameNetworkMessage message)
	{
		Queue(new EncapsulatedMessage(message, ClientId));
	}

	public void SetActiveActor(Actor actor)
	{
		Logging.Write(Server76.Logic.Common.LogLevel.Information, "Assigning actor {0} to session id {1}", actor.EntityId.ToHex(), SessionId);
		ActiveActor = actor;
		HasReceivedClientMotion = false;
	}

	public void MarkClientMotionReceived()
	{
		HasReceivedClientMotion = true;
	}

	/// <summary>
	/// Snapshot of the player's current world position and rotation.
	/// </summary>
	public (uint LocationId, Vector3 Position, Vector3 Rotation) GetCurrentLocationInfo()
	{
		if (ActiveActor is null)
		{
			return (0, Vector3.Zero, Vector3.Zero);
		}

		return (ActiveActor.LocationId, ActiveActor.Position, ActiveActor.Rotation);
	}

	/// <summary>Record that this peer's client just sent something - feeds the idle watchdog.</summary>
	public void MarkIncomingActivity()
	{
		LastIncomingUtc = DateTime.UtcNow;
	}

	/// <summary>Thread-safe enqueue for the per-peer packet drain (called from the peer's UDP receive loop).</summary>
	public void ProcessIncoming(MessagePacket packetMessage)
	{
		// Intake cap: a fragment flood must not grow this queue without bound between ticks.
		// Dropped fragments are handled the same as wire loss.
		lock (incomingMessagePackets)
		{
			// Fragments beyond 4096 are dropped. The activity time is still refreshed, so even a
			// dropped fragment keeps the idle watchdog from reaping the peer.
			if (incomingMessagePackets.Count < 4096)
			{
				incomingMessagePackets.Add(packetMessage);
			}
			LastIncomingUtc = DateTime.UtcNow;
		}
	}

	public void Disconnect(bool immediate = false, string reason = "logout")
	{
		// Idempotent + thread safe: several services and the idle watchdog can all call this
		// for the same session.
		if (Interlocked.Exchange(ref disconnected, 1) != 0)
		{
			return;
		}

		Logging.Write(Server76.Logic.Common.LogLevel.Information, "Client {0} [{1}] has disconnected from gameserver ({2})", ClientId, ActiveActor?.EntityId.ToHex(), reason);

		// Release any launcher access this session was granted.
		ServerAccessControl.Revoke(LauncherSessionId);
		LauncherSessionId = null;

		if (ActiveActor is not null)
		{
			// Order matters: disconnect event, leave script, save, secondary-node save, and only
			// then actor deletion, so every step before deletion still sees the actor's state.
			worldState?.EventService?.OnClientDisconnect(this, immediate);

			// Script players.onLeave - before the save, while the actor still carries its state.
			if (worldState?.Mods?.Events.HasHandlers("playerLeave") == true)
			{
				worldState.Mods.Events.Raise("playerLeave", new ModSupport.PlayerLeaveEvent(this, reason));
			}
		}

		// persist the departed player to the db
		if (ActiveActor is not null)
		{
			worldState?.SaveAllPlayers(ActiveActor, false, true);
		}

		if (Server76.Logic.Common.Settings.Instance.SecondaryNode is not null)
		{
			ServiceHost.GetService<NodeSessionService>(true, false).QueueSave(this, true);
		}

		// remove the player actor from the world
		ActiveActor?.Delete();
		if (ActiveActor is not null)
		{
			worldState?.DeleteEntityFromPeerBase(ActiveActor.EntityId);
		}

		// Give the client a moment before tearing the session down; an immediate disconnect
		// tears it down now.
		if (!immediate)
		{
			worldState?.TimerService.CreateTimer(5, _ =>
			{
				PostDisconnect();
			});
		}
		else
		{
			PostDisconnect();
		}
	}

	/// <summary>
	/// Best-effort final "your connection is closed" datagram on the gameplay socket,
	/// so the client stops retransmitting at a peer that is going away. NPC/override
	/// activations carry the bare Actor on ClientId 0 - no UDP session - and are skipped.
	/// The packet is not acknowledged, so it is sent several times to cover datagram loss.
	/// </summary>
	public void SendConnectionClosed(byte reason = 0x0B, int copies = 3)
	{
		if (ActiveActor?.IsAI == true || ClientId == 0 || UDPEndPoint is null || worldState?.UDP is null)
		{
			return;
		}

		// The datagram is built once and the same bytes are sent for every copy.
		byte[] bytes = Server76.Logic.Data.UDPPacketTypes.Token.CreateConnectionClosed(ClientId, reason).ToBytes();
		for (int i = 0; i < copies; i++)
		{
			try
			{
				// If one send throws, the remaining copies are skipped.
				worldState.UDP.Send(this, bytes, out _);
			}
			catch (Exception e)
			{
				Logging.Write(Server76.Logic.Common.LogLevel.Information, "Could not send connection-closed to client {0}: {1}", ClientId, e.Message);
				return;
			}
		}

		Logging.Write(Server76.Logic.Common.LogLevel.Information, "Sent connection-closed (reason 0x{0:X2}) to client {1}", reason, ClientId);
	}

	private void PostDisconnect()
	{
		// Stop this peer's own processing loops and timer before tearing anything down.
		DisposeTimers();

		try
		{
			if (ActiveActor is not null && !ActiveActor.IsAI && PlayerSession is not null
				&& worldState?.WorldType == WorldTypes.NuclearWinter)
			{
				// Save the Nuclear Winter state while the actor still holds it.
				worldState.SaveService?.SaveBabylonState(this);
			}
		}
		catch (Exception e)
		{
			Logging.Write(Server76.Logic.Common.LogLevel.Error,
				"Nuclear Winter save on disconnect failed for account {0}: {1}", AccountInfo?.Id, e.Message);
		}

		// Stop observer seats driven by this peer.
		worldState?.QueueService.Unregister(this);

		// Drop any outbound data the server still had buffered for this peer.
		QueuedMessages = new();
		QueuedComponents.Clear();

		// Finish the cleanup once the client has had a moment to drain.
		worldState?.TimerService.CreateTimer(0.5, _ =>
		{
			PostDisconnect2();
		});

		// Remove the account's session later, if it is still disconnected by then.
		worldState?.TimerService.CreateTimer(60d, _ =>
		{
			Server76.Logic.Services.ServiceHost.GetService<Server76.Logic.Services.ServiceClasses.AccountService>(false, true)?.RemoveIfStillDisconnected(this);
		});
	}

	private void PostDisconnect2()
	{
		// A tick still running on this peer's threads must finish first.
		if (ProcessingNetworkTick || ProcessingWorldTick)
		{
			worldState?.TimerService.CreateTimer(0.5, _ =>
			{
				PostDisconnect2();
			});
			return;
		}

		uint entityId = 0;
		// PeerIndex and the entity id are captured now because both fields are cleared below,
		// before the 20 s release timer runs.
		uint currentPeer = PeerIndex;
		if (ActiveActor is not null)
		{
			entityId = ActiveActor.EntityId;
			worldState?.LobbyService.Remove(entityId);
		}

		Logging.Write(Server76.Logic.Common.LogLevel.Information, "Finalizing cleanup of actor {0}/session {1}", ActiveActor?.EntityId.ToHex(), SessionId);
		Processor?.Dispose();
		if (ActiveActor is not null)
		{
			try
			{
				worldState.RemovePeer(entityId);
				worldState.CellManager.ReleasePlayerInstances(entityId);
				// Keep the peer slot and entity id reserved for a while before they can be reused.
				worldState.TimerService.CreateTimer(20d, _ =>
				{
					worldState.PoolService.MarkAvailable(PoolTypes.PEER, currentPeer - 1);
					worldState.PoolService.MarkAvailable(PoolTypes.ENTITY, entityId);
				});
			}
			catch
			{
				// Best effort: the rest of the cleanup still runs.
			}
		}

		// The UDP session is deleted while UDPEndPoint still holds its value, because it is nulled
		// just below.
		worldState.UDP.DeleteSession(UDPEndPoint);
		LobbyId = 0;
		PeerIndex = 0;
		Processor = null;
		ActiveActor = null;
		UDPEndPoint = null;
		ClientId = 0;
		ActorIsActive = false;
	}

	public void Dispose()
	{
		DisposeTimers();
		Processor?.Dispose();
		Processor = null;
		GC.SuppressFinalize(this);
	}

	private void DisposeTimers()
	{
		// Stop this session's processing threads.
		sessionRunning = false;
		// Stop this session's own 1Hz stats tick (see SetGameLink) so its callback never
		// runs again after teardown.
		bpsTimer?.Dispose();
		bpsTimer = null;
	}

	# region Player Record


	public PlayerSession GetNewCharacterSession()
	{
		// Reuse an existing incomplete record for the account if there is one.
		Player incomplete = dataService.QueryOne<Player>(item => item.AccountId == AccountInfo.Id && !item.IsComplete);
		if (incomplete is not null)
		{
			PlayerSession = new PlayerSession(incomplete);
			return PlayerSession;
		}

		// Create one directly, do NOT call AddPlayer() because SetInitialAppearance hasn't happened yet
		Player fresh = new()
		{
			Created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
			Updated = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
			Region = 2,
			OverseerRank = 0,
			Name = AccountInfo.Username,
			IsComplete = false,
			Level = 1,
			AccountId = AccountInfo.Id
		};
		dataService.Add(fresh);
		PlayerSession = new PlayerSession(fresh);
		return PlayerSession;
	}

	void OnPacketMessage(MessagePacket packetMessage)
	{
		// This is recorded before any checks, so it also reflects packets that are then discarded.
		LastPacketSequenceNumber = packetMessage.SequenceNumber;
		Logging.Write(Server76.Logic.Common.LogLevel.Debug, "OnPacketMessage - Sequence: {0}, Session {1}", LastPacketSequenceNumber, packetMessage.Session);
		if (ActiveActor is null || Processor is null)
		{
			// Unlinked or discarded peer: nothing to process.
			Logging.Write(Server76.Logic.Common.LogLevel.Error, "Packet arrived for an unlinked/inactive actor. AccountId {0}, Peer {1}, PlayerId: {2}, Sequence: {3}", AccountInfo?.Id, PeerIndex, PlayerSession?.Id, LastPacketSequenceNumber);
			return;
		}
		(bool completed, Sequence seq) = Processor.ProcessFragment(packetMessage, false, packetMessage.Session, Processor.Counters.ClientReliableMessageSequence + 1);
		if (completed)
		{
			// A completed datagram can still parse to no sequence. Guard before dereferencing.
			if (seq is null)
			{
				Logging.Write(Server76.Logic.Common.LogLevel.Error, "Processed fragment returned NULL for packet {0}, {1}", packetMessage.Session, packetMessage.SequenceNumber);
				return;
			}

			Logging.Write(Server76.Logic.Common.LogLevel.Debug, "Fragments processed - Frame {0} LastAck {1} BaseSeq {2} MessageSeq {3}", seq.ServerFrame, seq.LastAck, seq.BaseSequence, seq.MessageSequence);
			if (seq.ProcessedProperly)
			{
				Logging.Write(Server76.Logic.Common.LogLevel.Debug, "Incoming Seq Info:\nBaseSeq: {0}\nDelta: {1}\nLastAck: {2}\nAckTable Current {3}", seq.BaseSequence, seq.DeltaSequence, seq.LastAck, seq.AckBits);

				// Apply the acks the client reported for our outgoing snapshots.
				Processor.SendFromPrev.SetAck(seq.LastAck, seq.AckBits);

				// While the stored frame is uint.MaxValue, every incoming frame is accepted.
				if (seq.ServerFrame < Processor.Counters.ClientServerFrame && Processor.Counters.ClientServerFrame != uint.MaxValue)
				{
					Logging.Write(Server76.Logic.Common.LogLevel.Information, "Old server frame received {0} vs current {1}", seq.ServerFrame, Processor.Counters.ClientServerFrame);
					return;
				}

				// The frame counter advances before any message is dispatched.
				Processor.Counters.ClientServerFrame = seq.ServerFrame;

				// parse messages
				if (seq.Messages is not null && seq.Messages.Count > 0)
				{
					// push each message to the event system
					foreach (var message in seq.Messages)
					{
						try
						{
							worldState.EventService.OnReceive<BaseGameNetworkMessage>(this, message);
						}
						catch (Exception e)
						{
							// A failing message must not stop the messages queued after it.
							Logging.Write(Server76.Logic.Common.LogLevel.Error, "Error during message onReceive event - last comp {0}, error {1}", message, e);
						}
					}
				}

				// The client sends messages reliably (for the most part) and sends back that sequence to indicate it has been received AND processed
				if (Processor.Counters.ClientReliableMessageSequence < seq.MessageSequence)
				{
					Processor.Counters.ClientReliableMessageSequence = seq.MessageSequence;
				}

				// Messages from this sequence have already been dispatched by this point. An old
				// delta only skips the component part.
				if (seq.DeltaSequence < Processor.RecvFromPrev.DeltaSequence)
				{
					Logging.Write(Server76.Logic.Common.LogLevel.Debug, "Old delta sequence received {0} vs current {1}", seq.DeltaSequence, Processor.RecvFromPrev.DeltaSequence);
					return;
				}

				// Register the delta in the client's receive ring and promote it against the
				// client's base sequence.
				Processor.RecvFromPrev.RegisterReceived(seq.DeltaSequence);
				// The delta is registered before it is promoted against the base.
				Processor.RecvFromPrev.Promote(seq.BaseSequence, seq.DeltaSequence, false);

				if (seq.ComponentCount > 0)
				{
					foreach ((ComponentHeader header, byte[] data) in ComponentTransformer.ParseComponent(seq.ComponentData, seq.ComponentCount))
					{
						Server76.Logic.Data.Snapshots.Component cd = Processor.RecvFromPrev.CreateDirtyComponent(data, seq.DeltaSequence, seq.BaseSequence, header, false);
						if (cd is not null)
						{
							worldState.EventService.OnReceive<Server76.Logic.Data.Snapshots.Component>(this, cd);
						}
					}
				}
			}
			else
			{
				Logging.Write(Server76.Logic.Common.LogLevel.Error, "Sequence was not correctly processed:\r\n{0}", seq);
			}
		}
	}

	public void SendConnect()
	{
		// Tell the client the gameplay link is established so it proceeds past
		// "WAITING FOR SERVER CONNECTION".
		Queue(new EncapsulatedMessage(MessageTransformer.New<ConnectClientMsg>(), ClientId));

		// A character still in character creation does not get the chargen-complete event.
		if (ActiveActor?.IsInCharGen != true)
		{
			Queue(new EncapsulatedMessage(MessageTransformer.New<ChargenCompleteEventMsg>(), ClientId));
		}
	}

	public void SetAvatar(uint avatarId)
	{
		AvatarId = avatarId;
	}

	public void SetLanguage(string language)
	{
		Language = language;
	}

	public void SetLobby(ulong lobbyId)
	{
		LobbyId = lobbyId;
	}

	public void SetToken(string token)
	{
		Token = token;
	}

	public void SetClientID(string client_id)
	{
		LoginClientId = client_id;
	}

	public override string ToString()
	{
		return $"AccountSession: " +
			$" Client: {ClientId}" +
			$" Session: {SessionId}" +
			$" Entity: {ActiveActor?.EntityId.ToHex()}" +
			$" AccountId: {AccountInfo.Id}" +
			$" BUID: {AccountInfo.MasterUidAndBuid}";
	}

	/// <summary>
	/// True when the server has a previously-sent value for this component on
	/// this client.
	/// </summary>
	public bool HasBaseOf(uint entityId, uint componentId)
	{
		if (Processor is null || Processor.SendFromPrev is null)
		{
			return false;
		}
		return Processor.SendFromPrev.HasEntity(entityId, componentId);
	}

	/// <summary>
	/// Entity-level base test: has this peer received any component baseline for the entity?
	/// </summary>
	public bool HasBaseOf(uint entityId)
	{
		if (Processor is null || Processor.SendFromPrev is null)
		{
			return false;
		}
		return Processor.SendFromPrev.HasEntity(entityId);
	}

	/// <summary>
	/// Does this peer hold a pending (sent but not yet established) base for the entity's
	/// component?
	/// </summary>
	public bool HasPendingBaseOf(uint entityId, uint componentId)
	{
		if (Processor is null || Processor.SendFromPrev is null)
		{
			return false;
		}

		return Processor.SendFromPrev.HasPending(entityId, componentId);
	}

	/// <summary>
	/// Does this peer hold any base for the entity's component, pending ones included?
	/// </summary>
	public bool HasBaseOrPendingBaseOf(uint entityId, uint componentId)
	{
		if (Processor is null || Processor.SendFromPrev is null)
		{
			return false;
		}

		return Processor.SendFromPrev.HasBaseOrPending(entityId, componentId);
	}

	public void Tick()
	{
		// Roll the packet and byte counters over once a second. Tick() fires from 1Hz callers only.
		PacketCount = (ushort)Math.Min(ushort.MaxValue, Interlocked.Exchange(ref currentPacketCount, 0));
		Interlocked.Exchange(ref currentBytes, 0);
		// Roll the network- and world-tick counters over the same way.
		NetworkTicksPerSecond = Interlocked.Exchange(ref networkTicks, 0);
		WorldTicksPerSecond = Interlocked.Exchange(ref worldTicks, 0);
	}

	public void ClearBaseOf(uint entityId)
	{
		// Full despawn / reset path: discard everything known about this entity on the
		// client - both inbound (client->server receive ring) and outbound
		// (server->client SendFromPrev base) - so any later sync re-primes
		// it from scratch instead of sending deltas against a destroyed actor.
		Processor.RecvFromPrev.Remove(entityId);
		Processor.SendFromPrev.Remove(entityId);
	}

	public void ClearBaseOf(uint entityId, Data.Snapshots.Structs.ComponentType component)
	{
		// Selective variant for just clearing out a single type of component.
		Processor.RecvFromPrev.Delete(entityId, component);
		Processor.SendFromPrev.Delete(entityId, component);
	}

	public void ClearActor()
	{
		ActiveActor = null;
	}

	public void ClearQueuedMotion()
	{
		// ActiveActor must be non-null.
		ClearQueuedComponents(ActiveActor.EntityId, Data.Snapshots.Structs.ComponentType.RemoteServerActorMotionComponent);
	}

	// Drop this peer's queued outbound components that match entityId AND one of the given
	// component types, so a place/position change doesn't send a stale part of the
	// snapshot.
	public void ClearQueuedComponents(uint entityId, params Data.Snapshots.Structs.ComponentType[] components)
	{
		HashSet<uint> componentIds = [.. components.Select(item => (uint)item)];
		// The key's first item is the entity id. A type matches on its numeric component id.
		QueuedComponents.RemoveWhere(item => item.Key.Item1 == entityId && componentIds.Contains(item.Value.Header.ComponentId));
	}

	public void ClearQueue()
	{
		QueuedComponents.Clear();
	}

	public void SetActive()
	{
		ActorIsActive = true;
	}
	#endregion
}
