/*
 * Connects a Photino web window to C# handler objects through JSON text messages. The constructor
 * scans its own assembly for concrete IBridgeApi classes and maps each public declared method to a
 * route named "prefix.methodName". Run builds the window, calls the lifecycle hooks, loads
 * index.html and blocks until the window closes. Each incoming message is handled on a thread-pool
 * task: it is matched to a route, invoked with arguments bound by parameter name, and answered
 * with a response carrying the same id. Events pushed before the page sends "__ready" wait in a
 * queue, and all outbound text goes through BridgeMessageQueue so that one worker calls
 * SendWebMessage.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Photino.NET;
using Server76.Logic.Common;

namespace Server76.Launcher.Bridge;

public class BridgeHost
{
    /// <summary>
    /// Set by the constructor, so the most recently built host replaces any earlier one.
    /// </summary>
    public static BridgeHost? Instance { get; private set; }
    /// <summary>
    /// Assigned only in Run; until then the send lambda's Window?. makes outbound sends do nothing.
    /// </summary>
    public PhotinoWindow Window { get; private set; } = null!;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; IncludeFields lets public
    /// fields cross the wire as well as properties.
    /// </summary>
    private static readonly JsonSerializerOptions WireOptions = new(JsonSerializerDefaults.Web)
    {
        IncludeFields = true
    };

    /// <summary>
    /// Keys are case-insensitive, so "files.open" and "Files.Open" resolve to the same entry, and
    /// the first registration of a name wins.
    /// </summary>
    private readonly Dictionary<string, (IBridgeApi api, MethodInfo method)> routes = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<IBridgeApi> apis = [];
    /// <summary>
    /// Serialized events held until the page reports ready, then drained in arrival order.
    /// </summary>
    private readonly ConcurrentQueue<string> preReadyQueue = new();
    /// <summary>
    /// Volatile because Push reads it on any thread while HandleMessage sets it on a pool thread.
    /// </summary>
    private volatile bool uiReady;
    // Serializes outbound pushes into WebView2 on a dedicated worker thread
    private readonly BridgeMessageQueue outgoing;

    public BridgeHost()
    {
        // The lambda reads Window at send time, so the queue can exist before Run assigns the
        // window.
        outgoing = new BridgeMessageQueue(payload => Window?.SendWebMessage(payload));
        Instance = this;
        // Discovery runs in the constructor so that routes exist before any message can arrive.
        DiscoverApis();
    }

    public void Run()
    {
        var indexPath = Path.Combine(AppContext.BaseDirectory, "wwwroot", "index.html");

        Window = new PhotinoWindow()
            .SetTitle("Server 76 Launcher")
            .SetUseOsDefaultSize(false)
            .SetSize(new System.Drawing.Size(1340, 892))
            .Center()
            .SetResizable(true)
            .SetContextMenuEnabled(false)
            .SetDevToolsEnabled(true)
            .SetGrantBrowserPermissions(true)
            .RegisterWebMessageReceivedHandler(OnWebMessageReceived)
            .RegisterWindowClosingHandler(OnWindowClosing);

        TrySetIcon();

        // Hooks run after the window is built but before the page loads; each sits in its own try
        // so one failing API doesn't stop the rest.
        foreach (var api in apis.OfType<IBridgeApiLifecycle>())
        {
            try { api.OnHostReady(this); }
            catch (Exception ex) { Logging.Write(LogLevel.Error, "Bridge API OnHostReady failed: {0}", ex.ToString()); }
        }

        Window.Load(indexPath);
        Window.WaitForClose();
    }

    private void TrySetIcon()
    {
        try
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "icon.ico");
            if (File.Exists(iconPath))
                Window.SetIconFile(iconPath);
        }
        catch (Exception ex)
        {
            // Icon failure must never take the launcher down with it
            Logging.Write(LogLevel.Info, "Could not set window icon: {0}", ex.Message);
        }
    }

    private bool OnWindowClosing(object? sender, EventArgs e)
    {
        // The queue is closed before the hooks run, so anything they push during shutdown is
        // dropped rather than sent to a closing window.
        outgoing.Dispose();
        foreach (var api in apis.OfType<IBridgeApiLifecycle>())
        {
            try { api.OnWindowClosing(); }
            catch (Exception ex) { Logging.Write(LogLevel.Error, "Bridge API OnWindowClosing failed: {0}", ex.ToString()); }
        }
        return false; // let the window close
    }

    private void DiscoverApis()
    {
        // Each type needs a public parameterless constructor for Activator.CreateInstance; a type
        // that fails to construct is logged and skipped.
        var apiTypes = typeof(BridgeHost).Assembly.GetTypes()
            .Where(t => typeof(IBridgeApi).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface);

        foreach (var type in apiTypes)
        {
            IBridgeApi instance;
            try { instance = (IBridgeApi)Activator.CreateInstance(type)!; }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Error, "Could not create bridge API {0}: {1}", type.Name, ex.ToString());
                continue;
            }

            apis.Add(instance);

            // Only methods declared on the API itself become routes; inherited Object /
            // lifecycle hooks stay off the wire
            foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                if (method.IsSpecialName) continue;
                if (method.DeclaringType == typeof(object)) continue;
                // Exclusion is by name, so any method called OnHostReady or OnWindowClosing is
                // never routed, even on an API that does not implement the lifecycle interface.
                if (method.Name == nameof(IBridgeApiLifecycle.OnHostReady) ||
                    method.Name == nameof(IBridgeApiLifecycle.OnWindowClosing)) continue;

                // Only the first letter is lowered: prefix "files" with method GetList gives
                // "files.getList".
                var route = $"{instance.Prefix}.{char.ToLowerInvariant(method.Name[0])}{method.Name[1..]}";
                // On a duplicate, the first mapping stays and the second is only logged.
                if (!routes.TryAdd(route, (instance, method)))
                    Logging.Write(LogLevel.Error, "Duplicate bridge route {0} ({1})", route, type.Name);
            }
        }

        Logging.Write(LogLevel.Info, "Bridge: {0} routes across {1} APIs", routes.Count, apis.Count);
    }

    private void OnWebMessageReceived(object? sender, string message)
    {
        // Handlers can block for a while, never block the UI thread
        _ = Task.Run(() => HandleMessage(message));
    }

    private async Task HandleMessage(string message)
    {
        // Stays 0 when the message has no id, so the reply then carries id 0.
        long id = 0;
        try
        {
            using var doc = JsonDocument.Parse(message);
            var root = doc.RootElement;
            if (root.TryGetProperty("id", out var idEl)) id = idEl.GetInt64();

            // A missing "method" property throws, which the catch below answers as a failed call.
            var method = root.GetProperty("method").GetString();
            // When "params" is absent, args is left at its default (Undefined), and InvokeRoute
            // then fills every parameter with its default value.
            root.TryGetProperty("params", out var args);

            if (method == "__ready")
            {
                // Set before draining, so Push calls from this point send directly instead of
                // queuing.
                uiReady = true;
                while (preReadyQueue.TryDequeue(out var queued))
                    SendRaw(queued);
                Respond(id, true);
                return;
            }

            if (method == null || !routes.TryGetValue(method, out var route))
            {
                Respond(id, false, error: $"Unknown bridge method '{method}'");
                return;
            }

            var result = InvokeRoute(route.api, route.method, args);

            // Async handlers return Task<T>; await before serializing
            if (result is Task task)
            {
                await task.ConfigureAwait(false);
                // Only Task<T> has a Result property; a plain Task leaves result null.
                var resultProperty = task.GetType().IsGenericType
                    ? task.GetType().GetProperty("Result")
                    : null;
                result = resultProperty?.GetValue(task);
            }

            Respond(id, true, result);
        }
        catch (TargetInvocationException tie)
        {
            // Method.Invoke wraps handler exceptions, so unwrapping sends the handler's own
            // message to the page.
            var inner = tie.InnerException ?? tie;
            Logging.Write(LogLevel.Error, "Bridge call failed: {0}", inner.ToString());
            Respond(id, false, error: inner.Message);
        }
        catch (Exception ex)
        {
            Logging.Write(LogLevel.Error, "Bridge call failed: {0}", ex.ToString());
            Respond(id, false, error: ex.Message);
        }
    }

    /// <summary>
    /// Binds incoming JSON args to the handler by parameter NAME (JS sends an object,
    /// e.g. { path: "..." }), then deserializes each to its declared type. Parameters
    /// missing from the call, or sent as null, take their declared default instead.
    /// </summary>
    private static object? InvokeRoute(IBridgeApi api, MethodInfo method, JsonElement args)
    {
        var parameters = method.GetParameters();
        var invokeArgs = new object?[parameters.Length];

        for (var i = 0; i < parameters.Length; i++)
        {
            var param = parameters[i];

            // A parameter can claim the raw JsonElement instead of a deserialized value
            if (param.ParameterType == typeof(JsonElement))
            {
                // Receives the whole params element, not a single property.
                invokeArgs[i] = args;
                continue;
            }

            // Look up by the declared parameter name so call sites don't depend on order
            var found = false;
            var value = default(JsonElement);
            if (args.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in args.EnumerateObject())
                {
                    if (string.Equals(prop.Name, param.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        value = prop.Value;
                        found = true;
                        break;
                    }
                }
            }

            // For Open(string path, bool recursive = true) called with { path: "a" }, recursive
            // gets true; a missing int without a default gets 0, and a missing string gets null.
            if (!found || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                invokeArgs[i] = param.HasDefaultValue
                    ? param.DefaultValue
                    : (param.ParameterType.IsValueType ? Activator.CreateInstance(param.ParameterType) : null);
                continue;
            }

            // A type mismatch throws here, and HandleMessage reports it as a failed call.
            invokeArgs[i] = JsonSerializer.Deserialize(value, param.ParameterType, WireOptions);
        }

        return method.Invoke(api, invokeArgs);
    }

    private void Respond(long id, bool ok, object? result = null, string? error = null)
    {
        // With Web defaults this serializes as id, ok, result and error.
        var json = JsonSerializer.Serialize(new BridgeResponse
        {
            Id = id,
            Ok = ok,
            Result = result,
            Error = error
        }, WireOptions);
        SendRaw(json);
    }

    /// <summary>Server-initiated event.</summary>
    public void Push(string eventName, object? data)
    {
        // Serialized immediately, so a queued event holds the data as it was at push time.
        var json = JsonSerializer.Serialize(new BridgeEvent { Event = eventName, Data = data }, WireOptions);
        if (!uiReady)
        {
            preReadyQueue.Enqueue(json);
            return;
        }
        SendRaw(json);
    }

    // Enqueue only; SendWebMessage runs on the queue's single worker
    private void SendRaw(string payload) => outgoing.Send(payload);

    private class BridgeResponse
    {
        public long Id { get; set; }
        public bool Ok { get; set; }
        public object? Result { get; set; }
        public string? Error { get; set; }
    }

    private class BridgeEvent
    {
        public string? Event { get; set; }
        public object? Data { get; set; }
    }
}

internal sealed class BridgeMessageQueue : IDisposable
{
    /// <summary>
    /// AllowSynchronousContinuations is false, so a writer never runs the send loop inline on its
    /// own thread.
    /// </summary>
    private readonly Channel<string> messages = Channel.CreateUnbounded<string>(new UnboundedChannelOptions
    {
        SingleReader = true,
        AllowSynchronousContinuations = false
    });
    private volatile bool closed;

    public BridgeMessageQueue(Action<string> send)
    {
        // The loop runs until the writer is completed; after Dispose, messages still buffered are
        // read but skipped by the closed check.
        _ = Task.Run(async () =>
        {
            await foreach (var message in messages.Reader.ReadAllAsync())
            {
                if (closed) continue;
                // Exceptions are swallowed so that one failed send does not end the worker loop.
                try { send(message); }
                catch { /* window may be gone at shutdown */ }
            }
        });
    }

    public void Send(string message)
    {
        // After Dispose, a message is silently dropped.
        if (!closed)
            messages.Writer.TryWrite(message);
    }

    public void Dispose()
    {
        closed = true;
        messages.Writer.TryComplete();
    }
}
