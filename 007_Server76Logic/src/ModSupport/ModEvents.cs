using Jint.Native.Function;
using Jint.Native.Object;
using Jint.Native;
using Server76.Logic.Common;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.ModSupport
{
    /// <summary>
    /// Event names are case-insensitive. Handlers run in the order they subscribed.
    /// </summary>
    public class ModEventBus
    {
        private readonly Dictionary<string, List<Subscription>> handlers = new(StringComparer.OrdinalIgnoreCase);

        public void Subscribe(string eventName, ModContext owner, JsValue callback)
        {
            // Bad input is dropped silently. Only a CLR null callback is rejected; a JS undefined
            // is a non-null JsValue and is stored.
            if (string.IsNullOrWhiteSpace(eventName) || owner == null || ReferenceEquals(callback, null!))
                return;
            if (!handlers.TryGetValue(eventName, out var list))
                handlers[eventName] = list = new List<Subscription>();
            // Duplicates are not filtered, so a callback subscribed twice runs twice.
            list.Add(new Subscription { Owner = owner, Callback = callback });
        }

        /// <summary>True if any mod has subscribed to this event.
        /// Lets callers skip building an event when unused.</summary>
        public bool HasHandlers(string eventName)
        {
            return handlers.TryGetValue(eventName, out var list) && list.Count > 0;
        }

        public T Raise<T>(string eventName, T evt) where T : ModEvent
        {
            // The same instance is always returned. Callers read cancelled, allowed or message
            // from it after dispatch.
            if (!handlers.TryGetValue(eventName, out var list) || list.Count == 0)
                return evt;
            // The list is copied first, so a callback that subscribes during dispatch does not
            // break the loop. The new handler runs from the next Raise.
            foreach (var sub in list.ToArray())
                sub.Owner.InvokeCallback(sub.Callback, evt);
            return evt;
        }

        private sealed class Subscription
        {
            public ModContext Owner;
            public JsValue Callback;
        }
    }

    /// <summary>
    /// Scripts read these members under their exact names, so renaming one changes what scripts
    /// see.
    /// </summary>
    public abstract class ModEvent
    {
        public string name { get; }
        protected ModEvent(string name) => this.name = name;
    }

    public abstract class CancelableModEvent : ModEvent
    {
        public bool cancelled { get; private set; }
        protected CancelableModEvent(string name) : base(name) { }
        /// <summary>
        /// Cancellation is one-way; nothing clears the flag.
        /// </summary>
        public void cancel() => cancelled = true;
    }

    public class PlayerJoinEvent : ModEvent
    {
        public AccountSession session { get; }
        /// <summary>The player's actor (body) in the world.</summary>
        public Actor? player { get; }
        public string? playerName { get; }
        public PlayerJoinEvent(AccountSession session) : base("playerJoin")
        {
            this.session = session;
            // A null session is tolerated; player and playerName are then null.
            player = session?.ActiveActor;
            playerName = session?.PlayerSession?.Name;
        }
    }

    public class PlayerReadyEvent : ModEvent
    {
        public AccountSession session { get; }
        /// <summary>The player's actor (body) in the world.</summary>
        public Actor? player { get; }
        public string? playerName { get; }
        public PlayerReadyEvent(AccountSession session) : base("playerReady")
        {
            this.session = session;
            player = session?.ActiveActor;
            playerName = session?.PlayerSession?.Name;
        }
    }

    public class PlayerLeaveEvent : ModEvent
    {
        public AccountSession session { get; }
        public Actor? player { get; }
        public string? playerName { get; }
        public string? reason { get; }
        public PlayerLeaveEvent(AccountSession session, string? reason) : base("playerLeave")
        {
            this.session = session;
            player = session?.ActiveActor;
            playerName = session?.PlayerSession?.Name;
            this.reason = reason;
        }
    }

    public class PlayerDamageEvent : ModEvent
    {
        public Actor? attacker { get; }
        public Actor? victim { get; }
        public float amount { get; }
        /// <summary>
        /// Unlike cancel(), handlers can set this either way, and the last writer wins.
        /// </summary>
        public bool allowed { get; set; }
        public PlayerDamageEvent(Actor? attacker, Actor? victim, float amount, bool allowed) : base("playerDamage")
        {
            this.attacker = attacker;
            this.victim = victim;
            this.amount = amount;
            this.allowed = allowed;
        }
    }

    /// <summary>Fires when an actor takes damage.
    /// `attacker` is null for environment/fall damage.</summary>
    public class DamageEvent : ModEvent
    {
        /// <summary>Attacking actor; null when the damage has no actor attacker (explosions, falls).</summary>
        public Actor? attacker { get; }
        public Actor? victim { get; }
        /// <summary>Damage amount of the hit.</summary>
        public float amount { get; }
        public uint attackerId { get; }
        public uint victimId { get; }
        public bool attackerIsPlayer { get; }
        public bool victimIsPlayer { get; }
        public DamageEvent(Actor? attacker, Actor? victim, float amount) : base("damage")
        {
            this.attacker = attacker;
            this.victim = victim;
            this.amount = amount;
            // A missing actor gives id 0 and IsPlayer false, so scripts can test ids without null
            // checks.
            attackerId = attacker?.EntityId ?? 0;
            victimId = victim?.EntityId ?? 0;
            attackerIsPlayer = attacker?.IsSessionBound ?? false;
            victimIsPlayer = victim?.IsSessionBound ?? false;
        }
    }

    /// <summary>Cancelable: fires when a player submits a craft or repair, before it's executed.
    /// cancel() to prevent.
    /// </summary>
    public class CraftEvent : CancelableModEvent
    {
        public Actor? player { get; }
        public uint playerId { get; }
        public uint recipe { get; }      // recipe formId
        public uint item { get; }        // crafted object formId
        public bool repair { get; }      // true for repair
        public CraftEvent(Actor? player, uint recipe, uint item, bool repair) : base("craft")
        {
            this.player = player; playerId = player?.EntityId ?? 0;
            this.recipe = recipe; this.item = item; this.repair = repair;
        }
    }

    /// <summary>Fires after a craft succeeds. `item` is the crafted object.</summary>
    public class CraftedEvent : ModEvent
    {
        public Actor? player { get; }
        public uint playerId { get; }
        public uint recipe { get; }
        public uint item { get; }
        public CraftedEvent(Actor? player, uint recipe, uint item) : base("crafted")
        {
            this.player = player; playerId = player?.EntityId ?? 0;
            this.recipe = recipe; this.item = item;
        }
    }

    public class ActivateEvent : CancelableModEvent
    {
        public Actor? player { get; }
        public uint playerId { get; }
        public uint targetId { get; }

        /// <summary>Set when the activated object is an Actor; otherwise null.</summary>
        public Actor? targetActor { get; }

        /// <summary>True when the activated object is an Actor.</summary>
        public bool isActor { get; }

        /// <summary>The form ID of the target's base object.</summary>
        public uint baseFormId { get; }

        /// <summary>Index of the activation choice.</summary>
        public int choiceIndex { get; }

        public ActivateEvent(Actor? player, TesObject? target, uint targetId, uint baseFormId, int choiceIndex) : base("activate")
        {
            this.player = player; playerId = player?.EntityId ?? 0;
            this.targetId = targetId;
            // Null when target is null or not an Actor. targetId and baseFormId come from the
            // caller, so they are set even when target is null.
            this.targetActor = target as Actor;
            this.isActor = this.targetActor != null;
            this.baseFormId = baseFormId;
            this.choiceIndex = choiceIndex;
        }
    }
    /// <summary>Fires when an actor dies. `attacker` is the attributed killer (null = environment).</summary>
    public class DeathEvent : ModEvent
    {
        public Actor? victim { get; }
        public Actor? attacker { get; }
        public DeathEvent(Actor? victim, Actor? attacker) : base("death")
        {
            this.victim = victim;
            this.attacker = attacker;
        }
    }

    /// <summary>Fires when a player sends a chat message, before it's broadcast.
    /// Cancel it to suppress the message (e.g. a word filter or a command prefix).
    /// Change `message` to rewrite it.</summary>
    public class ChatEvent : CancelableModEvent
    {
        public string sender { get; }
        /// <summary>The message text as it will be broadcast.</summary>
        public string message { get; set; }
        public ChatEvent(string sender, string message) : base("chat")
        {
            this.sender = sender;
            this.message = message;
        }
    }
}
