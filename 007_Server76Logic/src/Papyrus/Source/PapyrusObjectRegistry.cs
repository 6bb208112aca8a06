/*
 * Keeps the script instances bound to each 64-bit object handle and sends events to them through
 * one PapyrusSourceInterpreter. BindScript looks up the script source and creates an execution
 * context with quest data and bound properties. It stores at most one instance per script name per
 * handle. SendEvent runs an event on the instances bound to a handle. Handles come from an
 * object's entity ID. BindScript and the broadcast SendEvent lock the per-handle list.
 */
using System.Collections.Concurrent;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Source;

public sealed class PapyrusScriptInstance
{
    public ulong Handle { get; init; }
    public string ScriptName { get; init; }
    public PapyrusExecutionContext Context { get; init; }
}

public sealed class PapyrusObjectRegistry
{
    private readonly WorldStateService world;
    private readonly PapyrusSourceRepository repository;
    private readonly PapyrusSourceInterpreter interpreter;
    /// <summary>
    /// Each per-handle list is guarded by locking on the list itself.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, List<PapyrusScriptInstance>> bound = new();

    public PapyrusObjectRegistry(WorldStateService world, PapyrusSourceRepository repository = null)
    {
        this.world = world;
        // Falls back to the shared repository when none is given.
        this.repository = repository ?? PapyrusSourceRepository.Shared;
        this.interpreter = new PapyrusSourceInterpreter(this.repository, new PapyrusServerFunctionRegistry());
    }

    /// <summary>
    /// A null object gives the empty handle.
    /// </summary>
    public ulong GetHandleForObject(TesObject obj)
        => obj is null ? PapyrusHandle.Empty : PapyrusHandle.ForForm(obj.EntityId);

    public TesObject GetObjectForHandle(ulong handle)
    {
        // Non-form handles, such as alias handles, give null. Actors are looked up before other
        // world objects.
        if (world is null || !PapyrusHandle.IsForm(handle))
            return null;

        var formId = PapyrusHandle.FormId(handle);
        return (TesObject)world.ActorManager.GetActor(formId) ?? world.GetObject(formId);
    }

    public PapyrusScriptInstance BindScript(
        ulong handle,
        string scriptName,
        TesObject self = null,
        World.Classes.Actor actor = null,
        Common.FormIDRemapper.FormIndexLists.Quests questIndex = Common.FormIDRemapper.FormIndexLists.Quests.None)
    {
        // A blank or unknown script name binds nothing and returns null.
        if (string.IsNullOrWhiteSpace(scriptName) || !repository.TryGet(scriptName, out var script))
            return null;

        // The list is fetched or created first and then locked, so two binds of the same name on
        // one handle yield a single instance.
        var scripts = bound.GetOrAdd(handle, _ => []);
        lock (scripts)
        {
            var existing = scripts.FirstOrDefault(item =>
                string.Equals(item.ScriptName, scriptName, StringComparison.OrdinalIgnoreCase));
            // A repeat bind returns the first instance unchanged, ignoring the new self, actor and
            // quest arguments.
            if (existing is not null)
                return existing;

            // QuestInstanceId prefers the sequence of the actor's quest instance and falls back to
            // the event quest manager's ID. With no quest or no world it is 0.
            var context = new PapyrusExecutionContext
            {
                World = world,
                Self = self,
                Actor = actor,
                QuestIndex = questIndex,
                QuestInstanceId = questIndex != Common.FormIDRemapper.FormIndexLists.Quests.None && world is not null
                    ? (actor?.GetQuestInstance(questIndex)?.QuestSequence ?? world.EventQuestManager.GetInstanceID(questIndex))
                    : 0
            };
            PapyrusObjectBindings.Apply(context, scriptName);
            // Set after Apply, so a bound property named __script can't replace the script source.
            context.Variables["__script"] = script;

            var instance = new PapyrusScriptInstance
            {
                Handle = handle,
                ScriptName = scriptName,
                Context = context
            };
            scripts.Add(instance);
            return instance;
        }
    }

    public void BindForm(TesObject self, IEnumerable<string> scriptNames)
    {
        if (self is null || scriptNames is null)
            return;

        var handle = GetHandleForObject(self);
        foreach (var scriptName in scriptNames)
            BindScript(handle, scriptName, self, self as World.Classes.Actor, self.QuestIndex);
    }

    public bool SendEvent(ulong handle, string eventName, params object[] args)
    {
        if (!bound.TryGetValue(handle, out var scripts))
            return false;

        // Events run on a copy taken under the lock, so the loop never enumerates the live list.
        PapyrusScriptInstance[] snapshot;
        lock (scripts)
            snapshot = scripts.ToArray();

        foreach (var instance in snapshot)
            interpreter.RunEvent(instance.Context, instance.ScriptName, eventName, args);

        // True whenever instances exist, whatever the interpreter returns for each.
        return snapshot.Length > 0;
    }

    public bool SendEvent(TesObject obj, string eventName, params object[] args)
        => SendEvent(GetHandleForObject(obj), eventName, args);

    public bool SendEvent(ulong handle, string scriptName, string eventName, params object[] args)
    {
        var instance = InstancesFor(handle).FirstOrDefault(item =>
            string.Equals(item.ScriptName, scriptName, StringComparison.OrdinalIgnoreCase));
        // False when no instance has that script name; otherwise the interpreter's result.
        return instance is not null && interpreter.RunEvent(instance.Context, instance.ScriptName, eventName, args);
    }

    public bool BindAndSend(TesObject self, string scriptName, string eventName, params object[] args)
    {
        if (self is null)
            return false;

        var handle = GetHandleForObject(self);
        // Binds only if the script isn't bound yet, then sends to this one script's instance.
        if (BindScript(handle, scriptName, self, self as World.Classes.Actor, self.QuestIndex) is null)
            return false;

        return SendEvent(handle, scriptName, eventName, args);
    }

    public IReadOnlyList<PapyrusScriptInstance> InstancesFor(ulong handle)
        => bound.TryGetValue(handle, out var scripts) ? scripts.ToArray() : Array.Empty<PapyrusScriptInstance>();

    /// <summary>
    /// Removes every instance bound to the handle at once.
    /// </summary>
    public void Unbind(ulong handle)
        => bound.TryRemove(handle, out _);

    public void Unbind(TesObject obj)
        => Unbind(GetHandleForObject(obj));
}
