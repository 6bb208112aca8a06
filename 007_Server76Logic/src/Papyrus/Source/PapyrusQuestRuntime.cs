/*
 * Runs Papyrus source scripts tied to quests: stage fragments, main-script events and functions,
 * and scene phase fragments. All of them run through one interpreter over the shared source
 * repository. Each run gets its execution context from CreateContext. When no Self object is
 * given, that context is reused per quest, actor entity and quest instance, so variables set by
 * one callback stay visible to later callbacks and to TryGetVariable. A main script receives
 * OnQuestInit once per context before its first callback runs.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Source;

/// <summary>
/// Runtime bridge between existing quest callbacks and source-backed Papyrus fragments.
/// </summary>
public sealed class PapyrusQuestRuntime
{
    private readonly PapyrusSourceInterpreter interpreter;
    private readonly WorldStateService world;
    /// <summary>
    /// The key is made of the quest, the actor's EntityId (0 without an actor) and the instance
    /// number. Only contexts created without a Self are stored.
    /// </summary>
    private readonly Dictionary<(FormIndexLists.Quests quest, uint actor, uint instance), PapyrusExecutionContext> contexts = new();
    /// <summary>
    /// Records which context and script pairs have already run OnQuestInit, so RunMainCallback
    /// raises it only once per pair.
    /// </summary>
    private readonly HashSet<(PapyrusExecutionContext Context, string Script)> initialized = new();

    public PapyrusQuestRuntime(WorldStateService world)
    {
        this.world = world;
        // Each runtime has its own function registry but reads scripts from the shared repository.
        interpreter = new PapyrusSourceInterpreter(PapyrusSourceRepository.Shared, new PapyrusServerFunctionRegistry());
    }

    public PapyrusExecutionContext CreateContext(FormIndexLists.Quests questIndex, Actor actor = null, TesObject self = null, string scriptName = null)
    {
        // The instance comes from the actor's quest sequence, then from the event quest manager,
        // and is 0 when neither gives one.
        uint instance = actor?.GetQuestInstance(questIndex)?.QuestSequence ?? world.EventQuestManager?.GetInstanceID(questIndex) ?? 0;
        var key = (questIndex, actor?.EntityId ?? 0, instance);
        // A cached context is returned after its object bindings are reapplied for the requested
        // script, so one context can serve several scripts.
        if (self == null && contexts.TryGetValue(key, out var cached)) { PapyrusObjectBindings.Apply(cached, scriptName); return cached; }
        var context = new PapyrusExecutionContext { World = world, Actor = actor, Self = self, QuestIndex = questIndex, QuestInstanceId = actor?.GetQuestInstance(questIndex)?.QuestSequence ?? world.EventQuestManager?.GetInstanceID(questIndex) ?? 0 };
        PapyrusObjectBindings.Apply(context, scriptName);
        // Contexts with a Self are built fresh on every call and never cached.
        if (self == null) contexts[key] = context;
        return context;
    }

    /// <summary>Runs Papyrus_QuestName.Fragment_Stage_XXXX_Item_00 when the GECK emitted one.</summary>
    public void RunStageFragment(FormIndexLists.Quests questIndex, ushort stage, Actor actor = null)
    {
        string script = FindStageFragmentScript(questIndex);
        if (script == null) return;
        RunStageFragment(questIndex, script, stage, actor);
    }

    public bool RunStageFragment(FormIndexLists.Quests questIndex, string scriptName, ushort stage, Actor actor = null)
    {
        if (!PapyrusSourceRepository.Shared.TryGet(scriptName, out var script)) return false;
        // Stage numbers are padded to four digits, so stage 20 looks up
        // "Fragment_Stage_0020_Item_00". A missing script or fragment returns false before any
        // context is created.
        string fragment = $"Fragment_Stage_{stage:0000}_Item_00";
        if (!script.Functions.ContainsKey(fragment)) { Logging.Write(LogLevel.VERBOSE, "Papyrus {0} has no stage fragment {1}.", scriptName, fragment); return false; }
        var context = CreateContext(questIndex, actor, scriptName: scriptName);
        // The stage is recorded as current and as done before the fragment runs, so the fragment's
        // code can see it.
        context.CurrentStage = stage;
        context.StagesDone.Add(stage);
        interpreter.RunFunction(context, scriptName, fragment);
        return true;
    }

    public void RunEvent(FormIndexLists.Quests questIndex, string scriptName, string eventName, Actor actor = null, TesObject self = null, params object[] args)
    {
        var context = CreateContext(questIndex, actor, self, scriptName);
        interpreter.RunEvent(context, scriptName, eventName, args);
    }

    private IEnumerable<string> MainScripts(FormIndexLists.Quests questIndex)
    {
        // The raw ESM record is preferred, with DataService as the fallback. Only scripts with a
        // Main source count as main scripts.
        var quest = world.ESM?.GetRawTyped<QUST>(questIndex.GetFormID(), "QUST") ?? world.DataService.Get<QUST>(questIndex.GetFormID());
        return quest?.Virtualmachineadapter?.Scripts?.Where(s => s.Source == VMAD.ScriptSource.Main).Select(s => s.Scriptname) ?? Enumerable.Empty<string>();
    }

    public void RunMainCallback(FormIndexLists.Quests questIndex, Actor actor, string name, bool isEvent, params object[] args)
    {
        var context = CreateContext(questIndex, actor);
        foreach (string scriptName in MainScripts(questIndex))
        {
            if (!PapyrusSourceRepository.Shared.TryGet(scriptName, out var script)) continue;
            PapyrusObjectBindings.Apply(context, scriptName);
            // The first time a script meets this context, OnQuestInit runs before the requested
            // callback.
            if (initialized.Add((context, scriptName))) interpreter.RunEvent(context, scriptName, "OnQuestInit");
            // Events go to RunEvent unconditionally, while plain functions run only if the script
            // defines them.
            if (isEvent) interpreter.RunEvent(context, scriptName, name, args);
            else if (script.Functions.ContainsKey(name)) interpreter.RunFunction(context, scriptName, name, args);
        }
    }

    public void RunSceneFragments(FormIndexLists.Quests questIndex, Actor actor, SCEN scene, int phaseIndex, byte flags)
    {
        // Passing this name with isEvent false only makes sure OnQuestInit has run, unless a main
        // script defines a function with that name.
        RunMainCallback(questIndex, actor, "__InitializeOnly", false);
        var context = CreateContext(questIndex, actor);
        foreach (var fragment in scene.Virtualmachineadapter?.SceneFragments ?? new List<VMAD.SceneFragmentStruct>())
            if (fragment.PhaseIndex == phaseIndex && (fragment.Flags & flags) != 0) interpreter.RunFunction(context, fragment.ScriptName, fragment.FragmentName);
    }

    public bool TryGetVariable(FormIndexLists.Quests questIndex, Actor actor, string name, out object value)
    {
        // Without an actor quest instance the lookup uses the event quest manager instance, else 0.
        // Only contexts cached by CreateContext without a Self can be found.
        value = null; uint instance = actor?.GetQuestInstance(questIndex)?.QuestSequence ?? world.EventQuestManager?.GetInstanceID(questIndex) ?? 0;
        // When no context is cached under the key, value stays null and the method returns false.
        return contexts.TryGetValue((questIndex, actor?.EntityId ?? 0, instance), out var context) && context.Variables.TryGetValue(name, out value);
    }

    private string FindStageFragmentScript(FormIndexLists.Quests questIndex)
    {
        uint form = questIndex.GetFormID();
        var quest = world.DataService.Get<QUST>(form);
        // The first non-empty script name containing "QF_", ignoring case, is taken as the stage
        // fragment script. Here the record comes from DataService alone, unlike in MainScripts.
        return quest?.Virtualmachineadapter?.Scripts?.Select(item => item?.Scriptname).FirstOrDefault(name => !string.IsNullOrEmpty(name) && (name.Contains(":QF_", StringComparison.OrdinalIgnoreCase) || name.Contains("QF_", StringComparison.OrdinalIgnoreCase)));
    }
}
