using System.Collections.Concurrent;
using System.Diagnostics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.World.Classes;

namespace Server76.Logic.World.Managers;

/// <summary>
/// OnReceive fills exactly one of NetworkMessage or BaseComponent and leaves the other null.
/// </summary>
public readonly struct EventEntry
{
    public AccountSession Session { get; }
    public BaseGameNetworkMessage NetworkMessage { get; }
    public Component BaseComponent { get; }

    public EventEntry(AccountSession session, BaseGameNetworkMessage rMsg, Component baseComponent)
    {
        Session = session;
        NetworkMessage = rMsg;
        BaseComponent = baseComponent;
    }
}

public class EventManager
{
    // --- Callback registries — immutable after Start() (all Subscribe* calls happen
    // during service construction / Start, before the main loop). Read concurrently
    // by: main thread (Invoke via Tick), TCP network thread (OnClientConnect/Disconnect),
    // HTTP thread (OnPlayerDeath for admin kill), background threads (GameSession kick timer).
    // List<T> is not thread-safe, but nothing mutates after Start so concurrent reads are fine.
    private Dictionary<Type, List<Action<AccountSession, BaseGameNetworkMessage>>> callbackDictionaryMessages;
    private Dictionary<Type, List<Action<AccountSession, Component>>> callbackDictionaryComponent;
    private List<Action<AccountSession>> callbackOnConnect;
    private readonly List<Action<Actor, Actor>> callbackOnPlayerDeath;
    private readonly List<Action<Actor, Actor>> callbackOnActorDeath;
    private List<Action<AccountSession, bool>> callbackOnDisconnect;
    private List<Action<(string password, string Name)>> callbackOnCommands;

    // Types excluded from debug logging because they're too spammy.
    private HashSet<uint> ComponentMuteList = null;
    private HashSet<MessageType> MessageMuteList = null;

    // Watchdog: any callback taking longer than this is suspect (main-thread blocker).
    // 50ms gives plenty of headroom; normal handlers finish in microseconds.
    private const double SlowHandlerMs = 50.0;

    // --- Event queue ---
    // TCP network thread enqueues; main thread dequeues + invokes callbacks.
    // Throttled drain caps per-tick callback budget at 1/4 of one snapshot tick
    // (~4ms at 60 TPS) so a burst of events can't stall the tick. Remainder
    // waits for the next tick.
    // Watchdog label strings, precomputed per callback type on first use.
    // Cached by Type to avoid a string allocation per callback invocation. Main thread only.
    private readonly Dictionary<Type, string> watchdogLabels = new();
    /// <summary>
    /// There are many producers. Only Tick dequeues, and Tick runs on the main thread.
    /// </summary>
    private readonly ConcurrentQueue<EventEntry> events = new();

    public EventManager()
    {
        // Key callback type, value list of func callbacks
        callbackDictionaryMessages = new Dictionary<Type, List<Action<AccountSession, BaseGameNetworkMessage>>>();

        // Key callback type, value list of func callbacks
        callbackDictionaryComponent = new Dictionary<Type, List<Action<AccountSession, Component>>>();

        callbackOnConnect = new List<Action<AccountSession>>();
        callbackOnDisconnect = new List<Action<AccountSession, bool>>();
        callbackOnCommands = new List<Action<(string, string)>>();
        callbackOnPlayerDeath = new List<Action<Actor, Actor>>();

        callbackOnActorDeath = new List<Action<Actor, Actor>>();

        ComponentMuteList = new HashSet<uint> { 408, 6, 26, 229, 79, 8 };

        MessageMuteList = new HashSet<MessageType>();
    }

    /// <summary>Queued TCP-thread events waiting for drain on the main thread. Read from HTTP /metrics.</summary>
    public int PendingCount => events.Count;

    /// <summary>
    /// Drains queued TCP events and invokes callbacks. Throttled to a per-tick time
    /// budget so a burst of incoming packets can't stall the main loop; the remainder
    /// stays queued for the next tick. Invocations run on the main thread so callbacks
    /// can safely mutate game state.
    /// </summary>
    public void Tick(float deltaTime)
    {
        long drainStart = Stopwatch.GetTimestamp();
        int drained = 0;

        // Snapshot the queue length at drain start. Callbacks frequently send
        // packets back which triggers OnReceive on the same queue, appending
        // new entries. Process what we know is there NOW; items enqueued
        // during processing land in next tick's drain.
        //
        // Budget is 1/4 of a tick (4ms at 60 TPS), at least 1ms, leaving
        // headroom for other services.
        int drainBudget = events.Count;
        // The budget is a quarter of one snapshot interval, never under 1ms. At SnapshotRate 60 it
        // is 1000 / 60 / 4 ≈ 4.17ms; at 30 it is ≈ 8.33ms; at 300 it is 0.83ms, raised to 1ms. A
        // rate of 0 counts as 1, giving 250ms.
        double budgetMs = Math.Max(1.0, 1000.0 / Math.Max(1, Settings.Instance.SnapshotRate) / 4.0);

        for (int i = 0; i < drainBudget; i++)
        {
            // The budget is checked before dequeuing, so an event is never taken off the queue and
            // then left unprocessed. The first check runs almost immediately against at least 1ms,
            // so a non-empty queue normally runs at least one event per tick.
            if (Stopwatch.GetElapsedTime(drainStart).TotalMilliseconds >= budgetMs)
                break;
            if (!events.TryDequeue(out EventEntry ev))
                break;
            // Invoke has no try/catch. A throwing handler unwinds out of Tick, that entry is gone,
            // and the entries after it stay queued for later ticks.
            Invoke(ev);
            drained++;
        }

        // Log-only visibility: a drain taking too long produces a warning.
        if (drained > 0)
        {
            // Ticks are converted to milliseconds; for example, 1,500,000 ticks at a Frequency of
            // 10,000,000 is 150ms. The 100ms threshold is far above the budget, so it is only
            // reached when a single handler overran.
            double totalDrainMs = (Stopwatch.GetTimestamp() - drainStart) * 1000.0 / Stopwatch.Frequency;
            if (totalDrainMs > 100) // almost certainly a blocked main thread
                Logging.Write(LogLevel.Warning,
                    "EventService: drained {0} events in {1:0}ms this tick (avg {2:0.0}ms/event)",
                    drained, totalDrainMs, totalDrainMs / drained);
        }
    }
    private string LabelFor(Type type, string kind)
    {
        // The cache key is the type alone, so the kind passed the first time a type is seen is the
        // one kept in its label.
        if (!watchdogLabels.TryGetValue(type, out string? label))
        {
            label = "WorldStateService:EventService:" + kind + ":" + type.Name;
            watchdogLabels[type] = label;
        }
        return label;
    }

    private void Invoke(EventEntry entry)
    {
        // An entry with a message is dispatched only as a message, even if it also holds a
        // component. An entry with neither does nothing.
        if (entry.NetworkMessage != null)
        {
            // Lookup uses the exact runtime type. Listeners subscribed under a base type are not
            // called for derived message types.
            var type = entry.NetworkMessage.GetType();

            // Watchdog: name the callback before invoking so ServiceEntry.Tick can
            // log which listener hung the tick when the drain exceeds its budget.
            ServiceHost.CurrentTickService = LabelFor(type, "msg");
            ServiceHost.CurrentTickServiceStartedTicks = Stopwatch.GetTimestamp();

            if (callbackDictionaryMessages.TryGetValue(type, out var result))
            {
                // Just some logging.
                if (!MessageMuteList.Contains(entry.NetworkMessage.MessageType))
                    Logging.Write(LogLevel.Debug,
                        "Event - Received message type {0} from session {1}, account {2}, player {3}",
                        type.Name, entry.Session.SessionId, entry.Session.AccountInfo.Id,
                        entry.Session.PlayerSession.Id);

                long h1Start = Stopwatch.GetTimestamp();
                // Handlers run in subscription order. The first one that throws skips the rest for
                // this entry.
                foreach (var action in result)
                    action(entry.Session, entry.NetworkMessage);
                // This time covers every handler for the type together, so the warning names the
                // message type rather than a single handler.
                double h1Ms = (Stopwatch.GetTimestamp() - h1Start) * 1000.0 / Stopwatch.Frequency;
                if (h1Ms > SlowHandlerMs)
                    Logging.Write(LogLevel.Warning,
                        "EventService: SLOW msg handler '{0}' took {1:0}ms (session {2}, player {3})",
                        type.Name, h1Ms, entry.Session?.SessionId, entry.Session?.PlayerSession?.Id);
            }
            else
                Logging.Write(LogLevel.Trace, "There are no listeners for msg type {0}",
                    type.Name);

            return;
        }

        if (entry.BaseComponent != null)
        {
            var type = entry.BaseComponent.GetType();

            ServiceHost.CurrentTickService = LabelFor(type, "comp");
            ServiceHost.CurrentTickServiceStartedTicks = Stopwatch.GetTimestamp();

            if (callbackDictionaryComponent.TryGetValue(type, out var result))
            {
                // Component muted from logging because they're too spammy.
                if (!ComponentMuteList.Contains(entry.BaseComponent.Header.ComponentId))
                    Logging.Write(LogLevel.Debug,
                        "Event - Received component type {0} ({4}) from session {1}, account {2}, player {3}",
                        type.Name, entry.Session.SessionId, entry.Session.AccountInfo.Id,
                        entry.Session.PlayerSession.Id, entry.BaseComponent.Header.Action);

                long h2Start = Stopwatch.GetTimestamp();
                foreach (var action in result)
                    action(entry.Session, entry.BaseComponent);
                double h2Ms = (Stopwatch.GetTimestamp() - h2Start) * 1000.0 / Stopwatch.Frequency;
                if (h2Ms > SlowHandlerMs)
                    Logging.Write(LogLevel.Warning,
                        "EventService: SLOW comp handler '{0}' took {1:0}ms (session {2}, player {3})",
                        type.Name, h2Ms, entry.Session?.SessionId, entry.Session?.PlayerSession?.Id);
            }
            else
                Logging.Write(LogLevel.Trace,
                    "There are no listeners for component type {0}", type.Name);
        }
    }

    /// <summary>
    /// After this, any call that touches a nulled registry or mute list throws
    /// NullReferenceException. The death-callback lists and the pending queue are left unchanged.
    /// </summary>
    public void Dispose()
    {
        callbackDictionaryComponent.Clear();
        callbackDictionaryMessages.Clear();
        callbackOnConnect.Clear();
        callbackOnDisconnect.Clear();
        callbackOnCommands.Clear();
        ComponentMuteList.Clear();
        MessageMuteList.Clear();

        callbackDictionaryComponent = null;
        callbackDictionaryMessages = null;
        callbackOnConnect = null;
        callbackOnDisconnect = null;
        callbackOnCommands = null;
        ComponentMuteList = null;
        MessageMuteList = null;
    }

    /// <summary>
    /// T is not used. The entry is dispatched by the runtime type of msg. Any thread may call this.
    /// </summary>
    public void OnReceive<T>(AccountSession session, BaseGameNetworkMessage msg)
    {
        events.Enqueue(new EventEntry(session, msg, null));
    }

    public void OnReceive<T>(AccountSession session, Component comp)
    {
        events.Enqueue(new EventEntry(session, null, comp));
    }

    /// <summary>
    /// Each call adds to the list, so subscribing the same callback twice makes it run twice per
    /// message.
    /// </summary>
    public void Subscribe<T>(Action<AccountSession, BaseGameNetworkMessage> callback)
        where T : BaseGameNetworkMessage
    {
        var callbackType = typeof(T);

        if (!callbackDictionaryMessages.TryGetValue(callbackType, out var result))
        {
            result = new List<Action<AccountSession, BaseGameNetworkMessage>>();
            callbackDictionaryMessages.Add(callbackType, result);
        }

        result.Add(callback);
    }

    public void Subscribe<T>(Action<AccountSession, Component> callback)
        where T : Component
    {
        var callbackType = typeof(T);

        if (!callbackDictionaryComponent.TryGetValue(callbackType, out var result))
        {
            result = new List<Action<AccountSession, Component>>();
            callbackDictionaryComponent.Add(callbackType, result);
        }

        result.Add(callback);
    }

    public void SubscribeClientConnect(Action<AccountSession> callback)
    {
        callbackOnConnect.Add(callback);
    }

    public void SubscribeClientDisconnect(Action<AccountSession, bool> callback)
    {
        callbackOnDisconnect.Add(callback);
    }

    /// <summary>
    /// This runs immediately on the calling thread instead of being queued, so handlers run off the
    /// main loop. Every subscriber is tried in order.
    /// </summary>
    public void OnClientConnect(AccountSession session)
    {
        foreach (var item in callbackOnConnect)
        {
            try
            {
                item(session);
            }
            catch (Exception ex)
            {
                // A throwing handler must not abort the loop or kill the caller's
                // thread, nor skip the remaining subscribers. Log and continue.
                Logging.Write(LogLevel.Trace,
                    "EventService: client-connect handler threw for session {0}: {1}",
                    session?.SessionId, ex);
            }
        }
    }

    public void OnClientDisconnect(AccountSession session, bool immediate)
    {
        foreach (var item in callbackOnDisconnect)
        {
            try
            {
                item(session, immediate);
            }
            catch (Exception ex)
            {
                // Failures are logged at Trace level and the remaining subscribers still run,
                // matching OnClientConnect.
                Logging.Write(LogLevel.Trace,
                    "EventService: client-disconnect handler threw for session {0}: {1}",
                    session?.SessionId, ex);
            }
        }
    }

    public void SubscribePlayerDeath(Action<Actor, Actor> callback)
    {
        callbackOnPlayerDeath.Add(callback);
    }

    /// <summary>
    /// Remove drops only the first matching delegate. A callback subscribed twice stays subscribed
    /// once, and removing an absent callback is a no-op.
    /// </summary>
    public void UnsubscribePlayerDeath(Action<Actor, Actor> callback)
    {
        callbackOnPlayerDeath.Remove(callback);
    }

    public void SubscribeActorDeath(Action<Actor, Actor> callback)
    {
        callbackOnActorDeath.Add(callback);
    }

    public void SubscribeOnCommand(Action<(string password, string Name)> callback)
    {
        callbackOnCommands.Add(callback);
    }

    /// <summary>
    /// Listeners are called synchronously on the caller's thread and are not wrapped in try/catch,
    /// so a throw stops the remaining listeners and reaches the caller. attacker may be null.
    /// reason is only logged and never passed on.
    /// </summary>
    public void OnPlayerDeath(Actor actor, Actor attacker, string reason)
    {
        Logging.Write(LogLevel.Trace, "Player death event for actor {0} by actor {1} due to {2}",
            actor.EntityId.ToHex(), attacker?.EntityId.ToHex(), reason);

        // Snapshot: a listener's OnPlayerDeath handler may synchronously clean up
        // its own subscription (e.g. NpcManager kills its summon during a knock-back
        // that lethal-hits the owner, causing UnsubscribePlayerDeath to fire
        // mid-iteration). Without the snapshot this throws InvalidOperationException,
        // which unwinds the attacker's HandleActorDamage and short-circuits cleanup.
        var snapshot = callbackOnPlayerDeath.ToArray();
        foreach (var item in snapshot)
            item(actor, attacker);
    }

    public void UnsubscribeActorDeath(Action<Actor, Actor> callback)
    {
        callbackOnActorDeath.Remove(callback);
    }

    public void OnActorDeath(Actor actor, Actor attacker, string reason)
    {
        Logging.Write(LogLevel.Trace, "Actor death event for actor {0} by actor {1} due to {2}",
            actor.EntityId.ToHex(), attacker?.EntityId.ToHex(), reason);

        // Snapshot — see OnPlayerDeath above; same reentrancy concern.
        var snapshot = callbackOnActorDeath.ToArray();
        foreach (var item in snapshot)
            item(actor, attacker);
    }
}
