/*
 * Keeps a process-wide registry of Papyrus scripts that want custom events from a given sender
 * form, and delivers raised events to them. Registrations are keyed by sender ID and lower-cased
 * event name. The dictionary is concurrent, but each list is locked whenever it is read or
 * changed. Raising an event copies the list under its lock, adds the sender as the first argument,
 * and runs the matching handler of each registered script in that script's saved context, logging
 * any exception for each registration separately.
 */
using System.Collections.Concurrent;
using Server76.Common;
using Server76.Logic.World.Classes;
using Server76.Logic.Common;

namespace Server76.Logic.Papyrus.Source;

/// <summary>Object/reference custom events delivered to registered Papyrus scripts.</summary>
public static class PapyrusRemoteEvents
{
    private static readonly ConcurrentDictionary<(uint Sender, string EventName), List<Registration>> registrations = new();
    private sealed record Registration(PapyrusExecutionContext Context, string ScriptName);

    public static void Register(PapyrusExecutionContext context, string scriptName, uint sender, string eventName)
    {
        if (context == null || sender == 0 || string.IsNullOrWhiteSpace(scriptName) || string.IsNullOrWhiteSpace(eventName)) return;
        var list = registrations.GetOrAdd((sender, eventName.Trim().ToLowerInvariant()), _ => new List<Registration>());
        // A given context reference and script name is registered only once per sender and event.
        lock (list) if (!list.Any(r => ReferenceEquals(r.Context, context) && r.ScriptName == scriptName)) list.Add(new Registration(context, scriptName));
    }

    public static void Unregister(PapyrusExecutionContext context, uint sender, string eventName)
    {
        if (sender == 0 || string.IsNullOrWhiteSpace(eventName) || !registrations.TryGetValue((sender, eventName.Trim().ToLowerInvariant()), out var list)) return;
        // Removes every script registered through this context for this sender and event, whatever
        // its script name.
        lock (list) list.RemoveAll(r => ReferenceEquals(r.Context, context));
    }

    public static void UnregisterAll(PapyrusExecutionContext context)
    {
        // Lists that become empty stay in the dictionary.
        foreach (var list in registrations.Values) lock (list) list.RemoveAll(r => ReferenceEquals(r.Context, context));
    }

    public static bool Raise(TesObject sender, string eventName, params object[] args)
    {
        if (sender == null) return false;
        bool handled = Raise(sender.EntityId, sender, eventName, args);
        // The event is also raised under the original form ID when it differs, so registrations
        // made against either ID receive it; handled is true if either raise handled it.
        if (sender.originalFormID != 0 && sender.originalFormID != sender.EntityId) handled |= Raise(sender.originalFormID, sender, eventName, args);
        return handled;
    }

    public static bool Raise(uint senderForm, object senderArgument, string eventName, params object[] args)
    {
        if (senderForm == 0 || !registrations.TryGetValue((senderForm, eventName.ToLowerInvariant()), out var list)) return false;
        Registration[] snapshot;
        // Delivering from a snapshot lets handlers register or unregister while delivery is in
        // progress without changing the list being iterated.
        lock (list) snapshot = list.ToArray();
        bool handled = false;
        // The sender comes first, followed by the caller's arguments in their original order.
        object[] values = new object[args.Length + 1];
        values[0] = senderArgument;
        Array.Copy(args, 0, values, 1, args.Length);
        foreach (var registration in snapshot)
        {
            // Handler names are matched by a case-insensitive "." + eventName suffix, and the
            // first match is used; scripts without a matching event are skipped.
            string eventFunction = PapyrusSourceRepository.Shared.Get(registration.ScriptName)?.Events.Keys.FirstOrDefault(name => name.EndsWith("." + eventName, StringComparison.OrdinalIgnoreCase));
            if (eventFunction == null) continue;
            try
            {
                // A new interpreter is created for each delivery.
                var interpreter = new PapyrusSourceInterpreter(PapyrusSourceRepository.Shared, new PapyrusServerFunctionRegistry());
                handled |= interpreter.RunEvent(registration.Context, registration.ScriptName, eventFunction, values);
            }
            catch (Exception ex) { Logging.Write(LogLevel.ERROR, "Papyrus remote event {0} on {1} ({2}): {3}", eventFunction, senderForm.ToHex(), registration.ScriptName, ex.Message); }
        }
        return handled;
    }
}
