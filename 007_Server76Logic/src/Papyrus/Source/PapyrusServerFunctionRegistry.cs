/*
 * Maps Papyrus function names onto server-side effects and values, run against a
 * PapyrusExecutionContext. The constructor and the Register*Natives methods fill two
 * case-insensitive tables: handlers for calls made for their effect, and valueHandlers for calls
 * whose result is read. TryInvoke and TryEvaluate look in those tables and otherwise fall back to
 * reflection over PapyrusVMNode methods tagged with PexIndex. Arguments arrive as raw strings and
 * become form ids, actors, numbers and flags through ResolveForm and the To* helpers. Most
 * quest-wide effects repeat once per actor from context.QuestActors(). Timers, linked-reference
 * overrides and the editor-id cache are static, so every registry instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Linq;
using System.Reflection;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus.Enums;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Managers.PublicEvents;
using Server76.Common.Common;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.World.Attributes;

namespace Server76.Logic.Papyrus.Source;

/// <summary>
/// Each instance owns handler tables that are built completely in the constructor. Custom events
/// and timer callbacks construct a new registry through the public constructor, so those nested
/// runs always use the default placement delegate and never this instance.
/// </summary>
public sealed class PapyrusServerFunctionRegistry
{
  /// <summary>
  /// A single generator shared by RandomFloat and RandomInt in every instance.
  /// </summary>
  private static readonly Random Rng = new();

  /// <summary>
  /// Builds the names that IsRecognizedFunction accepts even when no handler exists: every
  /// PapyrusFunctionIndex member plus the listed engine calls, compared case-insensitively. Being
  /// in this set only makes a name recognized. TryInvoke still needs a handler or a PexIndex-tagged
  /// method before anything actually runs.
  /// </summary>
  private static HashSet<string> BuildEngineFunctionCatalog()
  {
    // The collection initializer calls Add after the enum names are loaded. A listed name that is
    // also an enum member is therefore skipped without an exception, because HashSet.Add returns
    // false on duplicates.
    HashSet<string> names = new(Enum.GetNames(typeof(PapyrusFunctionIndex)), StringComparer.OrdinalIgnoreCase)
    {
      "Fire",
      "PlaceAtMe",
      "MoveToNode",
      "MoveToMyEditorLocation",
      "TranslateTo",
      "PlayAnimation",
      "PlayAnimationAndWait",
      "PlayGamebryoAnimation",
      "Play",
      "PlayImpactEffect",
      "GetLinkedRef",
      "SetLinkedRef",
      "RemoveRef",
      "RemoveAllItems",
      "Delete",
      "DeleteWhenAble",
      "Activate",
      "Reset",
      "CastAs",
      "IsNuked",
      "DamageObject",
      "SetMotionType",
      "ApplyHavokImpulse",
      "PushActorAway",
      "SetPosition",
      "SetAngle",
      "BlockActivation"
    };
    return names;
  }

  /// <summary>
  /// Enum member name to its numeric index, case-insensitive. Every name counts, so each of
  /// two members sharing a value resolves.
  /// </summary>
  private static Dictionary<string, int> BuildEngineFunctionIndex()
  {
    Dictionary<string, int> indexes = new(StringComparer.OrdinalIgnoreCase);
    foreach (string name in Enum.GetNames<PapyrusFunctionIndex>())
    {
      indexes[name] = (int)Enum.Parse<PapyrusFunctionIndex>(name);
    }
    return indexes;
  }

  /// <summary>
  /// Maps each PexIndex attribute value to the PapyrusVMNode method that carries it. GetMethods
  /// without binding flags returns public instance and static methods, including inherited ones. If
  /// two methods carry the same index, the one enumerated last wins, because the indexer
  /// overwrites.
  /// </summary>
  private static Dictionary<int, System.Reflection.MethodInfo> BuildPexMethods()
  {
    Dictionary<int, System.Reflection.MethodInfo> methods = new();
    foreach (System.Reflection.MethodInfo method in typeof(PapyrusVMNode).GetMethods())
    {
      PexIndex index = method.GetCustomAttribute<PexIndex>();
      if (index != null)
        methods[index.Index] = method;
    }
    return methods;
  }

  /// <summary>
  /// These three lookups are built once when the type initializes and are only read afterwards.
  /// </summary>
  private static readonly HashSet<string> EngineFunctions = BuildEngineFunctionCatalog();
  private static readonly Dictionary<string, int> EngineFunctionIndex = BuildEngineFunctionIndex();
  private static readonly Dictionary<int, System.Reflection.MethodInfo> PexMethods = BuildPexMethods();
  /// <summary>
  /// Record signatures that the editor-id fallback probes, in this order. The first signature with
  /// a match wins, so an editor id shared by two record types resolves to the form of the earlier
  /// tag.
  /// </summary>
  private static readonly string[] UnboundPropertyTags =
  [
    "KYWD", "AVIF", "GLOB", "QUST", "MESG", "FLST", "MISC", "LCTN", "SCEN", "PERK", "SPEL"
  ];
  /// <summary>
  /// A process-wide cache from editor id to form id, case-insensitive. A failed lookup is stored as
  /// 0, and later calls read that 0 from the cache without probing again. The key does not include
  /// the world, so the first context to look up a name decides the cached answer.
  /// </summary>
  private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, uint>
    unboundPropertyForms = new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Holds the live TimerService handle for each (owner, timer id) pair, with the owner taken from
  /// TimerOwner. Starting a timer for a pair that is already present deletes the old handle first.
  /// A fired callback removes its own entry.
  /// </summary>
  private static readonly System.Collections.Concurrent.ConcurrentDictionary<(uint Owner, int Timer), uint>
    ActiveTimers = new();
  /// <summary>
  /// Holds the links written by SetLinkedRef, keyed by source id and keyword id (0 when there is no
  /// keyword). LinkedRefTarget checks this table before any REFR record data. Entries are only ever
  /// assigned here. A stored target of 0 reads back as "no link" and still hides the record's own
  /// link for that pair.
  /// </summary>
  private static readonly System.Collections.Concurrent.ConcurrentDictionary<(uint Source, uint Keyword), uint>
    LinkedRefOverrides = new();
  /// <summary>
  /// Creates one placed reference for each call and returns its id. A null or 0 result is treated
  /// as a failure by PlaceAtMe.
  /// </summary>
  private readonly Func<PapyrusExecutionContext, PapyrusPlacementRequest, uint?> placeReference;
  /// <summary>
  /// Holds the calls made for their effect. TryEvaluate also falls back to these and reports a null
  /// result.
  /// </summary>
  private readonly Dictionary<string, Action<PapyrusExecutionContext, PapyrusCall>> handlers =
    new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Holds the calls that produce a value. TryInvoke also runs these but drops the result, so a
  /// name present in both tables behaves differently depending on the entry point.
  /// </summary>
  private readonly Dictionary<string, Func<PapyrusExecutionContext, PapyrusCall, object>> valueHandlers =
    new(StringComparer.OrdinalIgnoreCase);

  /// <summary>
  /// Uses PapyrusPlacement.Create as the delegate that PlaceAtMe calls.
  /// </summary>
  public PapyrusServerFunctionRegistry() : this(PapyrusPlacement.Create)
  {
  }

  /// <summary>
  /// Registers the quest, objective, inventory and actor calls inline, then lets RegisterNatives
  /// add the rest. Every table write uses the indexer, so a later registration under the same name
  /// replaces an earlier one instead of throwing.
  /// </summary>
  internal PapyrusServerFunctionRegistry(Func<PapyrusExecutionContext, PapyrusPlacementRequest, uint?> placeReference)
  {
    this.placeReference = placeReference;
    // If the target names a different quest, TrySetOtherQuestStage sets that quest's stage.
    // Otherwise the stage goes to the running quest; this includes stage 0 and calls with no
    // target.
    handlers["SetStage"] = (ctx, call) =>
    {
      // ToUInt16 casts without a range check, so -1 becomes 65535 and 70000 becomes 4464.
      ushort stage = ToUInt16(ctx, call.Arguments.ElementAtOrDefault(0));
      if (!TrySetOtherQuestStage(ctx, call.Target, stage))
        SetStage(ctx, stage);
    };
    // This entry only matters because TryInvoke checks handlers before valueHandlers. A bare
    // statement call does nothing, while TryEvaluate reaches the valueHandlers entry and returns
    // StageDone.
    handlers["GetStageDone"] = (_, _) => { };
    // The second argument defaults to true when it is absent. Progress comes from an optional
    // third argument and is 255 when that argument is absent or not a byte.
    handlers["SetObjectiveDisplayed"] = (ctx, call) => SetObjective(ctx,
      ToInt16(ctx, call.Arguments.ElementAtOrDefault(0)), true,
      ToBool(ctx, call.Arguments.ElementAtOrDefault(1), true), Progress(call));
    // Passes displayed=false, so SetObjective takes its completion branch, where the enabled flag
    // has no effect. Progress is fixed at 255.
    handlers["SetObjectiveCompleted"] = (ctx, call) => SetObjective(ctx,
      ToInt16(ctx, call.Arguments.ElementAtOrDefault(0)), false,
      ToBool(ctx, call.Arguments.ElementAtOrDefault(1), true), 255);
    handlers["SetObjectiveFailed"] = (ctx, call) => FailObjective(ctx,
      ToInt16(ctx, call.Arguments.ElementAtOrDefault(0)));
    // ToProgress clamps the progress argument to 0..255, so 300 becomes 255 and -5 becomes 0.
    handlers["SetObjectiveProgress"] = (ctx, call) => SetObjectiveProgress(ctx,
      ToInt16(ctx, call.Arguments.ElementAtOrDefault(0)), ToProgress(ctx, call.Arguments.ElementAtOrDefault(1)));
    // Only writes a log line; no objective state changes.
    handlers["FailAllObjectives"] = (ctx, _) => Logging.Write(LogLevel.Internal,
      "Papyrus FailAllObjectives for {0}", ctx.QuestIndex);
    handlers["CompleteAllObjectives"] = (ctx, _) => CompleteAllObjectives(ctx);
    // Both names share one method, which reads call.Name to decide whether the alias comes from
    // the target or from the second argument.
    handlers["ForceRefTo"] = (ctx, call) => ForceRefIntoAlias(ctx, call);
    handlers["ForceRefIntoAlias"] = (ctx, call) => ForceRefIntoAlias(ctx, call);
    handlers["CompleteQuest"] = (ctx, _) => CompleteQuest(ctx, false);
    handlers["FailQuest"] = (ctx, _) => CompleteQuest(ctx, true);
    // Only writes a log line; the quest keeps running.
    handlers["Stop"] = (ctx, _) => Logging.Write(LogLevel.Internal, "Papyrus Stop for {0}", ctx.QuestIndex);
    handlers["Start"] = (ctx, call) => StartQuestTarget(ctx, call.Target);
    handlers["SendStoryEvent"] = (ctx, call) => SendStoryEvent(ctx, call);
    // Reuses the same delegate instance as SendStoryEvent. The AndWait form does not suspend
    // execution.
    handlers["SendStoryEventAndWait"] = handlers["SendStoryEvent"];
    // The wave is chosen by its index in the storyteller plan's configured waves. The end form
    // looks up that wave's id by the same index.
    handlers["StartConfiguredEncounterWave"] = (ctx, call) => ConfiguredEncounterWave(ctx, call, false);
    handlers["EndConfiguredEncounterWave"] = (ctx, call) => ConfiguredEncounterWave(ctx, call, true);
    handlers["StartWave"] = (ctx, call) => StartEncounterWave(ctx, call);
    handlers["SpawnWave"] = (ctx, call) => StartEncounterWave(ctx, call);
    handlers["SendCustomEvent"] = (ctx, call) => RaiseCustomEvent(ctx, call);
    // Seconds come first and the timer id second. A missing id becomes 0.
    handlers["StartTimer"] = (ctx, call) => StartTimer(ctx,
      ToFloat(ctx, call.Arguments.ElementAtOrDefault(0)), ToInt32(ctx, call.Arguments.ElementAtOrDefault(1)));
    handlers["Show"] = (ctx, call) => ShowMessage(ctx, call.Target);
    // Every Enable and Disable variant, with or without NoWait or TryTo, maps onto the same
    // immediate ToggleReference call, and none of them waits.
    handlers["Enable"] = (ctx, call) => ToggleReference(ctx, call.Target, false);
    handlers["Disable"] = (ctx, call) => ToggleReference(ctx, call.Target, true);
    handlers["EnableNoWait"] = (ctx, call) => ToggleReference(ctx, call.Target, false);
    handlers["TryToEnable"] = (ctx, call) => ToggleReference(ctx, call.Target, false);
    handlers["TryToEnableNoWait"] = (ctx, call) => ToggleReference(ctx, call.Target, false);
    handlers["TryToDisable"] = (ctx, call) => ToggleReference(ctx, call.Target, true);
    handlers["TryToDisableNoWait"] = (ctx, call) => ToggleReference(ctx, call.Target, true);
    // Both TryTo forms and SetValue write the value directly through SetActorValue.
    handlers["TryToSetActorValue"] = (ctx, call) => SetActorValue(ctx, call);
    handlers["TryToSetValue"] = (ctx, call) => SetActorValue(ctx, call);
    handlers["DisableNoWait"] = (ctx, call) => ToggleReference(ctx, call.Target, true);
    handlers["EnableAll"] = (ctx, call) => ToggleCollection(ctx, call.Target, false);
    handlers["DisableAll"] = (ctx, call) => ToggleCollection(ctx, call.Target, true);
    // Only writes a log line; no AI package is evaluated.
    handlers["EvaluatePackage"] = (ctx, call) => Logging.Write(LogLevel.Internal, "Papyrus EvaluatePackage {0}", call.Target);
    handlers["SetValue"] = (ctx, call) => SetActorValue(ctx, call);
    handlers["ModValue"] = (ctx, call) => ModActorValue(ctx, call);
    handlers["ModActorValue"] = (ctx, call) => ModActorValue(ctx, call);
    handlers["AddKeyword"] = (ctx, call) => AddKeyword(ctx, call);
    handlers["RemoveKeyword"] = (ctx, call) => RemoveKeyword(ctx, call);
    handlers["Kill"] = (ctx, call) => KillActor(ctx, call);
    handlers["KillSilent"] = (ctx, call) => KillActor(ctx, call);
    handlers["MoveTo"] = (ctx, call) => MoveTo(ctx, call);
    handlers["PlayAnimation"] = (ctx, call) => PlayObjectAnimation(ctx, call, false);
    handlers["PlayAnimationAndWait"] = (ctx, call) => PlayObjectAnimation(ctx, call, true);
    handlers["PlayGamebryoAnimation"] = (ctx, call) => PlayObjectAnimation(ctx, call, false);
    handlers["SetGameHour"] = (ctx, call) => SetGameHour(ctx, call);
    handlers["AddItem"] = (ctx, call) => AddItem(ctx, call);
    handlers["RemoveItem"] = (ctx, call) => RemoveItem(ctx, call);
    handlers["EquipItem"] = (ctx, call) => EquipItem(ctx, call, true);
    handlers["UnequipItem"] = (ctx, call) => EquipItem(ctx, call, false);
    handlers["RegisterForRemoteEvent"] = (ctx, call) => RemoteEventRegistration(ctx, call, true);
    // Only logs the second argument. No registration is stored, so the matching unregister call
    // below has nothing to undo.
    handlers["RegisterForCustomEvent"] = (ctx, call) => Logging.Write(LogLevel.Internal,
      "Papyrus RegisterForCustomEvent {0}", call.Arguments.ElementAtOrDefault(1));
    handlers["UnregisterForRemoteEvent"] = (ctx, call) => RemoteEventRegistration(ctx, call, false);
    handlers["UnregisterForCustomEvent"] = (_, _) => { };
    handlers["LearnRecipe"] = (ctx, call) => LearnRecipe(ctx, call);
    handlers["AddRecipe"] = (ctx, call) => LearnRecipe(ctx, call);
    // Records a stat for each quest actor. An empty stat name records nothing.
    handlers["IncrementStat"] = (ctx, call) =>
    {
      string statName = StripQuotes(call.Arguments.ElementAtOrDefault(0));
      // Parses with int.TryParse directly instead of ToInt32, so a variable name is not looked up.
      // A missing, non-numeric, zero or negative amount counts as 1: "5" gives 5, while "0" or
      // "-3" gives 1.
      uint amount = int.TryParse(call.Arguments.ElementAtOrDefault(1), out int parsedStatAmount) && parsedStatAmount > 0
        ? (uint)parsedStatAmount
        : 1u;
      if (string.IsNullOrWhiteSpace(statName))
        return;
      foreach (Actor actor in ctx.QuestActors())
        ctx.World?.ChallengeManager?.RecordStat(actor, statName, amount);
    };
    // Does nothing when the actor or the perk cannot be resolved. An empty target falls back to
    // context.Actor through ResolveActor.
    handlers["AddPerk"] = (ctx, call) =>
    {
      Actor actor = ResolveActor(ctx, call.Target);
      if (actor == null ||
          !ResolveForm(ctx, call.Arguments.ElementAtOrDefault(0), out uint perk))
        return;
      ctx.World?.PerkHandler?.ApplyPerk(actor, perk);
    };
    // Returns the resolved id boxed as an object, or null when ResolveForm fails. A resolved 0 is
    // returned as 0, not null.
    valueHandlers["GetForm"] = (ctx, call) =>
      ResolveForm(ctx, call.Arguments.ElementAtOrDefault(0), out uint form) ? form : null;
    // PlaceAtMe is both a value handler and an engine catalog name. This entry wins because both
    // Try methods check the tables before engine natives.
    valueHandlers["PlaceAtMe"] = PlaceAtMe;
    valueHandlers["GetStageDone"] = (ctx, call) =>
      StageDone(ctx, ToUInt16(ctx, call.Arguments.ElementAtOrDefault(0)));
    // Both names read the same local-then-runtime stage.
    valueHandlers["GetCurrentStageID"] = (ctx, _) => CurrentStage(ctx);
    valueHandlers["GetStage"] = (ctx, _) => CurrentStage(ctx);
    valueHandlers["GetValue"] = (ctx, call) => GetActorValue(ctx, call);
    valueHandlers["GetActorValue"] = (ctx, call) => GetActorValue(ctx, call);
    valueHandlers["HasPerk"] = (ctx, call) => HasPerk(ctx, call);
    valueHandlers["HasKeyword"] = (ctx, call) => HasKeyword(ctx, call);
    valueHandlers["GetItemCount"] = (ctx, call) => GetItemCount(ctx, call);
    valueHandlers["GetCount"] = (ctx, call) => GetItemCount(ctx, call);
    valueHandlers["RandomFloat"] = (ctx, call) => RandomFloat(ctx, call);
    valueHandlers["RandomInt"] = (ctx, call) => RandomInt(ctx, call);
    // Returns exactly what GetSelf returns: the Self reference's id when it is set, otherwise the
    // acting actor's id.
    valueHandlers["GetPlayer"] = (ctx, _) => SelfForm(ctx);
    // All four names share ReferenceForm, which returns an entity or form id and never an object.
    valueHandlers["GetReference"] = (ctx, call) => ReferenceForm(ctx, call);
    valueHandlers["GetActorReference"] = (ctx, call) => ReferenceForm(ctx, call);
    valueHandlers["GetActorRef"] = (ctx, call) => ReferenceForm(ctx, call);
    valueHandlers["GetRef"] = (ctx, call) => ReferenceForm(ctx, call);
    valueHandlers["GetSelf"] = (ctx, _) => SelfForm(ctx);
    // Converts the quest index back to its form id. Index 0 yields 0.
    valueHandlers["GetOwningQuest"] = (ctx, _) =>
      ctx.QuestIndex == 0 ? 0u : ctx.QuestIndex.GetFormID<FormIndexLists.Quests>();
    // Runs last, so any name it registers would replace an inline entry with the same name.
    RegisterNatives();
  }

  /// <summary>
  /// Returns true for names in either table or in the engine catalog. A catalog-only name counts as
  /// recognized even though TryInvoke may still return false when no PexIndex method or PEX-bearing
  /// subject exists.
  /// </summary>
  public bool IsRecognizedFunction(string name)
    => !string.IsNullOrWhiteSpace(name)
        && (handlers.ContainsKey(name) || valueHandlers.ContainsKey(name) || EngineFunctions.Contains(name));

  /// <summary>
  /// The first argument names the event source and the second the event name, with quotes stripped.
  /// Registering also records the calling script's name from the __script variable, and that name
  /// may be null.
  /// </summary>
  private static void RemoteEventRegistration(
    PapyrusExecutionContext context,
    PapyrusCall call,
    bool register)
  {
    string targetName = call.Arguments.ElementAtOrDefault(0);
    string eventName = StripQuotes(call.Arguments.ElementAtOrDefault(1));
    // Checks a local variable holding a TesObject before ResolveForm. This is the reverse of
    // ResolveForm's own order, so here a local wins over a property with the same name.
    uint sourceRef = context.Variables.TryGetValue(targetName ?? string.Empty, out object value)
        && value is TesObject variableObject
      ? variableObject.EntityId
      : (ResolveForm(context, targetName, out uint resolved) ? resolved : 0);
    // An unresolved source or an empty event name only writes a log line, for both register and
    // unregister.
    if (sourceRef == 0 || string.IsNullOrWhiteSpace(eventName))
    {
      Logging.Write(LogLevel.Internal, "Papyrus RegisterForRemoteEvent: could not resolve {0} / {1}",
        targetName, eventName);
      return;
    }
    if (!register)
    {
      PapyrusRemoteEvents.Unregister(context, sourceRef, eventName);
      return;
    }
    // The script name is needed only for registration; unregistering uses just the source and the
    // event name.
    string scriptName = context.Variables.TryGetValue("__script", out object scriptValue)
        && scriptValue is PapyrusSourceScript sourceScript
      ? sourceScript.ScriptName
      : null;
    PapyrusRemoteEvents.Register(context, scriptName, sourceRef, eventName);
    Logging.Write(LogLevel.Internal, "Papyrus {0} registered for {1} from {2}",
      scriptName, eventName, sourceRef.ToHex());
  }

  /// <summary>
  /// Resolution order: a local variable holding a TesObject, then a form id naming a live actor,
  /// then a world object, then context.Actor, then context.Self. A non-empty target that cannot be
  /// resolved therefore falls back to the context subject instead of null, unlike ResolveActor.
  /// With no world, only locals and the fallback apply.
  /// </summary>
  private static TesObject ResolveSubject(PapyrusExecutionContext context, string target)
  {
    if (!string.IsNullOrWhiteSpace(target))
    {
      if (context.Variables.TryGetValue(target, out object variable)
          && variable is TesObject variableObject)
        return variableObject;
      if (context.World != null && ResolveForm(context, target, out uint form)
          && (context.World.ActorManager.GetActor(form)
              ?? context.World.GetObject(form)) is { } subject)
        return subject;
    }
    return context.Actor ?? context.Self;
  }

  /// <summary>
  /// Converts one raw argument to the parameter type of a reflected PexIndex method. Object
  /// parameters become a live actor or world object, uint becomes a form id (0 on failure), and
  /// numbers and bools go through the To* parsers. Any other value type gets its default and every
  /// other reference type gets null, so a string parameter receives null rather than the raw text.
  /// </summary>
  private static object CoerceArgument(
    PapyrusExecutionContext context,
    Type type,
    string raw)
  {
    if (type == typeof(TesObject) || type == typeof(Actor))
    {
      return context.World != null && ResolveForm(context, raw, out uint reference)
          ? context.World.ActorManager.GetActor(reference)
              ?? (object)context.World.GetObject(reference)
          : null;
    }
    if (type == typeof(uint)) return ResolveForm(context, raw, out uint value) ? value : 0u;
    if (type == typeof(int)) return ToInt32(context, raw);
    if (type == typeof(float)) return ToFloat(context, raw);
    if (type == typeof(bool)) return ToBool(context, raw);
    // Enum.ToObject accepts values that are not defined members, so 99 yields an enum holding 99.
    if (type.IsEnum) return Enum.ToObject(type, ToInt32(context, raw));
    return type.IsValueType ? Activator.CreateInstance(type) : null;
  }

  /// <summary>
  /// Lookup order: handlers, then valueHandlers with the result dropped, then engine natives.
  /// Returns false when no entry applies, and also when an engine native with a void return has
  /// run.
  /// </summary>
  public bool TryInvoke(PapyrusExecutionContext context, PapyrusCall call)
  {
    if (handlers.TryGetValue(call.Name, out var handler))
    {
      handler(context, call);
      return true;
    }
    if (valueHandlers.TryGetValue(call.Name, out var valueHandler))
    {
      valueHandler(context, call);
      return true;
    }
    return TryInvokeEngineNative(context, call, out _);
  }

  /// <summary>
  /// Prefers producers of values: valueHandlers first, then engine natives, then handlers with a
  /// null result. A name present in both tables therefore returns its value form here.
  /// </summary>
  public bool TryEvaluate(PapyrusExecutionContext context, PapyrusCall call, out object result)
  {
    if (valueHandlers.TryGetValue(call.Name, out var valueHandler))
    {
      result = valueHandler(context, call);
      return true;
    }
    if (TryInvokeEngineNative(context, call, out result))
      return true;
    if (handlers.TryGetValue(call.Name, out var handler))
    {
      handler(context, call);
      result = null;
      return true;
    }
    result = null;
    return false;
  }

  /// <summary>
  /// Maps the call name to a PapyrusFunctionIndex value, maps that value to the tagged
  /// PapyrusVMNode method, and invokes the method on the subject's PEX node. Missing arguments
  /// reach CoerceArgument as null and become 0, false or null. Exceptions are logged at Debug level
  /// and reported as false.
  /// </summary>
  private bool TryInvokeEngineNative(
    PapyrusExecutionContext context,
    PapyrusCall call,
    out object result)
  {
    result = null;
    if (!EngineFunctionIndex.TryGetValue(call.Name, out int index)
        || !PexMethods.TryGetValue(index, out System.Reflection.MethodInfo method))
      return false;
    // An unresolved target falls back to the context subject. A subject without a PEX node cannot
    // run natives.
    TesObject subject = ResolveSubject(context, call.Target);
    if (subject?.PEX == null)
      return false;
    System.Reflection.ParameterInfo[] parameters = method.GetParameters();
    object[] arguments = new object[parameters.Length];
    for (int parameter = 0; parameter < parameters.Length; parameter++)
    {
      arguments[parameter] = CoerceArgument(
        context,
        parameters[parameter].ParameterType,
        call.Arguments.ElementAtOrDefault(parameter));
    }
    try
    {
      // Exceptions thrown inside the method arrive wrapped in TargetInvocationException, and the
      // wrapper's own Message is what gets logged. Argument count or type mismatches are raised
      // directly.
      object value = method.Invoke(subject.PEX, arguments);
      // A void method has already run at this point; false tells the caller there is no value to
      // use.
      if (method.ReturnType == typeof(void))
        return false;
      result = value;
      return true;
    }
    catch (Exception ex)
    {
      Logging.Write(LogLevel.Debug,
        "Papyrus engine function {0} could not be delegated: {1}",
        call.Name, ex.Message);
      return false;
    }
  }

  /// <summary>
  /// Returns true only when the target resolves to a QUST record that the storytellers know and
  /// that differs from the running quest. Stage 0 never takes this route. Only the text before the
  /// first dot is resolved, so "Quest.Alias" resolves Quest. The stage is then applied once for
  /// each quest actor.
  /// </summary>
  private static bool TrySetOtherQuestStage(PapyrusExecutionContext context, string target, ushort stage)
  {
    if (stage == 0 || string.IsNullOrWhiteSpace(target)
        || context.World?.StoryTellers == null
        || !TryGetFormId(context, target, out uint questId) || questId == 0
        || context.World.ESM?.GetRawForm(questId)?.Signature != "QUST"
        || !context.World.StoryTellers.TryResolveQuest(questId, out FormIndexLists.Quests quest)
        || quest == context.QuestIndex)
      return false;

    foreach (Actor actor in context.QuestActors())
      TopicInfoScriptRunner.ApplyQuestStage(context.World, questId, stage, actor,
        $"Papyrus {context.QuestIndex} {target}.SetStage");
    return true;
  }

  /// <summary>
  /// Records the stage on the context, then handles each quest actor. An actor with a storyteller
  /// advances through it; otherwise the actor gets two InvokeQuest messages for its resolved
  /// instance, with QUST first and OBJECT second. Finally the stage is copied onto the EventQuest
  /// runtime when one exists.
  /// </summary>
  private static void SetStage(PapyrusExecutionContext context, ushort stage)
  {
    // The stage is recorded before any actor work, so CurrentStage and StageDone reflect it even
    // when the quest has no actors.
    context.CurrentStage = stage;
    context.StagesDone.Add(stage);
    foreach (Actor actor in context.QuestActors())
    {
      StoryTeller.StoryTeller teller = context.World.StoryTellers?.Get(actor.EntityId, context.QuestIndex);
      if (teller != null)
      {
        teller.SetStage(stage);
        continue;
      }
      uint instance = ResolveQuestInstance(context, actor);
      QuestFlags flags = QuestFlags.StartGameEnabled | QuestFlags.Active
          | QuestFlags.TemporaryItems | QuestFlags.IsShared | QuestFlags.InitializedPlayerMarkers;
      // The two messages carry identical flags and arguments except for the event type.
      context.World.QuestManager.InvokeQuest(actor, instance, context.QuestIndex, stage,
        flags, 0, (uint)BscriptType.kType_QUST, 0, 0, false, false, 0, 0,
        ushort.MaxValue, null, false, 0, false, null, null, null, null, null, 0);
      context.World.QuestManager.InvokeQuest(actor, instance, context.QuestIndex, stage,
        flags, 0, (uint)BscriptType.kType_OBJECT, 0, 0, false, false, 0, 0,
        ushort.MaxValue, null, false, 0, false, null, null, null, null, null, 0);
    }
    EventQuest runtime = context.World.EventQuestManager[context.QuestIndex];
    if (runtime != null)
    {
      runtime.CurrentStage = stage;
      // The Contains check keeps StagesCompleted free of duplicates when the same stage is set
      // twice.
      if (!runtime.StagesCompleted.Contains(stage)) runtime.StagesCompleted.Add(stage);
    }
  }

  /// <summary>
  /// Combines displayed and enabled into two codes. Displayed and enabled gives state 4 with packet
  /// state 1. Displayed but not enabled gives 2 and 2. Not displayed gives 3 and 3. Actors with a
  /// storyteller get the matching teller call instead of raw messages, and then no progress value
  /// is passed.
  /// </summary>
  private static void SetObjective(
    PapyrusExecutionContext context,
    short objective,
    bool displayed,
    bool enabled,
    byte progress)
  {
    short state = displayed
        ? (enabled ? (short)4 : (short)2)
        : (short)3;
    short packetState = displayed
        ? (enabled ? (short)1 : (short)2)
        : (short)3;

    foreach (Actor actor in context.QuestActors())
    {
      StoryTeller.StoryTeller teller = context.World.StoryTellers?.Get(actor.EntityId, context.QuestIndex);
      if (teller != null)
      {
        if (!displayed) teller.CompleteObjective(objective);
        else if (enabled) teller.DisplayObjective(objective);
        else teller.SetObjective(objective, QuestObjectiveState.DisplayedOptional, QuestObjectiveInstanceEvent.UpdateObjective);
        continue;
      }
      uint instance = ResolveQuestInstance(context, actor);
      context.World.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, instance,
        context.QuestIndex,
        [state],
        [objective],
        [packetState],
        0,
        false,
        0,
        null,
        progress,
        false,
        true);
      // Only the displayed-and-enabled case sends a second batch: states 4 then 1 for the same
      // objective, with packet state 1 both times.
      if (displayed && enabled)
      {
        context.World.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, instance,
          context.QuestIndex,
          [4, 1],
          [objective, objective],
          [1, 1],
          0,
          false,
          0,
          null,
          progress,
          false,
          true);
      }
    }
  }

  /// <summary>
  /// Actors with a storyteller call FailObjective with 1. Every other actor gets one batch with
  /// state 5, packet state 5 and progress 255.
  /// </summary>
  private static void FailObjective(PapyrusExecutionContext context, short objective)
  {
    foreach (Actor actor in context.QuestActors())
    {
      StoryTeller.StoryTeller teller = context.World.StoryTellers?.Get(actor.EntityId, context.QuestIndex);
      if (teller != null)
      {
        teller.FailObjective(objective, 1);
        continue;
      }
      uint instance = ResolveQuestInstance(context, actor);
      context.World.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, instance,
        context.QuestIndex,
        [5],
        [objective],
        [5],
        0,
        false,
        0,
        null,
        byte.MaxValue,
        false,
        true);
    }
  }

  /// <summary>
  /// The first argument is "Self" for the running quest, or any form ResolveForm accepts. That form
  /// must match a QUST_XXXXXXXX member of the quest index enum, otherwise nothing happens. For
  /// example, form 0x0012ABCD is looked up as QUST_0012ABCD.
  /// </summary>
  private static void ConfiguredEncounterWave(
    PapyrusExecutionContext context,
    PapyrusCall call,
    bool end)
  {
    if (context.World?.StoryTellers == null)
      return;

    string questArgument = call.Arguments.ElementAtOrDefault(0);
    FormIndexLists.Quests quest = context.QuestIndex;
    // A missing first argument is not treated as Self. ResolveForm then fails on it and the call
    // does nothing.
    if (!string.Equals(questArgument, "Self", StringComparison.OrdinalIgnoreCase))
    {
      if (!ResolveForm(context, questArgument, out uint questFormId))
        return;
      if (!Enum.TryParse($"QUST_{questFormId:X8}", out quest))
        return;
    }

    int wave = ToInt32(context, call.Arguments.ElementAtOrDefault(1));
    foreach (Actor actor in context.QuestActors())
    {
      StoryTeller.StoryTeller teller = context.World.StoryTellers.Get(actor.EntityId, quest);
      // An out-of-range wave index, or an actor without a storyteller for that quest, skips only
      // that actor.
      if (teller == null || wave < 0 || wave >= teller.Plan.ConfiguredEncounterWaves.Count)
        continue;
      string waveId = teller.Plan.ConfiguredEncounterWaves[wave].Id;
      // Ending looks the wave up by its id, while starting passes the index itself.
      if (end)
        teller.EndConfiguredEncounterWave(waveId);
      else
        teller.StartConfiguredEncounterWave(wave);
    }
  }

  /// <summary>
  /// The first argument is a wave reference string with quotes stripped, and the second is a count.
  /// A negative count becomes 0, and values above 65535 wrap in the ushort cast, so 70000 becomes
  /// 4464.
  /// </summary>
  private static void StartEncounterWave(PapyrusExecutionContext context, PapyrusCall call)
  {
    if (context.World?.StoryTellers == null)
      return;

    string waveReference = StripQuotes(call.Arguments.ElementAtOrDefault(0));
    ushort count = (ushort)Math.Max(0, ToInt32(context, call.Arguments.ElementAtOrDefault(1)));
    if (string.IsNullOrWhiteSpace(waveReference))
      return;
    foreach (Actor actor in context.QuestActors())
      context.World.StoryTellers.Get(actor.EntityId, context.QuestIndex)
          ?.StartEncounterWave(waveReference, count);
  }

  /// <summary>
  /// The keyword is the call target, not an argument, and is resolved with ResolveForm. An
  /// unresolved or 0 keyword, or a world without a StoryManager, only writes a log line. Otherwise
  /// one script event is raised for each quest actor.
  /// </summary>
  private static void SendStoryEvent(PapyrusExecutionContext context, PapyrusCall call)
  {
    if (context.World?.StoryManager == null
        || !ResolveForm(context, call.Target, out uint keyword) || keyword == 0)
    {
      Logging.Write(LogLevel.Internal, "Papyrus SendStoryEvent unresolved keyword {0}", call.Target);
      return;
    }

    foreach (Actor actor in context.QuestActors())
    {
      Logging.Write(LogLevel.Internal, "Papyrus SendStoryEvent keyword 0x{0:X8} actor 0x{1:X8}",
        keyword, actor.EntityId);
      context.World.StoryManager.InvokeScriptEvent(new()
      {
        actor = actor,
        keywordID = keyword
      });
    }
  }

  /// <summary>
  /// ForceRefTo is called on the alias, so its alias comes from the call target; ForceRefIntoAlias
  /// passes the alias as its second argument. The reference in the first argument is resolved once,
  /// then each quest actor's storyteller fills the alias with it. Actors without a storyteller, or
  /// whose alias cannot be found, are skipped.
  /// </summary>
  private static void ForceRefIntoAlias(PapyrusExecutionContext context, PapyrusCall call)
  {
    if (context.World?.StoryTellers == null) return;
    bool aliasFirst = call.Name.Equals("ForceRefTo", StringComparison.OrdinalIgnoreCase);
    string reference = call.Arguments.ElementAtOrDefault(0);
    string aliasArg = aliasFirst ? call.Target : call.Arguments.ElementAtOrDefault(1);
    if (!ResolveForm(context, reference, out uint refFormId)) return;
    // a live reference is filled by its entity id, otherwise by the form id itself
    uint refId = context.World.ActorManager.GetActor(refFormId)
          ?.EntityId ?? context.World.GetObject(refFormId)?.EntityId ?? refFormId;
    foreach (Actor actor in context.QuestActors())
    {
      StoryTeller.StoryTeller teller = context.World.StoryTellers.Get(actor.EntityId, context.QuestIndex);
      if (teller == null) continue;
      int aliasId = ResolveAliasId(teller, aliasArg);
      if (aliasId < 0) continue;
      teller.FillAlias((uint)aliasId, refId, refFormId);
      Logging.Write(LogLevel.Internal, "Papyrus ForceRefIntoAlias: alias 0x{0:X} <- ref 0x{1:X8} (entity 0x{2:X8}) on {3}",
        aliasId, refFormId, refId, context.QuestIndex);
    }
  }

  /// <summary>Resolves a ForceRefIntoAlias alias argument – numeric alias id
  /// or alias variable name looked up in the quest plan's bindings.</summary>
  private static int ResolveAliasId(StoryTeller.StoryTeller teller, string aliasArg)
  {
    if (string.IsNullOrWhiteSpace(aliasArg)) return -1;
    // A numeric string is used directly, even when negative, so "-1" gives -1 and the caller skips
    // that actor.
    if (int.TryParse(aliasArg, out int numeric)) return numeric;
    // Only bindings that carry an alias id count, and the first case-insensitive name match wins.
    // No plan or no match gives -1.
    return teller.Plan?.Bindings.FirstOrDefault(b => b.AliasId.HasValue
      && string.Equals(b.Name, aliasArg, StringComparison.OrdinalIgnoreCase))?.AliasId ?? -1;
  }

  /// <summary>
  /// Unlike the other objective calls, this one does not consult storytellers. It sends each quest
  /// actor a raw batch with state 4 and packet state 1 that carries the progress byte.
  /// </summary>
  private static void SetObjectiveProgress(
    PapyrusExecutionContext context,
    short objective,
    byte progress)
  {
    foreach (Actor actor in context.QuestActors())
    {
      uint instance = ResolveQuestInstance(context, actor);
      context.World.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, instance,
        context.QuestIndex,
        [4],
        [objective],
        [1],
        0,
        false,
        0,
        null,
        progress,
        false,
        true);
    }
  }

  /// <summary>
  /// Runs the named event through a new interpreter over the shared source repository, against this
  /// same context object. Quotes around the name are stripped, and an empty name does nothing.
  /// </summary>
  private static void RaiseCustomEvent(PapyrusExecutionContext context, PapyrusCall call)
  {
    string eventName = StripQuotes(call.Arguments.ElementAtOrDefault(0));
    if (string.IsNullOrWhiteSpace(eventName))
      return;
    Logging.Write(LogLevel.Internal, "Papyrus SendCustomEvent {0} for {1}", eventName, context.QuestIndex);
    PapyrusSourceInterpreter interpreter = new(PapyrusSourceRepository.Shared, new PapyrusServerFunctionRegistry());
    interpreter.RunEvent(context, eventName);
  }

  /// <summary>
  /// A recipe that is unresolved or 0 only writes a log line. An empty target, or a target that
  /// ResolveActor cannot find, teaches the recipe to every quest actor instead of one.
  /// </summary>
  private static void LearnRecipe(PapyrusExecutionContext context, PapyrusCall call)
  {
    if (!ResolveForm(context, call.Arguments.ElementAtOrDefault(0), out uint recipe) || recipe == 0)
    {
      Logging.Write(LogLevel.Internal, "Papyrus LearnRecipe unresolved recipe {0}",
        call.Arguments.ElementAtOrDefault(0));
      return;
    }
    Actor actor = string.IsNullOrWhiteSpace(call.Target) ? null : ResolveActor(context, call.Target);
    foreach (Actor target in actor == null ? context.QuestActors() : [actor])
      context.World?.Inventories?.LearnRecipe(target, recipe);
  }

  /// <summary>
  /// The first argument is the actor value form and the second is the value. A missing value sets
  /// 0.
  /// </summary>
  private static void SetActorValue(PapyrusExecutionContext context, PapyrusCall call)
  {
    Actor actor = ResolveActor(context, call.Target);
    if (actor == null)
      return;
    if (ResolveForm(context, call.Arguments.ElementAtOrDefault(0), out uint avif))
      actor.SetActorValue(avif, ToFloat(context, call.Arguments.ElementAtOrDefault(1)));
  }

  /// <summary>
  /// Keywords are stored on the actor as a 0x-prefixed eight-digit hex token from KeywordToken, for
  /// example 0x0001ABCD.
  /// </summary>
  private static void AddKeyword(PapyrusExecutionContext context, PapyrusCall call)
  {
    Actor actor = ResolveActor(context, call.Target);
    if (actor == null)
      return;
    if (ResolveForm(context, call.Arguments.ElementAtOrDefault(0), out uint keyword))
      actor.SetKeyword(KeywordToken(keyword));
  }

  /// <summary>
  /// Removes the same hex token that AddKeyword writes, so a keyword stored as raw text is not
  /// removed here.
  /// </summary>
  private static void RemoveKeyword(PapyrusExecutionContext context, PapyrusCall call)
  {
    Actor actor = ResolveActor(context, call.Target);
    if (actor == null)
      return;
    if (ResolveForm(context, call.Arguments.ElementAtOrDefault(0), out uint keyword))
      actor.DeleteKeyword(KeywordToken(keyword));
  }

  /// <summary>
  /// Reads the current value through GetActorValue with the same call, so the target and the first
  /// argument are resolved a second time. It then writes the current value plus the delta; for
  /// example, current 50 with delta -10 writes 40.
  /// </summary>
  private static void ModActorValue(PapyrusExecutionContext context, PapyrusCall call)
  {
    Actor actor = ResolveActor(context, call.Target);
    if (actor == null || !ResolveForm(context, call.Arguments.ElementAtOrDefault(0), out uint avif))
      return;
    float current = ToFloatValue(GetActorValue(context, call));
    float delta = ToFloat(context, call.Arguments.ElementAtOrDefault(1));
    actor.SetActorValue(avif, current + delta);
  }

  /// <summary>
  /// Kill and KillSilent behave the same. An unresolved target does nothing.
  /// </summary>
  private static void KillActor(PapyrusExecutionContext context, PapyrusCall call)
  {
    ResolveActor(context, call.Target)?.SetDead("Papyrus Kill", false, true, false, false);
  }

  /// <summary>
  /// Moves the target to the anchor named by the first argument, plus an optional x/y/z offset from
  /// arguments two to four. The anchor must be a live actor or a world object. A target that
  /// resolves to a form with no live actor is first offered to SpawnHoldingCellActor.
  /// </summary>
  private static void MoveTo(PapyrusExecutionContext context, PapyrusCall call)
  {
    if (context.World == null || !ResolveForm(context, call.Arguments.ElementAtOrDefault(0), out uint anchorForm))
      return;
    TesObject anchor = context.World.ActorManager.GetActor(anchorForm)
        ?? context.World.GetObject(anchorForm);
    if (anchor == null)
      return;
    Vector3 offset = new(
      ToFloat(context, call.Arguments.ElementAtOrDefault(1)),
      ToFloat(context, call.Arguments.ElementAtOrDefault(2)),
      ToFloat(context, call.Arguments.ElementAtOrDefault(3)));
    // For example, an anchor at (100, 200, 0) with offset (0, 0, 50) gives the destination (100,
    // 200, 50). Missing offsets are 0.
    Vector3 destination = anchor.Position + offset;
    CellManager cellManager = context.World.CellManager;
    // Only a target that is not a local variable and resolves to a form without a live actor can
    // spawn here. A null spawn result falls through to the ordinary move below.
    if (!string.IsNullOrWhiteSpace(call.Target) && !context.Variables.ContainsKey(call.Target)
        && ResolveForm(context, call.Target, out uint subjectForm)
        && context.World.ActorManager.GetActor(subjectForm) == null
        && cellManager.SpawnHoldingCellActor(subjectForm, anchor, destination) != null)
      return;
    TesObject subject = ResolveSubject(context, call.Target);
    if (subject == null)
      return;
    if (subject is Actor actor)
    {
      // When the anchor is in a holding cell, an actor without a session is parked instead of
      // teleported. An actor with a session stays where it is.
      if (cellManager.IsHoldingCell(anchor.LocationId))
      {
        if (actor.Session == null)
          cellManager.SetActorParked(actor, true);
        return;
      }
      context.World.Teleport(actor, destination);
      // After reaching an ordinary destination, an actor without a session that was disabled is
      // unparked.
      if (actor.Session == null && actor.Disabled)
        cellManager.SetActorParked(actor, false);
    }
    else
    {
      // Non-actors are repositioned at the anchor's location, without network sync.
      subject.SetPosition(destination, subject.Rotation, anchor.LocationId,
        dontFlagUpdate: true, movementType: 0x00332260, seq: MotionSequence.Walk);
    }
  }

  /// <summary>
  /// Starts the animation with its duration from ESM, which is 0 when there is no ESM. The wait
  /// form suspends the script and leaves the subject, sequence and duration on the context for
  /// resumption. The second argument only changes the log line.
  /// </summary>
  private static void PlayObjectAnimation(PapyrusExecutionContext context, PapyrusCall call, bool wait)
  {
    if (context.World == null)
      return;
    TesObject subject = ResolveSubject(context, call.Target);
    if (subject == null)
      return;
    string sequence = ToPapyrusString(context, call.Arguments.ElementAtOrDefault(0));
    if (string.IsNullOrWhiteSpace(sequence))
      return;
    float duration = 0;
    // With no ESM the conditional call is skipped entirely and the duration stays 0.
    context.World.ESM?.TryGetObjectAnimationDuration(subject, sequence, out duration);
    context.World.QuestManager.AnimateObject(subject, sequence, "SyncedAnimProgress", 0, duration);
    if (wait)
    {
      string anchor = ToPapyrusString(context, call.Arguments.ElementAtOrDefault(1));
      context.SuspendExecution = true;
      context.PendingAnimationObject = subject;
      context.PendingAnimationSequence = sequence;
      context.PendingAnimationFallbackSeconds = duration;
      context.PendingAnimationPaddingSeconds = 0;
      Logging.Write(LogLevel.Internal, "Papyrus PlayAnimationAndWait {0} on {1}, waiting for {2} ({3:0.###}s)",
        sequence, subject.EntityId.ToHex(), string.IsNullOrWhiteSpace(anchor) ? sequence : anchor, duration);
    }
    else
    {
      Logging.Write(LogLevel.Internal, "Papyrus {0} {1} on {2} ({3:0.###}s)",
        call.Name, sequence, subject.EntityId.ToHex(), duration);
    }
  }

  /// <summary>
  /// Writes the same hour to both Hour and GameHour without a range check, so 25 is stored as 25.
  /// </summary>
  private static void SetGameHour(PapyrusExecutionContext context, PapyrusCall call)
  {
    if (context.World == null)
      return;
    float hour = ToFloat(context, call.Arguments.ElementAtOrDefault(0));
    context.World.Hour = hour;
    context.World.GameHour = hour;
  }

  /// <summary>
  /// Unboxes float, int and double. Any other type, including null, counts as 0.
  /// </summary>
  private static float ToFloatValue(object value)
    => value switch
    {
      float f => f,
      int i => i,
      double d => (float)d,
      _ => 0f
    };

  /// <summary>
  /// Returns a numeric value for float, short and bool actor values, with bool read as 1 or 0. An
  /// unresolved actor, an unresolved form or any other value kind gives 0.
  /// </summary>
  private static object GetActorValue(PapyrusExecutionContext context, PapyrusCall call)
  {
    Actor actor = ResolveActor(context, call.Target);
    if (actor == null || !ResolveForm(context, call.Arguments.ElementAtOrDefault(0), out uint avif))
      return 0f;
    return actor.GetActorValue(avif) switch
    {
      Server76.Logic.Data.Snapshots.Components.BaseComponentTypes.FloatActorValue value => value.Value,
      Server76.Logic.Data.Snapshots.Components.BaseComponentTypes.ShortActorValue value => value.Value,
      Server76.Logic.Data.Snapshots.Components.BaseComponentTypes.BoolActorValue value => value.Value ? 1f : 0f,
      _ => 0f
    };
  }

  /// <summary>
  /// Accepts positional or name=value arguments in the order akFormToPlace, aiCount,
  /// abForcePersist, abInitiallyDisabled, abDeleteWhenAble; the last four default to 1, False,
  /// False and True. An unknown name, an extra positional argument or a repeated slot makes the
  /// call return null. The form is placed count times and the last created id is returned. A failed
  /// placement returns null, while earlier placements stay.
  /// </summary>
  private object PlaceAtMe(PapyrusExecutionContext context, PapyrusCall call)
  {
    string[] names =
    [
      "akFormToPlace", "aiCount", "abForcePersist", "abInitiallyDisabled", "abDeleteWhenAble"
    ];
    string[] values = [null, "1", "False", "False", "True"];
    HashSet<int> seen = [];
    for (int position = 0; position < call.Arguments.Count; position++)
    {
      string raw = call.Arguments[position];
      int equals = raw.IndexOf('=');
      // For example, (Chair, aiCount=3) fills slot 0 by position and slot 1 by name. In
      // (aiCount=3, Chair), slot 1 is set first and then Chair lands at position 1, a repeat, so
      // the call fails.
      int index = equals < 0
          ? position
          : Array.FindIndex(names,
              name => name.Equals(raw[..equals].Trim(), StringComparison.OrdinalIgnoreCase));
      if (index < 0 || index >= values.Length || !seen.Add(index))
        return null;
      values[index] = equals < 0 ? raw : raw[(equals + 1)..].Trim();
    }
    uint target;
    // An empty or Self target places at SelfForm. Any other target must resolve.
    if (string.IsNullOrWhiteSpace(call.Target) || call.Target.Equals("Self", StringComparison.OrdinalIgnoreCase))
      target = SelfForm(context);
    else if (!ResolveForm(context, call.Target, out target))
      return null;
    if (target == 0 || !ResolveForm(context, values[0], out uint form) || form == 0)
      return null;
    int count = ToInt32(context, values[1]);
    // A count of 0 or less, including an unparsable count, places nothing and returns null.
    if (count <= 0)
      return null;
    PapyrusPlacementRequest request = new(
      target,
      form,
      ToBool(context, values[2]),
      ToBool(context, values[3]),
      ToBool(context, values[4], true));
    uint? created = null;
    for (int index = 0; index < count; index++)
    {
      created = placeReference(context, request);
      if (!created.HasValue || created.Value == 0)
        return null;
    }
    return created ?? (object)null;
  }

  /// <summary>
  /// Returns the target only when it resolves to a non-actor world object located in a holding
  /// cell. Actors, unresolved names and ordinary world objects give null, which sends AddItem and
  /// RemoveItem down their actor path.
  /// </summary>
  private static TesObject ResolveHoldingContainer(PapyrusExecutionContext context, string target)
  {
    if (context.World == null || string.IsNullOrWhiteSpace(target)
        || !ResolveForm(context, target, out uint reference)
        || context.World.ActorManager.GetActor(reference) != null)
      return null;
    TesObject container = context.World.GetObject(reference);
    return container != null && context.World.CellManager.IsHoldingCell(container.LocationId)
        ? container : null;
  }

  /// <summary>
  /// Items go to a holding-cell container by its entity id; otherwise the target must resolve to an
  /// actor. The count is the second argument raised to at least 1, so "0" or "-2" still adds one
  /// item. Both paths pass identical transfer flags.
  /// </summary>
  private static void AddItem(PapyrusExecutionContext context, PapyrusCall call)
  {
    TesObject container = ResolveHoldingContainer(context, call.Target);
    if (container != null)
    {
      if (ResolveForm(context, call.Arguments.ElementAtOrDefault(0), out uint containerForm))
        context.World.Inventories.AddItem(container.EntityId, containerForm,
          call.Arguments.Count > 1 ? Math.Max(1, ToInt32(context, call.Arguments[1])) : 1,
          -2, true, Server76.Logic.Data.Snapshots.Structs.ItemTransferReason.Script,
          false, false, null, false, true, false, false, false, false);
      // Returns even when the item does not resolve, so a container target never falls through to
      // the actor path.
      return;
    }

    Actor actor = ResolveActor(context, call.Target);
    if (context.World == null || actor == null
        || !ResolveForm(context, call.Arguments.ElementAtOrDefault(0), out uint item))
      return;
    int count = call.Arguments.Count > 1
        ? Math.Max(1, ToInt32(context, call.Arguments[1]))
        : 1;
    context.World.Inventories.AddItem(actor, item, count,
      -2, true, Server76.Logic.Data.Snapshots.Structs.ItemTransferReason.Script,
      false, false, null, false, true, false, false, false, false);
  }

  /// <summary>
  /// Follows the same container-then-actor split and the same minimum count of 1 as AddItem. Only
  /// the actor path asks for the removal to show on the HUD.
  /// </summary>
  private static void RemoveItem(PapyrusExecutionContext context, PapyrusCall call)
  {
    TesObject container = ResolveHoldingContainer(context, call.Target);
    if (container != null)
    {
      if (ResolveForm(context, call.Arguments.ElementAtOrDefault(0), out uint containerForm))
        context.World.Inventories.RemoveSome(container.EntityId, containerForm,
          (uint)(call.Arguments.Count > 1
            ? Math.Max(1, ToInt32(context, call.Arguments[1]))
            : 1));
      return;
    }

    Actor actor = ResolveActor(context, call.Target);
    if (context.World == null || actor == null
        || !ResolveForm(context, call.Arguments.ElementAtOrDefault(0), out uint item))
      return;
    uint count = (uint)(call.Arguments.Count > 1
        ? Math.Max(1, ToInt32(context, call.Arguments[1]))
        : 1);
    context.World.Inventories.RemoveSome(actor.EntityId, item, count,
      showOnHUD: true);
  }

  /// <summary>
  /// Equips or unequips the resolved item on the resolved actor. An unresolved actor or item does
  /// nothing.
  /// </summary>
  private static void EquipItem(PapyrusExecutionContext context, PapyrusCall call, bool equip)
  {
    Actor actor = ResolveActor(context, call.Target);
    if (context.World == null || actor == null
        || !ResolveForm(context, call.Arguments.ElementAtOrDefault(0), out uint item))
      return;
    context.World.Inventories.Equip(actor.EntityId, equip, item,
      showOnHUD: true);
  }

  /// <summary>
  /// Returns 0 when the actor, the item or the inventory entry is missing.
  /// </summary>
  private static object GetItemCount(PapyrusExecutionContext context, PapyrusCall call)
  {
    Actor actor = ResolveActor(context, call.Target);
    return actor == null || !ResolveForm(context, call.Arguments.ElementAtOrDefault(0), out uint item)
        ? 0
        : (int)(actor.Inventory?.GetItem(item)?.Count ?? 0);
  }

  /// <summary>
  /// A nonzero local stage wins. Only when the context has no nonzero stage does it read the
  /// EventQuest runtime, and it gives 0 when that runtime is absent as well.
  /// </summary>
  private static int CurrentStage(PapyrusExecutionContext context)
  {
    if (context.CurrentStage != 0)
      return context.CurrentStage;
    return context.World?.EventQuestManager[context.QuestIndex]?.CurrentStage ?? 0;
  }

  /// <summary>
  /// Checks the context's stage set and then the runtime's completed list, so a stage counts as
  /// done if either one records it.
  /// </summary>
  private static bool StageDone(PapyrusExecutionContext context, ushort stage)
  {
    if (context.StagesDone.Contains(stage))
      return true;
    EventQuest runtime = context.World?.EventQuestManager[context.QuestIndex];
    return runtime != null && runtime.StagesCompleted.Contains(stage);
  }

  /// <summary>
  /// Compares the resolved perk form id against the actor's ActorPerkIndexes.
  /// </summary>
  private static object HasPerk(PapyrusExecutionContext context, PapyrusCall call)
  {
    Actor actor = ResolveActor(context, call.Target);
    return actor != null
        && ResolveForm(context, call.Arguments.ElementAtOrDefault(0), out uint perk)
        && actor.ActorPerkIndexes.Contains(perk);
  }

  /// <summary>
  /// Matches either the hex token that AddKeyword writes or the raw argument text. For example,
  /// "0x1ABCD" resolves to 0x0001ABCD, and both "0x0001ABCD" and "0x1ABCD" are checked.
  /// </summary>
  private static object HasKeyword(PapyrusExecutionContext context, PapyrusCall call)
  {
    Actor actor = ResolveActor(context, call.Target);
    if (actor == null
        || !ResolveForm(context, call.Arguments.ElementAtOrDefault(0), out uint keyword))
      return false;
    return actor.HasKeyword(KeywordToken(keyword))
        || actor.HasKeyword(call.Arguments.ElementAtOrDefault(0) ?? string.Empty);
  }

  /// <summary>
  /// Scales NextDouble into [min, max). Reversed bounds still produce a value, in (max, min].
  /// </summary>
  private static object RandomFloat(PapyrusExecutionContext context, PapyrusCall call)
  {
    float minimum = ToFloat(context, call.Arguments.ElementAtOrDefault(0));
    float maximum = ToFloat(context, call.Arguments.ElementAtOrDefault(1));
    return minimum + (float)Rng.NextDouble() * (maximum - minimum);
  }

  /// <summary>
  /// Includes both bounds, because Random.Next excludes its upper limit and the code adds 1: bounds
  /// 1 and 6 give 1 to 6. Equal or reversed bounds return the minimum.
  /// </summary>
  private static object RandomInt(PapyrusExecutionContext context, PapyrusCall call)
  {
    int minimum = ToInt32(context, call.Arguments.ElementAtOrDefault(0));
    int maximum = ToInt32(context, call.Arguments.ElementAtOrDefault(1));
    return maximum <= minimum ? minimum : Rng.Next(minimum, maximum + 1);
  }

  /// <summary>
  /// Self's id wins over the actor's id. Gives 0 when neither exists.
  /// </summary>
  private static uint SelfForm(PapyrusExecutionContext context)
      => context.Self?.EntityId ?? context.Actor?.EntityId ?? 0;

  /// <summary>
  /// A local variable holding an object yields its entity id; otherwise the target is resolved as a
  /// form. An id of 0 becomes null, and no target returns the context's own id.
  /// </summary>
  private static object ReferenceForm(PapyrusExecutionContext context, PapyrusCall call)
  {
    if (!string.IsNullOrWhiteSpace(call.Target))
    {
      if (context.Variables.TryGetValue(call.Target, out object variable)
          && variable is TesObject reference)
        return reference.EntityId == 0 ? null : reference.EntityId;
      return ResolveForm(context, call.Target, out uint formId) && formId != 0 ? formId : null;
    }
    uint self = SelfForm(context);
    return self == 0 ? null : self;
  }

  /// <summary>
  /// Only actors with a storyteller are affected. The others get no message.
  /// </summary>
  private static void CompleteAllObjectives(PapyrusExecutionContext context)
  {
    foreach (Actor actor in context.QuestActors())
    {
      StoryTeller.StoryTeller teller = context.World.StoryTellers?.Get(actor.EntityId, context.QuestIndex);
      teller?.CompleteAllDisplayedObjectives();
    }
  }

  /// <summary>
  /// Actors with a storyteller complete or fail the quest through it. Every other actor gets three
  /// InvokeQuest messages, in the order STAG, REFR, ALIAS, with stage 9999 when failed and 10000
  /// when completed. The flags add RunOnceDone to the set that SetStage uses.
  /// </summary>
  private static void CompleteQuest(PapyrusExecutionContext context, bool failed)
  {
    ushort stage = failed ? (ushort)9999 : (ushort)10000;
    foreach (Actor actor in context.QuestActors())
    {
      StoryTeller.StoryTeller teller = context.World.StoryTellers?.Get(actor.EntityId, context.QuestIndex);
      if (teller != null)
      {
        if (failed) teller.FailQuest();
        else teller.CompleteQuest();
        continue;
      }
      uint instance = ResolveQuestInstance(context, actor);
      QuestFlags flags = QuestFlags.StartGameEnabled | QuestFlags.RunOnceDone | QuestFlags.Active
          | QuestFlags.TemporaryItems | QuestFlags.IsShared | QuestFlags.InitializedPlayerMarkers;
      context.World.QuestManager.InvokeQuest(actor, instance, context.QuestIndex, stage, flags, 0,
        (uint)BscriptType.kType_STAG, 0, 0, false, false, 0, 0, ushort.MaxValue, null, false, 0,
        false, null, null, null, null, null, 0);
      context.World.QuestManager.InvokeQuest(actor, instance, context.QuestIndex, stage, flags, 0,
        (uint)BscriptType.kType_REFR, 0, 0, false, false, 0, 0, ushort.MaxValue, null, false, 0,
        false, null, null, null, null, null, 0);
      context.World.QuestManager.InvokeQuest(actor, instance, context.QuestIndex, stage, flags, 0,
        (uint)BscriptType.kType_ALIAS, 0, 0, false, false, 0, 0, ushort.MaxValue, null, false, 0,
        false, null, null, null, null, null, 0);
    }
  }

  /// <summary>
  /// Schedules a real-time timer, so the callback runs OnTimer rather than OnTimerGameTime.
  /// </summary>
  private static void StartTimer(PapyrusExecutionContext context, float seconds, int timerId)
  {
    StartScriptTimer(context, seconds, timerId, false);
  }

  /// <summary>
  /// The message is the call target. It is shown only when its form maps to a nonzero message
  /// index, and then only to quest actors that have a session; anything else just writes a log
  /// line.
  /// </summary>
  private static void ShowMessage(PapyrusExecutionContext context, string target)
  {
    if (TryGetFormId(context, target, out uint messageId))
    {
      uint messageIndex = context.World.DataService.GetMESGIndex(messageId);
      if (messageIndex != 0)
      {
        foreach (Actor actor in context.QuestActors())
          if (actor.Session != null)
            context.World.ShowQPAnnounceOne(actor.Session, (FormIndexLists.MessagesForms)messageIndex,
              FormIndexLists.SoundDescriptors.GENERIC);
        return;
      }
    }
    Logging.Write(LogLevel.Internal, "Papyrus Show {0}", target);
  }

  /// <summary>
  /// The ESM signature of the target decides the action. A SCEN is queued on each distinct
  /// storyteller of the running quest, limited to the context's instance when one is set. A QUST is
  /// started for the context's player session. Any other record type is ignored.
  /// </summary>
  private static void StartQuestTarget(PapyrusExecutionContext context, string target)
  {
    if (!TryGetFormId(context, target, out uint formId) || formId == 0)
    {
      Logging.Write(LogLevel.Internal, "Papyrus Start unresolved target {0}", target);
      return;
    }

    string targetSignature = context.World?.ESM?.GetRawForm(formId)?.Signature;
    if (targetSignature == "SCEN")
    {
      // Distinct drops repeated storyteller objects, so a storyteller returned for several actors
      // queues the scene once.
      foreach (StoryTeller.StoryTeller teller in context.QuestActors()
          .Select(actor => context.World.StoryTellers?.Get(actor.EntityId, context.QuestIndex))
          .Where(teller => teller != null && (context.QuestInstanceId == 0
              || teller.InstanceID == context.QuestInstanceId))
          .Distinct())
      {
        if (!teller.TryQueueAuthoredScene(formId))
          Logging.Write(LogLevel.Internal, "Papyrus Start: could not queue scene 0x{0:X8} for {1}",
            formId, context.QuestIndex);
      }
      return;
    }
    if (targetSignature != "QUST")
      return;

    // a quest can only be started for a player session
    AccountSession session = context.Session;
    if (session == null)
      return;
    Logging.Write(LogLevel.Internal, "Papyrus Start: starting quest 0x{0:X8} for player 0x{1:X8} (from {2})",
        formId, context.Actor?.EntityId ?? 0, context.QuestIndex);
    context.World.StoryManager.StartQuestPlayer(formId, session,
      new StoryManagerEventData { actor = context.Actor });
  }

  /// <summary>
  /// Resolves the target and inverts the disabled flag into CellManager's enabled state.
  /// </summary>
  private static void ToggleReference(PapyrusExecutionContext context, string target, bool disabled)
  {
    if (!ResolveForm(context, target, out uint reference))
    {
      Logging.Write(LogLevel.Internal, "Papyrus {0} unresolved reference {1}",
        disabled ? "Disable" : "Enable", target);
      return;
    }
    context.World.CellManager.SetWorldReferenceEnabled(reference, enabled: !disabled);
  }

  /// <summary>
  /// Sets Disabled on the running quest's registered quest objects whose object form equals the
  /// target; objects the ObjectManager does not find are skipped. Unlike ToggleReference, this
  /// writes the flag directly rather than going through CellManager.
  /// </summary>
  private static void ToggleCollection(PapyrusExecutionContext context, string target, bool disabled)
  {
    if (!ResolveForm(context, target, out uint formId))
    {
      Logging.Write(LogLevel.Internal, "Papyrus {0} unresolved collection {1}",
        disabled ? "DisableAll" : "EnableAll", target);
      return;
    }

    foreach (QuestObjects quest in context.World.QuestManager.eventQuestObjects.Where(item =>
        item.QuestIndex == context.QuestIndex && item.questObject == formId))
    {
      TesObject reference = context.World.ObjectManager[quest.questObject];
      if (reference != null)
        reference.Disabled = disabled;
    }
  }

  /// <summary>
  /// Prefers the context's instance id, then the actor's own quest instance sequence, then the
  /// event-quest manager's instance id for the quest.
  /// </summary>
  private static uint ResolveQuestInstance(PapyrusExecutionContext context, Actor actor)
  {
    if (context.QuestInstanceId != 0)
      return context.QuestInstanceId;
    return actor.GetQuestInstance(context.QuestIndex)?.QuestSequence
        ?? context.World.EventQuestManager.GetInstanceID(context.QuestIndex);
  }

  /// <summary>
  /// Reads the third argument as a byte. "300", "-1" or a missing argument gives 255.
  /// </summary>
  private static byte Progress(PapyrusCall call)
  {
    return call.Arguments.Count >= 3 && byte.TryParse(call.Arguments[2], out byte value)
        ? value
        : byte.MaxValue;
  }

  /// <summary>
  /// Resolution order: a local variable holding an Actor, then a form that resolves to a live
  /// actor. Any other non-empty target returns null unless it is "self" in any case. An empty
  /// target or "self" gives context.Actor.
  /// </summary>
  private static Actor ResolveActor(PapyrusExecutionContext context, string target)
  {
    if (!string.IsNullOrWhiteSpace(target))
    {
      if (context.Variables.TryGetValue(target, out object variable) && variable is Actor actor)
        return actor;
      if (context.World != null && ResolveForm(context, target, out uint formId)
          && context.World.ActorManager.GetActor(formId) is { } byForm)
        return byForm;
      if (!target.Equals("self", StringComparison.OrdinalIgnoreCase))
        return null;
    }
    return context.Actor;
  }

  /// <summary>
  /// Resolution order: context properties; then a local variable holding an object (its entity id),
  /// a uint or an int; then a hex literal; then the editor-id fallback. Since only properties and
  /// variables come before the hex parse, a name such as "Cafe" becomes 0xCAFE before editor ids
  /// are tried.
  /// </summary>
  private static bool ResolveForm(PapyrusExecutionContext context, string name, out uint formId)
  {
    formId = 0;
    if (string.IsNullOrWhiteSpace(name))
      return false;
    // Trimmed first, so property and variable keys match without surrounding spaces.
    name = name.Trim();
    if (context.Properties.TryGetValue(name, out formId))
      return true;
    if (context.Variables.TryGetValue(name, out object variable))
    {
      if (variable is TesObject reference)
      {
        formId = reference.EntityId;
        return true;
      }
      if (variable is uint value)
      {
        formId = value;
        return true;
      }
      if (variable is int signedValue)
      {
        // A negative int keeps its bits, so -1 becomes 0xFFFFFFFF.
        formId = (uint)signedValue;
        return true;
      }
    }
    // Replace removes every lowercase "0x" anywhere in the name. An uppercase "0X1F" is left as is
    // and does not parse as hex.
    if (uint.TryParse(name.Replace("0x", string.Empty), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out formId))
      return true;
    return TryResolveUnboundProperty(context, name, out formId);
  }

  /// <summary>
  /// Only identifier-like names are tried: at least three characters, a letter or underscore first,
  /// then letters, digits or underscores, and only when a world exists. Names starting with Alias_
  /// read the entity that already fills that alias. All other names go through the cached editor-id
  /// probe.
  /// </summary>
  private static bool TryResolveUnboundProperty(PapyrusExecutionContext context, string name, out uint formId)
  {
    formId = 0;
    if (context.World == null || name.Length < 3
        || (!char.IsLetter(name[0]) && name[0] != '_')
        || name.Any(c => !char.IsLetterOrDigit(c) && c != '_'))
      return false;
    // an alias datum is not a declared property – it is the form already
    // bound to that alias for this quest instance
    if (name.StartsWith("Alias_", StringComparison.OrdinalIgnoreCase)
        && context.QuestIndex != 0)
    {
      foreach (Actor actor in context.QuestActors())
      {
        StoryTeller.StoryTeller teller = context.World.StoryTellers?.Get(actor.EntityId, context.QuestIndex);
        // name[6..] drops the "Alias_" prefix, so "Alias_Boss" looks up the alias named "Boss".
        // uint.MaxValue stands for "no alias" and covers both a missing storyteller and an unknown
        // name.
        uint alias = teller?.AliasNamed(name[6..]) ?? uint.MaxValue;
        if (alias != uint.MaxValue)
        {
          // The first quest actor whose storyteller holds a nonzero entity for the alias decides
          // the result. A 0 entity moves on to the next actor.
          formId = teller.GetAliasEntityId(alias);
          if (formId != 0)
            return true;
        }
      }
      // Alias names never fall through to the editor-id lookup.
      return false;
    }
    // script properties are unbound editor ids, so probe the signatures a
    // quest-side property carries
    formId = unboundPropertyForms.GetOrAdd(name, edid =>
    {
      foreach (string tag in UnboundPropertyTags)
      {
        uint form = context.World.ESM?.GetRawFormIdByEditorId(edid, tag) ?? 0;
        if (form != 0)
          return form;
      }
      return 0u;
    });
    return formId != 0;
  }

  /// <summary>
  /// Clamps before the byte cast so that out-of-range values saturate instead of wrapping.
  /// </summary>
  private static byte ToProgress(PapyrusExecutionContext context, string value)
      => (byte)Math.Clamp(ToInt32(context, value), 0, byte.MaxValue);

  /// <summary>
  /// Always eight uppercase hex digits, so 0x1ABCD becomes "0x0001ABCD".
  /// </summary>
  private static string KeywordToken(uint formId)
      => "0x" + formId.ToString("X8", CultureInfo.InvariantCulture);

  /// <summary>
  /// Trims the value, then removes one pair of surrounding double quotes; a lone quote or inner
  /// quotes stay. Null and empty values are returned unchanged.
  /// </summary>
  private static string StripQuotes(string value)
  {
    if (string.IsNullOrEmpty(value)) return value;
    value = value.Trim();
    return value.Length >= 2 && value[0] == '"' && value[^1] == '"'
        ? value[1..^1]
        : value;
  }

  /// <summary>
  /// Works like ResolveForm but resolves only the text before the first dot and skips local
  /// variables, so "QuestProp.Alias" resolves QuestProp. The property key and the hex parse use the
  /// untrimmed text; only the editor-id fallback trims.
  /// </summary>
  private static bool TryGetFormId(PapyrusExecutionContext context, string name, out uint formId)
  {
    formId = 0;
    if (string.IsNullOrWhiteSpace(name)) return false;
    string tail = name.Split('.')[0];
    if (context.Properties.TryGetValue(tail, out formId)) return true;
    if (uint.TryParse(tail.Replace("0x", ""), NumberStyles.HexNumber,
        CultureInfo.InvariantCulture, out formId)) return true;
    // Fall back to a direct editor-ID lookup when the name isn't a declared
    // property.
    return TryResolveUnboundProperty(context, tail.Trim(), out formId);
  }

  /// <summary>
  /// Accepts true or false in any case, then a bool local variable. Anything else, including
  /// numbers such as 1, gives the default.
  /// </summary>
  internal static bool ToBool(PapyrusExecutionContext context, string value, bool defaultValue = false)
  {
    if (string.IsNullOrWhiteSpace(value)) return defaultValue;
    value = value.Trim();
    if (bool.TryParse(value, out bool parsed)) return parsed;
    return context.Variables.TryGetValue(value, out object variable)
        && variable is bool variableValue ? variableValue : defaultValue;
  }

  /// <summary>
  /// A local int variable wins over parsing. A float variable, or text such as "2.5", gives 0.
  /// </summary>
  internal static int ToInt32(PapyrusExecutionContext context, string value)
  {
    if (string.IsNullOrWhiteSpace(value)) return 0;
    return context.Variables.TryGetValue(value.Trim(), out object variable) && variable is int variableValue
        ? variableValue
        : int.TryParse(value.Trim(), out int parsed) ? parsed : 0;
  }

  /// <summary>
  /// The cast wraps without a check, so 40000 becomes -25536.
  /// </summary>
  internal static short ToInt16(PapyrusExecutionContext context, string value)
    => (short)ToInt32(context, value);
  internal static ushort ToUInt16(PapyrusExecutionContext context, string value)
    => (ushort)ToInt32(context, value);

  /// <summary>
  /// A float local wins; otherwise the text is parsed with the invariant culture. "1.5" parses,
  /// while "1,5" gives 0 whatever the server locale is. An int variable is not picked up here.
  /// </summary>
  internal static float ToFloat(PapyrusExecutionContext context, string value)
  {
    if (context.Variables.TryGetValue(value?.Trim() ?? string.Empty, out object variable) && variable is float local)
      return local;
    return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
        ? parsed : 0;
  }

  /// <summary>
  /// A name that is a local variable returns that variable's ToString, or null for a null value.
  /// Any other text is returned with quotes stripped. A blank value gives null.
  /// </summary>
  private static string ToPapyrusString(PapyrusExecutionContext context, string value)
  {
    if (string.IsNullOrWhiteSpace(value))
      return null;
    string text = value.Trim();
    if (!context.Variables.TryGetValue(text, out object variable))
      return StripQuotes(text);
    return variable?.ToString();
  }

  /// <summary>
  /// Runs at the end of the constructor and fills both tables by area.
  /// </summary>
  private void RegisterNatives()
  {
    RegisterDebugNatives();
    RegisterTimingNatives();
    RegisterLinkedRefNatives();
    RegisterQuestStateNatives();
    RegisterActorStateNatives();
    RegisterReferenceStateNatives();
    RegisterFactionCombatNatives();
    RegisterLocationNatives();
    RegisterMathNatives();
  }

  /// <summary>
  /// These calls only write server log lines and show nothing to players. Warning logs at Error
  /// level, and TraceStack and TraceFunction log at Warn.
  /// </summary>
  private void RegisterDebugNatives()
  {
    handlers["Trace"] = (ctx, call) => ScriptTrace(ctx, call, LogLevel.Internal);
    // TraceUser skips its first argument when building the message.
    handlers["TraceUser"] = (ctx, call) => ScriptTrace(ctx, call, LogLevel.Internal, 1);
    // Logs only when the second argument is true. The message still includes the condition
    // argument's text.
    handlers["TraceConditional"] = (ctx, call) =>
    {
      if (ToBool(ctx, call.Arguments.ElementAtOrDefault(1)))
        ScriptTrace(ctx, call, LogLevel.Internal);
    };
    handlers["TraceStack"] = (ctx, call) => ScriptTrace(ctx, call, LogLevel.Warn);
    handlers["TraceFunction"] = (ctx, call) => ScriptTrace(ctx, call, LogLevel.Warn, 1);
    handlers["Warning"] = (ctx, call) => ScriptTrace(ctx, call, LogLevel.Error);
    handlers["OpenUserLog"] = (_, _) => { };
    handlers["CloseUserLog"] = (_, _) => { };
    handlers["Notification"] = (ctx, call) => ScriptTrace(ctx, call, LogLevel.Internal);
    handlers["MessageBox"] = (ctx, call) => ScriptTrace(ctx, call, LogLevel.Internal);
  }

  /// <summary>
  /// Passes each argument through ToPapyrusString, so variable names print their values. Empty
  /// results are dropped before the rest are joined with spaces.
  /// </summary>
  private static void ScriptTrace(
    PapyrusExecutionContext context,
    PapyrusCall call,
    LogLevel level,
    int skip = 0)
  {
    string message = string.Join(" ",
      call.Arguments.Skip(skip).Select(argument => ToPapyrusString(context, argument))
          .Where(value => !string.IsNullOrEmpty(value)));
    Logging.Write(level, "Papyrus {0} [{1}]: {2}", call.Name, context.QuestIndex, message);
  }

  private void RegisterTimingNatives()
  {
    // Wait and WaitMenuMode both suspend for real seconds.
    handlers["Wait"] = (ctx, call) =>
      SuspendFor(ctx, ToFloat(ctx, call.Arguments.ElementAtOrDefault(0)));
    handlers["WaitMenuMode"] = (ctx, call) =>
      SuspendFor(ctx, ToFloat(ctx, call.Arguments.ElementAtOrDefault(0)));
    // Converts game hours to real seconds as hours × 3600 / timescale. At timescale 20, 1 game
    // hour waits 180 seconds.
    handlers["WaitGameTime"] = (ctx, call) =>
      SuspendFor(ctx, ToFloat(ctx, call.Arguments.ElementAtOrDefault(0))
          * 3600f / TimeScale(ctx));
    // Converts game hours the same way and flags the timer as game time, so its callback runs
    // OnTimerGameTime.
    handlers["StartTimerGameTime"] = (ctx, call) => StartScriptTimer(ctx,
      ToFloat(ctx, call.Arguments.ElementAtOrDefault(0)) * 3600f / TimeScale(ctx),
      ToInt32(ctx, call.Arguments.ElementAtOrDefault(1)), true);
    // Cancelling uses the same (owner, id) key space as starting. CancelTimer therefore also stops
    // a game-time timer with the same id and owner, and the reverse holds too.
    handlers["CancelTimer"] = (ctx, call) =>
      CancelScriptTimer(ctx, ToInt32(ctx, call.Arguments.ElementAtOrDefault(0)));
    handlers["CancelTimerGameTime"] = (ctx, call) =>
      CancelScriptTimer(ctx, ToInt32(ctx, call.Arguments.ElementAtOrDefault(0)));
    // Divides Timestamp by 86,400,000 / timescale. At timescale 20 that divisor is 4,320,000, so a
    // Timestamp of 8,640,000 gives 2.0.
    valueHandlers["GetCurrentGameTime"] = (ctx, _) =>
      ctx.World == null ? 0f : (float)(ctx.World.Timestamp / (8.64e7 / TimeScale(ctx)));
    // TickCount64 is milliseconds since system start, so dividing by 1000 gives seconds.
    valueHandlers["GetCurrentRealTime"] = (_, _) =>
      Environment.TickCount64 / 1000f;
    // Approximated as "exists, not deleted and not disabled". An unresolved target answers for the
    // context's own subject.
    valueHandlers["Is3DLoaded"] = (ctx, call) =>
    {
      TesObject subject = ResolveSubject(ctx, call.Target);
      return subject != null && !subject.Deleted && !subject.Disabled;
    };
    // With no subject at all, the answer is true.
    valueHandlers["IsDisabled"] = (ctx, call) =>
    {
      TesObject subject = ResolveSubject(ctx, call.Target);
      return subject == null || subject.Disabled;
    };
    // Returns at once without suspending.
    valueHandlers["WaitFor3DLoad"] = (ctx, call) =>
    {
      TesObject subject = ResolveSubject(ctx, call.Target);
      return subject != null && !subject.Deleted;
    };
  }

  /// <summary>
  /// Uses the world's GameTimeScale, or 20 without a world, floored at 0.001 so the divisions above
  /// never use zero or a negative value.
  /// </summary>
  private static float TimeScale(PapyrusExecutionContext context)
      => Math.Max(0.001f, context.World?.GameTimeScale ?? 20f);

  /// <summary>
  /// A zero or negative wait is ignored and the script keeps running. Otherwise execution is
  /// suspended and the seconds are stored for the resume.
  /// </summary>
  private static void SuspendFor(PapyrusExecutionContext context, float seconds)
  {
    if (seconds <= 0f) return;
    context.SuspendExecution = true;
    context.PendingWaitSeconds = seconds;
    Logging.Write(LogLevel.Internal, "Papyrus Wait {0:0.###}s in {1}", seconds, context.QuestIndex);
  }

  /// <summary>
  /// The owner is the Self entity id when it is positive, else the quest's form id, else 0. Two
  /// scripts on the same Self object therefore use the same key for the same timer id.
  /// </summary>
  private static uint TimerOwner(PapyrusExecutionContext context)
  {
    if (context.Self?.EntityId > 0) return context.Self.EntityId;
    return context.QuestIndex != 0 ? context.QuestIndex.GetFormID<FormIndexLists.Quests>() : 0;
  }

  /// <summary>
  /// Replaces any running timer with the same owner and id, and raises the delay to at least 0.01
  /// seconds. On expiry the callback drops its key, sets timerID and runs OnTimer or
  /// OnTimerGameTime in a new interpreter against the same context.
  /// </summary>
  private static void StartScriptTimer(
    PapyrusExecutionContext context,
    float seconds,
    int timerId,
    bool gameTime)
  {
    if (context.World?.TimerService == null) return;
    var key = (TimerOwner(context), timerId);
    if (ActiveTimers.TryRemove(key, out uint previous))
      context.World.TimerService.Delete(previous);
    uint handle = context.World.TimerService.CreateTimer(Math.Max(0.01f, seconds), _ =>
    {
      ActiveTimers.TryRemove(key, out _);
      PapyrusSourceInterpreter interpreter = new(PapyrusSourceRepository.Shared, new PapyrusServerFunctionRegistry());
      // timerID is written into the context's variables just before the event runs, overwriting
      // any earlier value.
      context.Variables["timerID"] = timerId;
      interpreter.RunEvent(context, gameTime ? "OnTimerGameTime" : "OnTimer");
    });
    ActiveTimers[key] = handle;
  }

  /// <summary>
  /// Does nothing when no timer is recorded for the owner and id, including a timer that has
  /// already fired.
  /// </summary>
  private static void CancelScriptTimer(PapyrusExecutionContext context, int timerId)
  {
    if (context.World?.TimerService == null) return;
    if (ActiveTimers.TryRemove((TimerOwner(context), timerId), out uint handle))
    {
      context.World.TimerService.Delete(handle);
      Logging.Write(LogLevel.Internal, "Papyrus CancelTimer {0} for {1}", timerId, context.QuestIndex);
    }
  }

  private void RegisterLinkedRefNatives()
  {
    // The keyword is the optional first argument. Blank or "None" means keyword 0.
    valueHandlers["GetLinkedRef"] = (ctx, call) => LinkedRef(ctx, call.Target,
        KeywordArgument(ctx, call, 0));
    valueHandlers["HasLinkedRef"] = (ctx, call) => LinkedRef(ctx, call.Target,
        KeywordArgument(ctx, call, 0)) != null;
    // Reads REFR records only, so links set with SetLinkedRef are not counted.
    valueHandlers["GetNthLinkedRef"] = (ctx, call) => NthLinkedRef(ctx, call.Target,
        ToInt32(ctx, call.Arguments.ElementAtOrDefault(0)));
    // Returns the end of the chain, or null when the first link is missing.
    valueHandlers["GetLinkedRefChain"] = (ctx, call) =>
    {
      var chain = LinkedRefChain(ctx, call.Target, KeywordArgument(ctx, call, 0));
      return chain.Count == 0 ? null : chain[^1];
    };
    // The count is at most 10 because LinkedRefChain stops there.
    valueHandlers["CountLinkedRefChain"] = (ctx, call)
        => LinkedRefChain(ctx, call.Target, KeywordArgument(ctx, call, 0)).Count;
    // The source comes from ResolveForm on the target, falling back to the resolved subject's id,
    // which for an unresolved target is the context subject. The first argument is the target of
    // the link and the second is the keyword. An unresolved first argument stores 0.
    handlers["SetLinkedRef"] = (ctx, call) =>
    {
      if (!ResolveForm(ctx, call.Target, out uint source))
      {
        TesObject subject = ResolveSubject(ctx, call.Target);
        if (subject != null) source = subject.EntityId;
      }
      if (source == 0) return;
      uint keyword = KeywordArgument(ctx, call, 1);
      ResolveForm(ctx, call.Arguments.ElementAtOrDefault(0), out uint linkedTo);
      LinkedRefOverrides[(source, keyword)] = linkedTo;
      Logging.Write(LogLevel.Internal, "Papyrus SetLinkedRef {0} -> {1} (keyword {2})",
        source.ToHex(), linkedTo.ToHex(), keyword.ToHex());
    };
    handlers["EnableLinkChain"] = (ctx, call) => ToggleLinkChain(ctx, call, true);
    handlers["DisableLinkChain"] = (ctx, call) => ToggleLinkChain(ctx, call, false);
  }

  /// <summary>
  /// A blank, "None" or unresolved argument gives keyword 0, and 0 is then used as a key like any
  /// other.
  /// </summary>
  private static uint KeywordArgument(PapyrusExecutionContext context, PapyrusCall call, int index)
  {
    string text = call.Arguments.ElementAtOrDefault(index);
    return !string.IsNullOrWhiteSpace(text)
        && !text.Trim().Equals("None", StringComparison.OrdinalIgnoreCase)
        && ResolveForm(context, text, out uint keyword)
        ? keyword : 0U;
  }

  private static object LinkedRef(PapyrusExecutionContext context, string target, uint keyword)
  {
    uint source = SubjectFormId(context, target);
    if (source == 0)
      return null;
    uint linked = LinkedRefTarget(context, source, keyword);
    return linked == 0 ? null : linked;
  }

  /// <summary>
  /// Lookup order: an override for this exact source and keyword, then the REFR record for the
  /// source id, then the REFR record for the object's original form. The first nonzero link wins.
  /// </summary>
  private static uint LinkedRefTarget(PapyrusExecutionContext context, uint source, uint keyword)
  {
    // a SetLinkedRef deposited against this source (and keyword) shadows the
    // ESM link table, which is fixed and does not see quest-driven assignments
    if (LinkedRefOverrides.TryGetValue((source, keyword), out uint overridden))
      return overridden;
    // linked-reference data lives on the record a refr instance was created from
    foreach (uint form in SourceFormCandidates(context, source))
    {
      var refr = context.World?.DataService?.Get<ESM.Signatures.REFR>(form);
      if (refr?.Linkedreferences != null
          && refr.Linkedreferences.TryGetValue(keyword, out uint linked)
          && linked != 0)
        return linked;
    }
    return 0;
  }

  /// <summary>
  /// Yields the id itself, then the live object's originalFormID when it is nonzero and different.
  /// Because the method is an iterator, the object lookup happens only if the caller asks for a
  /// second candidate.
  /// </summary>
  private static IEnumerable<uint> SourceFormCandidates(PapyrusExecutionContext context, uint source)
  {
    yield return source;
    TesObject instance = context.World?.ObjectManager?.TryGet(source);
    if (instance != null && instance.originalFormID != 0 && instance.originalFormID != source)
      yield return instance.originalFormID;
  }

  /// <summary>
  /// Counts the nonzero links of each candidate record in the record's dictionary order, moving to
  /// the original form only when the index is past the end of the first list. For example, with
  /// three links, index 3 tries the next candidate. Negative indexes give null.
  /// </summary>
  private static object NthLinkedRef(PapyrusExecutionContext context, string target, int index)
  {
    uint source = SubjectFormId(context, target);
    if (source == 0 || index < 0)
      return null;
    foreach (uint form in SourceFormCandidates(context, source))
    {
      var refr = context.World?.DataService?.Get<ESM.Signatures.REFR>(form);
      if (refr?.Linkedreferences == null)
        continue;
      var linked = refr.Linkedreferences.Values.Where(value => value != 0).ToList();
      if (index < linked.Count)
        return linked[index];
    }
    return null;
  }

  /// <summary>
  /// Follows links with one keyword starting from the subject and collects each target. It stops on
  /// a missing link, a repeated id, or after 10 links; for example, A→B→A yields [B, A].
  /// </summary>
  private static List<uint> LinkedRefChain(
    PapyrusExecutionContext context,
    string target,
    uint keyword)
  {
    List<uint> chain = [];
    uint current = SubjectFormId(context, target);
    HashSet<uint> seen = [];
    while (current != 0 && seen.Add(current) && chain.Count < 10)
    {
      uint next = LinkedRefTarget(context, current, keyword);
      if (next == 0)
        break;
      chain.Add(next);
      current = next;
    }
    return chain;
  }

  /// <summary>
  /// Sets the source and every member of the chain to the same enabled state. The keyword is the
  /// first argument.
  /// </summary>
  private static void ToggleLinkChain(PapyrusExecutionContext context, PapyrusCall call, bool enabled)
  {
    uint keyword = KeywordArgument(context, call, 0);
    uint source = SubjectFormId(context, call.Target);
    if (source == 0 || context.World?.CellManager == null)
      return;
    context.World.CellManager.SetWorldReferenceEnabled(source, enabled: enabled);
    foreach (uint linked in LinkedRefChain(context, call.Target, keyword))
      context.World.CellManager.SetWorldReferenceEnabled(linked, enabled: enabled);
  }

  /// <summary>
  /// A nonzero resolved form wins. Otherwise the subject's entity id is used, which for an
  /// unresolved target is the context's actor or self.
  /// </summary>
  private static uint SubjectFormId(PapyrusExecutionContext context, string target)
  {
    if (!string.IsNullOrWhiteSpace(target) && ResolveForm(context, target, out uint form) && form != 0)
      return form;
    return ResolveSubject(context, target)?.EntityId ?? 0;
  }

  private void RegisterQuestStateNatives()
  {
    // All three objective checks go through ObjectiveHas and give false when no storyteller is
    // found.
    valueHandlers["IsObjectiveDisplayed"] = (ctx, call) =>
        ObjectiveHas(ctx, call, QuestObjectiveState.Displayed);
    valueHandlers["IsObjectiveCompleted"] = (ctx, call) =>
        ObjectiveHas(ctx, call, QuestObjectiveState.Completed);
    valueHandlers["IsObjectiveFailed"] = (ctx, call) =>
        ObjectiveHas(ctx, call, QuestObjectiveState.Failed);
    // Each of these reads the storyteller's own flags and gives false without one.
    valueHandlers["IsCompleted"] = (ctx, call) =>
        ResolveTeller(ctx, call.Target) is { } done && done.Complete;
    valueHandlers["IsRunning"] = (ctx, call) =>
        ResolveTeller(ctx, call.Target) is { } running && running.Active;
    valueHandlers["IsActive"] = (ctx, call) =>
        ResolveTeller(ctx, call.Target) is { } active && active.Active;
    // Counts as starting while the quest is active and still at stage 0.
    valueHandlers["IsStarting"] = (ctx, call)
        => ResolveTeller(ctx, call.Target) is { } starting && starting.Active && starting.CurrentStage == 0;
    valueHandlers["IsStopping"] = (_, _) => false;
    // Uses the storyteller when one is found. Otherwise it falls back to the running quest's local
    // and runtime stages, even if the target named another quest.
    valueHandlers["IsStageDone"] = (ctx, call)
        => ResolveTeller(ctx, call.Target) is { } teller
            ? teller.HasStage(ToUInt16(ctx, call.Arguments.ElementAtOrDefault(0)))
            : StageDone(ctx, ToUInt16(ctx, call.Arguments.ElementAtOrDefault(0)));
    valueHandlers["GetStageID"] = (ctx, call)
        => ResolveTeller(ctx, call.Target) is { } teller
            ? teller.CurrentStage : CurrentStage(ctx);
  }

  /// <summary>
  /// HasFlag is true only when every bit of the flag is set in the objective state.
  /// </summary>
  private static object ObjectiveHas(
    PapyrusExecutionContext context,
    PapyrusCall call,
    QuestObjectiveState flag)
  {
    StoryTeller.StoryTeller teller = ResolveTeller(context, call.Target);
    if (teller == null)
      return false;
    short objective = ToInt16(context, call.Arguments.ElementAtOrDefault(0));
    return teller.ObjectiveState(objective).HasFlag(flag);
  }

  /// <summary>
  /// A target that resolves to a quest other than the running one switches to that quest and
  /// accepts any instance. Otherwise the storyteller must match the context's instance id when one
  /// is set. The first matching storyteller among the quest actors is returned; quest 0 gives null.
  /// </summary>
  private static StoryTeller.StoryTeller ResolveTeller(PapyrusExecutionContext context, string target)
  {
    if (context?.World?.StoryTellers == null)
      return null;
    FormIndexLists.Quests quest = context.QuestIndex;
    bool sameInstance = true;
    FormIndexLists.Quests foreign = default;
    if (!string.IsNullOrWhiteSpace(target) && !target.Equals("self", StringComparison.OrdinalIgnoreCase)
        && ResolveForm(context, target, out uint form) && form != 0
        && form.TryFromFormID<FormIndexLists.Quests>(out foreign) && foreign != quest)
    {
      quest = foreign;
      sameInstance = false;
    }
    if (quest == 0) return null;
    foreach (Actor actor in context.QuestActors())
    {
      StoryTeller.StoryTeller teller = context.World.StoryTellers.Get(actor.EntityId, quest);
      if (teller != null && (!sameInstance || context.QuestInstanceId == 0
          || teller.InstanceID == context.QuestInstanceId))
        return teller;
    }
    return null;
  }

  private void RegisterActorStateNatives()
  {
    // An actor answers with IsDead, and a non-actor subject answers with Deleted. If nothing
    // resolves at all, the answer is dead.
    valueHandlers["IsDead"] = (ctx, call)
        => ResolveActor(ctx, call.Target) is { } actor ? actor.IsDead
            : ResolveSubject(ctx, call.Target) is { } subject ? subject.Deleted : true;
    valueHandlers["IsBleedingOut"] = (ctx, call)
        => ResolveActor(ctx, call.Target) is { } actor && actor.IsBleedingOut;
    // A player here means an actor bound to a session.
    valueHandlers["IsAPlayer"] = (ctx, call)
        => ResolveActor(ctx, call.Target) is { } actor && actor.IsSessionBound;
    valueHandlers["IsUnconscious"] = (ctx, call)
        => ResolveActor(ctx, call.Target) is { } actor
            && actor.GetActorLifeState() == ActorLifeState.Unconscious;
    valueHandlers["GetRace"] = (ctx, call)
        => ResolveActor(ctx, call.Target) is { } actor
            ? actor.Race.GetFormID<FormIndexLists.RaceList>() : null;
    // Gives 1 unless Female is false, and -1 without an actor.
    valueHandlers["GetSex"] = (ctx, call)
        => ResolveActor(ctx, call.Target) is { } actor ? (actor.Female != false ? 1 : 0) : -1;
    // Each flag setter goes through SetActorFlag, and its argument defaults to true.
    handlers["SetEssential"] = (ctx, call)
        => SetActorFlag(ctx, call, (core, on) => core.IsEssential = on);
    handlers["SetProtected"] = (ctx, call)
        => SetActorFlag(ctx, call, (core, on) => core.IsProtected = on);
    handlers["SetGhost"] = (ctx, call) => SetActorFlag(ctx, call, (core, on) => core.Ghost = on);
    handlers["SetInvulnerable"] = (ctx, call)
        => SetActorFlag(ctx, call, (core, on) => core.Invulnerable = on);
    handlers["IgnoreFriendlyHits"] = (ctx, call)
        => SetActorFlag(ctx, call, (core, on) => core.IgnoreCombat = on);
    handlers["SetUnconscious"] = (ctx, call)
        => SetLifeState(ctx, call, ActorLifeState.Unconscious);
    handlers["SetRestrained"] = (ctx, call)
        => SetLifeState(ctx, call, ActorLifeState.Restrained);
    // The argument defaults to true, so EnableAI(false) disables the AI instead.
    handlers["EnableAI"] = (ctx, call) =>
    {
      Actor actor = ResolveActor(ctx, call.Target);
      if (actor?.AI == null) return;
      if (ToBool(ctx, call.Arguments.ElementAtOrDefault(0), true)) actor.AI.SetEnabled();
      else actor.AI.SetDisabled();
    };
    handlers["DisableAI"] = (ctx, call) => ResolveActor(ctx, call.Target)?.AI?.SetDisabled();
    // The flag defaults to true when the argument is missing.
    handlers["SetNoBleedoutRecovery"] = (ctx, call) =>
    {
      Actor actor = ResolveActor(ctx, call.Target);
      if (actor != null)
        actor.NoBleedoutRecovery = ToBool(ctx, call.Arguments.ElementAtOrDefault(0), true);
    };
    valueHandlers["GetNoBleedoutRecovery"] = (ctx, call)
        => ResolveActor(ctx, call.Target) is { } actor && actor.NoBleedoutRecovery;
  }

  /// <summary>
  /// The argument defaults to true, so SetEssential() with no argument turns the flag on. The
  /// change is written to the core component with dontFlagUpdate set.
  /// </summary>
  private static void SetActorFlag(PapyrusExecutionContext context, PapyrusCall call,
      Action<Server76.Logic.Data.Snapshots.Components.ActorCoreSnapshotComponent, bool> apply)
  {
    Actor actor = ResolveActor(context, call.Target);
    if (actor == null) return;
    bool on = ToBool(context, call.Arguments.ElementAtOrDefault(0), true);
    actor.UpdateComponent<Server76.Logic.Data.Snapshots.Components.ActorCoreSnapshotComponent>(
      core => apply(core, on), dontFlagUpdate: true);
    Logging.Write(LogLevel.Internal, "Papyrus {0}({1}) on {2}", call.Name, on, actor.EntityId.ToHex());
  }

  /// <summary>
  /// Dead actors are left alone. Turning a state off resets it to Normal only when the actor is in
  /// that same state, so SetUnconscious(false) does not clear a restrained actor.
  /// </summary>
  private static void SetLifeState(PapyrusExecutionContext context, PapyrusCall call,
      ActorLifeState state)
  {
    Actor actor = ResolveActor(context, call.Target);
    if (actor == null || actor.IsDead) return;
    bool on = ToBool(context, call.Arguments.ElementAtOrDefault(0), true);
    actor.UpdateComponent<Server76.Logic.Data.Snapshots.Components.ActorCoreSnapshotComponent>(
      core => { if (on) core.ActorLifeState = state;
                else if (core.ActorLifeState == state) core.ActorLifeState = ActorLifeState.Normal; },
      dontFlagUpdate: true);
  }

  private void RegisterReferenceStateNatives()
  {
    handlers["SetOpen"] = (ctx, call) => UpdateReference(ctx, call,
        item => item.Open = ToBool(ctx, call.Arguments.ElementAtOrDefault(0), true));
    valueHandlers["IsOpen"] = (ctx, call) => ReferenceCore(ctx, call) is { } core && core.Open;
    // The first argument serves as both the lock flag and the level. A defined number locks at
    // that level. "true" or a blank value locks and keeps the current level. "false" unlocks.
    handlers["Lock"] = (ctx, call) =>
    {
      string levelArg = call.Arguments.ElementAtOrDefault(0);
      bool locked = ToBool(ctx, levelArg, true);
      SetLocked(ctx, call, locked, locked ? LockLevelArgument(ctx, levelArg) : LockLevel.Unlocked);
    };
    handlers["Unlock"] = (ctx, call) => SetLocked(ctx, call, false, LockLevel.Unlocked);
    // Changes only the level, not IsLocked. Undefined levels become Unlocked.
    handlers["SetLockLevel"] = (ctx, call) =>
    {
      LockLevel level = LockLevelArgument(ctx, call.Arguments.ElementAtOrDefault(0));
      TesObject subject = ResolveSubject(ctx, call.Target);
      if (subject == null) return;
      subject.LockLevel = level;
      UpdateReference(ctx, call, item => item.LockLevel = level);
    };
    valueHandlers["IsLocked"] = (ctx, call) => ResolveSubject(ctx, call.Target)?.IsLocked == true;
    // Unlocked reads as 0; any other level reads as its byte value.
    valueHandlers["GetLockLevel"] = (ctx, call)
        => ResolveSubject(ctx, call.Target) is { } reference && reference.LockLevel != LockLevel.Unlocked
            ? (byte)reference.LockLevel : 0;
    handlers["SetDestroyed"] = (ctx, call) => UpdateReference(ctx, call,
        item => item.FormFlagDestroyed = ToBool(ctx, call.Arguments.ElementAtOrDefault(0), true));
    valueHandlers["IsDestroyed"] = (ctx, call) => ReferenceCore(ctx, call) is { } core && core.FormFlagDestroyed;
    handlers["ClearDestruction"] = (ctx, call) =>
        UpdateReference(ctx, call, item => item.FormFlagDestroyed = false);
    // A zero or negative scale is ignored.
    handlers["SetScale"] = (ctx, call) =>
    {
      float scale = ToFloat(ctx, call.Arguments.ElementAtOrDefault(0));
      TesObject subject = ResolveSubject(ctx, call.Target);
      if (subject == null || scale <= 0f) return;
      subject.Scale = scale;
      UpdateReference(ctx, call, item => item.Scale = scale);
    };
    // Reads 1 when there is no subject.
    valueHandlers["GetScale"] = (ctx, call)
        => ResolveSubject(ctx, call.Target) is { } subject ? subject.Scale : 1f;
    // All three names share one delegate. The owner is the first argument, and an unresolved owner
    // stores 0, which the getters return as null.
    handlers["SetActorOwner"] = handlers["SetFactionOwner"] = handlers["SetActorRefOwner"]
        = (ctx, call) => SetOwner(ctx, call);
    valueHandlers["GetActorOwner"] = valueHandlers["GetFactionOwner"]
        = valueHandlers["GetActorRefOwner"] = (ctx, call) => OwnerForm(ctx, call);
    valueHandlers["GetBaseObject"] = (ctx, call) =>
        ResolveSubject(ctx, call.Target) is { } subject && subject.ReferenceFormID != 0
            ? subject.ReferenceFormID : null;
    valueHandlers["GetParentCell"] = (ctx, call) =>
        ResolveSubject(ctx, call.Target) is { } subject && subject.LocationId != 0
            ? subject.LocationId : null;
  }

  /// <summary>
  /// A blank value, a bool literal, a number outside 0..255, or a value that is not a defined
  /// LockLevel all give Unlocked.
  /// </summary>
  private static LockLevel LockLevelArgument(PapyrusExecutionContext context, string raw)
  {
    if (string.IsNullOrWhiteSpace(raw))
      return LockLevel.Unlocked;
    if (bool.TryParse(raw.Trim(), out _))
      return LockLevel.Unlocked;
    int level = ToInt32(context, raw);
    return level is >= 0 and <= byte.MaxValue && Enum.IsDefined((LockLevel)(byte)level)
        ? (LockLevel)(byte)level : LockLevel.Unlocked;
  }

  /// <summary>
  /// Updates IsLocked and LockLevel on the object, then copies them into the reference component.
  /// Locking with level Unlocked keeps the level already set, while unlocking always resets it.
  /// </summary>
  private static void SetLocked(PapyrusExecutionContext context, PapyrusCall call,
      bool locked, LockLevel level)
  {
    TesObject subject = ResolveSubject(context, call.Target);
    if (subject == null) return;
    subject.IsLocked = locked;
    if (locked && level != LockLevel.Unlocked)
      subject.LockLevel = level;
    else if (!locked)
      subject.LockLevel = LockLevel.Unlocked;
    // Read back after the update, so the component receives the level actually kept rather than
    // the requested one.
    LockLevel applied = subject.LockLevel;
    UpdateReference(context, call, item =>
    {
      item.Locked = locked;
      item.LockLevel = applied;
    });
    Logging.Write(LogLevel.Internal, "Papyrus {0} {1} -> locked={2} level={3}", call.Name,
        subject.EntityId.ToHex(), locked, applied);
  }

  private static void SetOwner(PapyrusExecutionContext context, PapyrusCall call)
  {
    TesObject subject = ResolveSubject(context, call.Target);
    if (subject == null) return;
    ResolveForm(context, call.Arguments.ElementAtOrDefault(0), out uint owner);
    subject.OwnedBy = owner;
  }

  private static object OwnerForm(PapyrusExecutionContext context, PapyrusCall call)
  {
    TesObject subject = ResolveSubject(context, call.Target);
    return subject != null && subject.OwnedBy != 0 ? subject.OwnedBy : null;
  }

  private static Server76.Logic.Data.Snapshots.Components.TESObjectREFRCoreSnapshotComponent
      ReferenceCore(PapyrusExecutionContext context, PapyrusCall call)
      => ResolveSubject(context, call.Target)?.GetComponent<
          Server76.Logic.Data.Snapshots.Components.TESObjectREFRCoreSnapshotComponent>();

  /// <summary>
  /// Setters in this section write the TesObject property and this component where both exist.
  /// IsOpen and IsDestroyed read only the component, while IsLocked and GetScale read the object.
  /// </summary>
  private static void UpdateReference(PapyrusExecutionContext context, PapyrusCall call,
      Action<Server76.Logic.Data.Snapshots.Components.TESObjectREFRCoreSnapshotComponent> apply)
  {
    TesObject subject = ResolveSubject(context, call.Target);
    if (subject == null) return;
    // the reference component is enabled on first write
    if (!subject.HasComponent<
        Server76.Logic.Data.Snapshots.Components.TESObjectREFRCoreSnapshotComponent>())
      subject.EnableComponent<
        Server76.Logic.Data.Snapshots.Components.TESObjectREFRCoreSnapshotComponent>();
    subject.UpdateComponent(apply, dontFlagUpdate: true);
  }

  private void RegisterFactionCombatNatives()
  {
    // Creates the faction list when needed and adds the faction at rank 0 only if it is absent.
    // The rank of an existing entry is not touched.
    handlers["AddToFaction"] = (ctx, call) =>
    {
      Actor actor = ResolveActor(ctx, call.Target);
      if (actor == null || !ResolveForm(ctx, call.Arguments.ElementAtOrDefault(0), out uint faction)
          || faction == 0) return;
      actor.Factions ??= [];
      if (!actor.Factions.Any(item => item.FormID == faction))
        actor.Factions.Add(new Server76.Logic.Common.Faction { FormID = faction, Rank = 0 });
    };
    // Removes every entry with that faction id.
    handlers["RemoveFromFaction"] = (ctx, call) =>
    {
      Actor actor = ResolveActor(ctx, call.Target);
      if (actor?.Factions == null || !ResolveForm(ctx, call.Arguments.ElementAtOrDefault(0), out uint faction))
        return;
      actor.Factions.RemoveAll(item => item.FormID == faction);
    };
    handlers["RemoveFromAllFactions"] = (ctx, call) =>
    {
      Actor actor = ResolveActor(ctx, call.Target);
      actor?.Factions?.Clear();
    };
    // The rank is clamped to -128..127, so 200 becomes 127. A faction not yet in the list is added
    // at that rank, but only when the actor already has a faction list.
    handlers["SetFactionRank"] = (ctx, call) =>
    {
      Actor actor = ResolveActor(ctx, call.Target);
      if (actor?.Factions == null
          || !ResolveForm(ctx, call.Arguments.ElementAtOrDefault(0), out uint faction))
        return;
      sbyte rank = (sbyte)Math.Clamp(ToInt32(ctx, call.Arguments.ElementAtOrDefault(1)), sbyte.MinValue,
        sbyte.MaxValue);
      if (actor.Factions.FirstOrDefault(item => item.FormID == faction) is { } existing)
        existing.Rank = rank;
      else
        actor.Factions.Add(new Server76.Logic.Common.Faction { FormID = faction, Rank = rank });
    };
    valueHandlers["IsInFaction"] = (ctx, call) =>
    {
      Actor actor = ResolveActor(ctx, call.Target);
      return actor?.Factions != null
          && ResolveForm(ctx, call.Arguments.ElementAtOrDefault(0), out uint faction)
          && actor.Factions.Any(item => item.FormID == faction);
    };
    // A non-member and a member at rank 0 both read as 0.
    valueHandlers["GetFactionRank"] = (ctx, call) =>
    {
      Actor actor = ResolveActor(ctx, call.Target);
      if (actor?.Factions == null
          || !ResolveForm(ctx, call.Arguments.ElementAtOrDefault(0), out uint faction))
        return 0;
      return actor.Factions.FirstOrDefault(item => item.FormID == faction)?.Rank ?? 0;
    };
    // StartCombat also engages the other actor. SetEnemy and SetPlayerEnemy only mark it hostile.
    handlers["StartCombat"] = (ctx, call) => SetHostility(ctx, call, true, true);
    handlers["SetEnemy"] = (ctx, call) => SetHostility(ctx, call, true, false);
    handlers["SetPlayerEnemy"] = (ctx, call) => SetHostility(ctx, call, true, false);
    handlers["SetAlly"] = (ctx, call) => SetHostility(ctx, call, false, false);
    handlers["StopCombat"] = (ctx, call) =>
    {
      Actor actor = ResolveActor(ctx, call.Target);
      if (actor?.AI == null) return;
      // drop the engaged opponent, clear the combat target and leave combat
      Actor formerTarget = actor.AI.Combat?.Target;
      if (formerTarget != null) actor.AI.Combat?.ForgetThreat(formerTarget);
      actor.AI.SetCombatTarget(null);
      actor.UpdateComponent<Server76.Logic.Data.Snapshots.Components.ActorCoreSnapshotComponent>(
        core => core.InCombat = false, dontFlagUpdate: true);
    };
    // Clears only the combat target; threats and the InCombat flag are left as they are.
    handlers["StopCombatAlarm"] = (ctx, call) =>
    {
      Actor actor = ResolveActor(ctx, call.Target);
      actor?.AI?.SetCombatTarget(null);
    };
  }

  /// <summary>
  /// Sets a relation override toward the other actor. An empty first argument resolves to
  /// context.Actor, as ResolveActor does for any blank target. Self-targeting or an unresolved
  /// actor does nothing.
  /// </summary>
  private static void SetHostility(PapyrusExecutionContext context, PapyrusCall call,
      bool hostile, bool engage)
  {
    Actor actor = ResolveActor(context, call.Target);
    Actor other = ResolveActor(context, call.Arguments.ElementAtOrDefault(0));
    if (actor?.AI == null || other == null || ReferenceEquals(actor, other)) return;
    actor.AI.SetRelationOverride(other.EntityId, hostile);
    if (!hostile)
    {
      // Making the two allies also clears anger and forgets the threat.
      actor.AI.ClearAnger(other.EntityId);
      actor.AI.Combat?.ForgetThreat(other);
      return;
    }
    // Hostility without engaging stops here. Engaging also turns on aggression, registers the
    // other actor as a threat and targets it.
    if (!engage) return;
    actor.AI.SetAggression(value: true);
    actor.AI.Combat?.RegisterThreat(other, 500f);
    actor.AI.SetCombatTarget(other);
    Logging.Write(LogLevel.Internal, "Papyrus StartCombat {0} -> {1}", actor.EntityId.ToHex(), other.EntityId.ToHex());
  }

  private void RegisterLocationNatives()
  {
    // The default argument true adds RevealWithTravel to Reveal. The marker is revealed for each
    // quest actor.
    handlers["AddToMap"] = (ctx, call) =>
    {
      uint marker = SubjectFormId(ctx, call.Target);
      MapMarkerFlags flags = ToBool(ctx, call.Arguments.ElementAtOrDefault(0), true)
          ? MapMarkerFlags.RevealWithTravel | MapMarkerFlags.Reveal
          : MapMarkerFlags.Reveal;
      foreach (Actor actor in ctx.QuestActors())
        RevealMarker(ctx, actor, marker, flags);
    };
    // Checks the context actor, else the first quest actor. The marker only has to be present in
    // MapMarkers; its flags do not matter.
    valueHandlers["IsMapMarkerVisible"] = (ctx, call) =>
    {
      uint marker = SubjectFormId(ctx, call.Target);
      Actor actor = ctx.Actor ?? ctx.QuestActors().FirstOrDefault();
      return marker != 0 && actor?.MapMarkers != null && actor.MapMarkers.ContainsKey(marker);
    };
    valueHandlers["GetCurrentLocation"] = (ctx, call) => CurrentLocation(ctx, call);
    valueHandlers["GetLocation"] = (ctx, call) => CurrentLocation(ctx, call);
  }

  private static void RevealMarker(PapyrusExecutionContext context, Actor actor,
      uint marker, MapMarkerFlags flags)
  {
    // Needs a session and an existing marker table. Flags already held send nothing; stored
    // flags are kept.
    if (marker == 0 || actor?.Session == null || actor.MapMarkers == null)
      return;
    // For example, when Reveal is stored and Reveal|RevealWithTravel is requested, not every
    // requested flag is held, so the union is stored and the full marker list is resent.
    if (actor.MapMarkers.TryGetValue(marker, out MapMarkerFlags existing) && (existing & flags) == flags)
      return;
    actor.MapMarkers[marker] = existing | flags;
    Server76.Logic.Data.Snapshots.BaseGameNetworkMessage message = actor.GetMapMarkers();
    if (message != null)
      context.World?.QueueService?.Queue(actor.Session, message);
    Logging.Write(LogLevel.Internal, "Papyrus AddToMap: marker {0} ({1}) for {2}",
        marker.ToHex(), flags, actor.EntityId.ToHex());
  }

  /// <summary>
  /// Takes the location from the subject's cell record. When that gives 0, it uses the exterior
  /// cell at the subject's grid coordinates. If both give 0, the result is null.
  /// </summary>
  private static object CurrentLocation(PapyrusExecutionContext context, PapyrusCall call)
  {
    TesObject subject = ResolveSubject(context, call.Target);
    if (subject == null || context.World == null)
      return null;
    uint location = context.World.DataService?.Get<ESM.Signatures.CELL>(subject.LocationId)?.Location ?? 0;
    if (location == 0)
      location = context.World.ESM?.GetExteriorCellAtGrid(subject.CurrentCell.X, subject.CurrentCell.Y)?.Location
          ?? 0;
    return location != 0 ? location : null;
  }

  private void RegisterMathNatives()
  {
    // An unresolved target reads the context subject's position or angle, and gives 0 only when no
    // subject exists.
    valueHandlers["GetPositionX"] = (ctx, c) => ResolveSubject(ctx, c.Target)?.Position.X ?? 0f;
    valueHandlers["GetPositionY"] = (ctx, c) => ResolveSubject(ctx, c.Target)?.Position.Y ?? 0f;
    valueHandlers["GetPositionZ"] = (ctx, c) => ResolveSubject(ctx, c.Target)?.Position.Z ?? 0f;
    valueHandlers["GetAngleX"] = (ctx, c) => ResolveSubject(ctx, c.Target)?.Rotation.X ?? 0f;
    valueHandlers["GetAngleY"] = (ctx, c) => ResolveSubject(ctx, c.Target)?.Rotation.Y ?? 0f;
    valueHandlers["GetAngleZ"] = (ctx, c) => ResolveSubject(ctx, c.Target)?.Rotation.Z ?? 0f;
    valueHandlers["abs"] = (ctx, c) => Math.Abs(ToFloat(ctx, c.Arguments.ElementAtOrDefault(0)));
    // A negative input is treated as 0 before the square root.
    valueHandlers["sqrt"] = (ctx, c) => (float)Math.Sqrt(
        Math.Max(0, ToFloat(ctx, c.Arguments.ElementAtOrDefault(0))));
    valueHandlers["pow"] = (ctx, c) => (float)Math.Pow(
        ToFloat(ctx, c.Arguments.ElementAtOrDefault(0)),
        ToFloat(ctx, c.Arguments.ElementAtOrDefault(1)));
    // Trigonometry takes degrees, so sin(90) gives 1 and cos(60) gives 0.5.
    valueHandlers["sin"] = (ctx, c) => (float)Math.Sin(
        ToFloat(ctx, c.Arguments.ElementAtOrDefault(0)) * Math.PI / 180.0);
    valueHandlers["cos"] = (ctx, c) => (float)Math.Cos(
        ToFloat(ctx, c.Arguments.ElementAtOrDefault(0)) * Math.PI / 180.0);
    valueHandlers["tan"] = (ctx, c) => (float)Math.Tan(
        ToFloat(ctx, c.Arguments.ElementAtOrDefault(0)) * Math.PI / 180.0);
    // The result is cast to int after rounding up.
    valueHandlers["Ceiling"] = (ctx, c) => (int)Math.Ceiling(
        ToFloat(ctx, c.Arguments.ElementAtOrDefault(0)));
    valueHandlers["Floor"] = (ctx, c) => (int)Math.Floor(
        ToFloat(ctx, c.Arguments.ElementAtOrDefault(0)));
    // Math.Round uses banker's rounding by default, so 2.5 gives 2 and 3.5 gives 4.
    valueHandlers["RoundToInt"] = (ctx, c) => (int)Math.Round(
        ToFloat(ctx, c.Arguments.ElementAtOrDefault(0)));
  }
}

/// <summary>
/// Event-type codes the stage calls pass as InvokeQuest's eventtype. They are the five
/// TESQuestInstanceEventType codes (008, Logic/TESQuest.cs) that enum leaves unnamed.
/// </summary>
public enum BscriptType : uint
{
  /// <summary>
  /// SetStage sends this type in its first InvokeQuest call.
  /// </summary>
  kType_QUST = 5,
  /// <summary>
  /// SetStage sends this type in its second InvokeQuest call.
  /// </summary>
  kType_OBJECT = 9,
  /// <summary>
  /// CompleteQuest sends STAG, REFR and ALIAS, in that order, for actors without a storyteller.
  /// </summary>
  kType_STAG = 11,
  kType_REFR = 12,
  kType_ALIAS = 13,
}
