using Jint;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ModSupport;

/// <summary>
/// bridge between js mods and the outside world:
/// 
/// api.on(event,handler)
/// api.broadcastToClients(message)
/// api.messagePlayer(entityId, message)
/// api.every(seconds,callback)
/// 
/// </summary>
public class ModApi
{
    /// <summary>
    /// events and commands may be null. on and registerCommand then do nothing.
    /// </summary>
    public ModApi(ModContext context, ModEventBus events, ModCommandRegistry commands = null)
    {
        this.context = context;
        this.events = events;
        this.commands = commands;
    }

    /// <summary>
    /// attach js call back to event - whatever script code placed inside onAccountAuthenticated etc
    /// </summary>
    public void on(string eventName, Jint.Native.JsValue callback)
        => this.events?.Subscribe(eventName, this.context, callback);

    /// <summary>
    /// Register a server command owned by this mod. The callback gets a plain object
    /// { sender, args } and its return value is echoed to the caller as a system message.
    /// </summary>
    public void registerCommand(string name, Jint.Native.JsValue callback, string description = null, string usage = null)
        => this.commands?.Register(name, this.context, callback, description, usage);

    /// <summary>
    /// call callback every n-seconds on game thread
    /// </summary>
    public void every(double seconds, Jint.Native.JsValue callback)
        => this.context.AddTimer(seconds, callback);

    /// <summary>
    /// Simple helper to broadcast chat message from server to everyone - like "restart in 5 minutes" stuff
    /// (every account, not just those running this mod)
    /// </summary>
    public void broadcastToClients(string message)
        => ServiceHost.GetService<ChatService>(fromAnyThread:true)?.BroadcastServerMessage(message);

    /// <summary>
    /// Simple helper to send a private chat message from the server to one specific player
    /// (by entity id). Returns true when the player was online to receive it.
    /// </summary>
    public bool messagePlayer(uint entityId, string message)
    {
        // Null when there is no world or the player is offline. An empty message is refused as
        // well, without sending anything.
        var session = this.context?.World?.ActorManager.GetActor(entityId)?.Session;
        if (session == null || string.IsNullOrEmpty(message))
        {
            return false;
        }

        ServiceHost.GetService<ChatService>(fromAnyThread:true)?.SendServerMessage(session, message);
        return true;
    }

    // --- public and player scope storage ---

    /// <summary>server-wide store, keyed per mod.</summary>
    private ModValueStore Globals => this.context?.World?.Mods?.Globals;

    /// <summary>the single player's bucket (their session's store); null while they're offline.</summary>
    private ModValueStore PlayerStore(uint entityId)
        => this.context?.World?.ActorManager.GetActor(entityId)?.Session?.ModValues;

    /// <summary>js value -> plain .NET value for the store; null for undefined/null.</summary>
    private static object FromJs(Jint.Native.JsValue value)
        => value is null || value.IsUndefined() || value.IsNull() ? null : ModValueStore.Normalize(value.ToObject());

    /// <summary>stored value back to js, falling back to the caller's fallback/undefined.</summary>
    private Jint.Native.JsValue Resolve(object stored, Jint.Native.JsValue fallback)
    {
        // The fallback applies only when nothing is stored under the key.
        if (stored != null)
        {
            return this.context.ToJsValue(stored);
        }

        return fallback ?? Jint.Native.JsValue.Undefined;
    }

    // --- public scope: one value shared across every account/character ---

    public bool setValue(string key, Jint.Native.JsValue value) => this.Globals?.Set(this.context.ModName, key, FromJs(value)) ?? false;
    public Jint.Native.JsValue getValue(string key, Jint.Native.JsValue fallback = null) => this.Resolve(this.Globals?.Get(this.context.ModName, key), fallback);
    public string[] getValueKeys() => this.Globals?.Keys(this.context.ModName) ?? [];

    // --- player scope: one value per character ---

    public bool setPlayerValue(uint entityId, string key, Jint.Native.JsValue value) => this.PlayerStore(entityId)?.Set(this.context.ModName, key, FromJs(value)) ?? false;
    public Jint.Native.JsValue getPlayerValue(uint entityId, string key, Jint.Native.JsValue fallback = null) => this.Resolve(this.PlayerStore(entityId)?.Get(this.context.ModName, key), fallback);
    public string[] getPlayerValueKeys(uint entityId) => this.PlayerStore(entityId)?.Keys(this.context.ModName) ?? [];

    private readonly ModContext context;
    private readonly ModEventBus events;
    private readonly ModCommandRegistry commands;
}
