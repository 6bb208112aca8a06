/*
 * Holds Papyrus event names as string constants and groups some of them into three
 * case-insensitive sets that PapyrusEventCatalog uses to classify a script. The catalog adds every
 * function name from a script's compiled objects and their parents to its event list. It sets
 * NeedsUpdate when a name is in PeriodicEvents, or when a callmethod or callstatic instruction
 * passes an identifier found in UpdateRegistrars. It sets HasContactEvent when a name is in
 * ContactEvents. A script that sets either flag, or whose pex could not be parsed, is not passive.
 */
namespace Server76.Logic.Papyrus;

/// <summary>
/// Papyrus event names, plus the sets used to classify scripts: periodic events,
/// update/timer registrar functions, and contact events.
/// </summary>
public static class PapyrusEvents
{
    // --- engine events ---
    public const string OnInit = "OnInit";
    public const string OnBeginState = "OnBeginState";
    public const string OnEndState = "OnEndState";
    public const string OnActivate = "OnActivate";
    public const string OnLoad = "OnLoad";
    public const string OnUnload = "OnUnload";
    public const string OnCellAttach = "OnCellAttach";
    public const string OnCellDetach = "OnCellDetach";
    public const string OnCellLoad = "OnCellLoad";
    public const string OnAttachedToCell = "OnAttachedToCell";
    public const string OnDetachedFromCell = "OnDetachedFromCell";
    public const string OnReset = "OnReset";
    public const string OnGrab = "OnGrab";
    public const string OnRelease = "OnRelease";
    public const string OnTranslationComplete = "OnTranslationComplete";
    public const string OnTranslationAlmostComplete = "OnTranslationAlmostComplete";
    public const string OnTranslationFailed = "OnTranslationFailed";
    public const string OnWorkshopObjectPlaced = "OnWorkshopObjectPlaced";
    public const string OnWorkshopObjectRemoved = "OnWorkshopObjectRemoved";
    public const string OnWorkshopObjectMoved = "OnWorkshopObjectMoved";
    public const string OnWorkshopNukeExploded = "OnWorkshopNukeExploded";
    /// <summary>
    /// OnHit is also listed in ContactEvents, so a script defining it counts as having a contact
    /// event and is not passive even if it never registers for updates.
    /// </summary>
    public const string OnHit = "OnHit";
    public const string OnDestructionStageChanged = "OnDestructionStageChanged";
    public const string OnExitFurniture = "OnExitFurniture";
    /// <summary>
    /// These three trigger events join OnHit in ContactEvents, and defining any of them sets
    /// HasContactEvent.
    /// </summary>
    public const string OnTrigger = "OnTrigger";
    public const string OnTriggerEnter = "OnTriggerEnter";
    public const string OnTriggerLeave = "OnTriggerLeave";
    public const string OnContainerChanged = "OnContainerChanged";
    public const string OnItemAdded = "OnItemAdded";
    public const string OnItemRemoved = "OnItemRemoved";
    public const string OnOpen = "OnOpen";
    public const string OnClose = "OnClose";
    public const string OnRead = "OnRead";
    public const string OnEquipped = "OnEquipped";
    public const string OnUnequipped = "OnUnequipped";
    public const string OnSit = "OnSit";
    public const string OnGetUp = "OnGetUp";
    public const string OnEffectStart = "OnEffectStart";
    public const string OnEffectFinish = "OnEffectFinish";
    public const string OnSpellCast = "OnSpellCast";
    public const string OnDeath = "OnDeath";
    public const string OnDying = "OnDying";
    public const string OnCombatStateChanged = "OnCombatStateChanged";
    public const string OnLocationChange = "OnLocationChange";
    public const string OnPackageStart = "OnPackageStart";
    public const string OnPackageEnd = "OnPackageEnd";
    public const string OnEnterBleedout = "OnEnterBleedout";
    public const string OnExitBleedout = "OnExitBleedout";
    public const string OnRevivedPlayer = "OnRevivedPlayer";
    public const string OnPlayerLoadGame = "OnPlayerLoadGame";
    public const string OnMenuItemRun = "OnMenuItemRun";
    public const string OnQuestInit = "OnQuestInit";
    public const string OnStageSet = "OnStageSet";
    public const string OnStoryScript = "OnStoryScript";

    // --- periodic events ---
    public const string OnUpdate = "OnUpdate";
    public const string OnUpdateGameTime = "OnUpdateGameTime";
    public const string OnTimer = "OnTimer";
    public const string OnTimerGameTime = "OnTimerGameTime";
    /// <summary>
    /// Matching ignores case, so a function compiled as onupdate still sets NeedsUpdate. Timer
    /// events count the same as update events here: defining any one of the four is enough for
    /// NeedsUpdate, with no registrar call needed.
    /// </summary>
    public static readonly HashSet<string> PeriodicEvents = new(StringComparer.OrdinalIgnoreCase)
    {
        OnUpdate, OnUpdateGameTime, OnTimer, OnTimerGameTime
    };

    /// <summary>Function names whose call in a compiled body means "this script can be
    /// driven by an Update".</summary>
    public static readonly HashSet<string> UpdateRegistrars = new(StringComparer.OrdinalIgnoreCase)
    {
        "RegisterForUpdate", "RegisterForSingleUpdate", "RegisterForUpdateGameTime",
        "RegisterForSingleUpdateGameTime", "StartTimer", "StartTimerGameTime"
    };

    // --- contact events, kept apart from updates ---
    public static readonly HashSet<string> ContactEvents = new(StringComparer.OrdinalIgnoreCase)
    {
        OnHit, OnTrigger, OnTriggerEnter, OnTriggerLeave
    };
}
