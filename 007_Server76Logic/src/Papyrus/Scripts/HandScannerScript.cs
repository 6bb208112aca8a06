using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// HandScannerScript - on activation the server evaluates the attached access
/// restrictions against the activating actor and, when they fail, denies the
/// activation and pushes the object's synced state back.
///
/// Access model:
///   DisableAccessRestrictions (GLOB, non-zero) -> always passes
///   CompletedQuest           -> actor completed the quest
///   RequiredObjectKeyword    -> activated object has keyword
///   RequiredActorValue       + RequiredActorValueValue (default 1) -> actor value &gt;= value
///   UseORConditions          -> any-of vs all-of join (default all-of)
/// </summary>
public class HandScannerScript : ScriptBase
{
    /// <summary>
    /// Outcome of an access check, with the forms that were required.
    /// </summary>
    public readonly struct AccessCheckResult
    {
        /// <summary>
        /// A form is 0 when its property was not authored. All three are 0 when access passes
        /// before the properties are read.
        /// </summary>
        public bool Passed { get; init; }
        public uint CompletedQuestForm { get; init; }
        public uint RequiredKeywordForm { get; init; }
        public uint RequiredActorValueForm { get; init; }
    }

    public override void Init() { }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        // With no session or active actor, nothing is checked and the activation is not refused.
        Actor actor = session?.ActiveActor;
        if (actor == null)
        {
            return;
        }
        // The scanner's entity id stands in as its form for the keyword lookup, and is 0 without
        // an object.
        AccessCheckResult access = EvaluateAccess(actor, ESMData, worldStateService, tesObject, tesObject?.EntityId ?? 0);
        if (access.Passed)
        {
            return;
        }

        // Denied: report the refusal to the client, then push the object's
        // synced state back.
        worldStateService.QueueService.Queue(session, MessageTransformer.New<RequestActivateRefResultMsg>(item =>
        {
            item.TargetObjectEID = tesObject.EntityId;
            item.ActivationResult = ActivationResult.ActivationaccessDenied;
        }));
        // Tracking comes first so the lookup below can find the object. If that lookup still
        // returns null, no state is pushed.
        worldStateService.ObjectManager.TrackObject(tesObject.EntityId, tesObject.ResourceId, tesObject.ReferenceFormID, false, default, default, 0, tesObject.FormType, 1, false, false, 0, true);
        worldStateService.ObjectManager[tesObject.EntityId]?.UpdateComponent<ScriptObjectSnapshotComponent>(component =>
        {
            // This replaces the list outright, so any other synced states are dropped.
            component.CurrentSyncedStates = new List<uint> { 7u };
        });
        Logging.Write(LogLevel.Info, "HandScannerScript: player {0} denied at {1} (quest 0x{2:X8} keyword 0x{3:X8} actorvalue 0x{4:X8})",
            actor.EntityId.ToHex(), tesObject.EntityId.ToHex(), access.CompletedQuestForm, access.RequiredKeywordForm, access.RequiredActorValueForm);
    }

    /// <summary>
    /// Only session activation is gated; these overloads do nothing.
    /// </summary>
    public override void Run(TesObject tesObject) { }

    public override void Run(Actor actor, TesObject tesObject) { }

    public override void Dispose() { }

    /// <summary>
    /// True when the conditions are joined any-of: either the author set
    /// UseORConditions, or the quest / actor-value pair is the one always treated
    /// as alternatives.
    /// </summary>
    internal static bool UsesAlternativeCompletion(uint quest, uint actorValue, bool authoredOr)
        => authoredOr || (quest == 464126u && actorValue == 1210565u);

    /// <summary>
    /// Access-restriction evaluation against the activator's world state.
    /// Returns Passed=true when no restriction properties were authored or the
    /// DisableAccessRestrictions global is set.
    /// </summary>
    public static AccessCheckResult EvaluateAccess(Actor actor, VMAD vmad, WorldStateService world, TesObject scanner = null, uint scannerForm = 0)
    {
        // The entry named exactly HandScannerScript is read, else the first entry whose name
        // contains HandScanner. Having no such entry, or no properties, means access passes.
        VMAD.ScriptStruct script = vmad?.Scripts?.FirstOrDefault(s => s.Scriptname == "HandScannerScript")
            ?? vmad?.Scripts?.FirstOrDefault(s => s.Scriptname != null && s.Scriptname.Contains("HandScanner", StringComparison.OrdinalIgnoreCase));
        // This dereferences script.Properties unchecked, so call it only after the guard below.
        uint FormProperty(string name) => script.Properties.FirstOrDefault(p => p.Propertyname == name)?.Data?.ObjectData?.FormID ?? 0u;

        if (script?.Properties == null || script.Properties.Count == 0)
        {
            return new AccessCheckResult { Passed = true };
        }
        uint disableGlobal = FormProperty("DisableAccessRestrictions");
        // The GLOB is looked up only when the property is set. Any non-zero value opens the
        // scanner.
        if (disableGlobal != 0 && world.GlobalValues.GetValue((FormIndexLists.Globals)world.DataService.GetGLOBIndex(disableGlobal)) != 0f)
        {
            return new AccessCheckResult { Passed = true };
        }
        uint completedQuest = FormProperty("CompletedQuest");
        uint keyword = FormProperty("RequiredObjectKeyword");
        uint actorValue = FormProperty("RequiredActorValue");
        // That one quest and actor-value pair is joined any-of even when UseORConditions is false.
        bool useOr = UsesAlternativeCompletion(completedQuest, actorValue,
            script.Properties.FirstOrDefault(p => p.Propertyname == "UseORConditions")?.Data?.BooleanData ?? false);

        List<bool> conditions = new List<bool>();
        if (completedQuest != 0)
        {
            conditions.Add(actor.completedQuestIndexes.Contains(world.DataService.GetQUSTIndex(completedQuest)));
        }
        if (keyword != 0)
        {
            // A null result adds no condition, so an undecidable keyword never denies on its own.
            bool? keywordResult = world.QuestManager.QuestObjectHasKeyword(scanner, scannerForm, keyword);
            if (keywordResult != null)
            {
                conditions.Add(keywordResult.Value);
            }
        }
        if (actorValue != 0)
        {
            // Defaults to 1. For example, with 3 required, a display value of 3 passes, while 2.5
            // or an unreadable value fails.
            float requiredValue = script.Properties.FirstOrDefault(p => p.Propertyname == "RequiredActorValueValue")?.Data?.Int32Data ?? 1;
            conditions.Add(actor.TryGetDisplayValue(actorValue, out float actorValueDisplay) && actorValueDisplay >= requiredValue);
        }
        // An empty list passes. With [false, true], any-of passes and all-of fails.
        bool passed = conditions.Count == 0 || (useOr ? conditions.Any(c => c) : conditions.All(c => c));
        return new AccessCheckResult { Passed = passed, CompletedQuestForm = completedQuest, RequiredKeywordForm = keyword, RequiredActorValueForm = actorValue };
    }

    public HandScannerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
