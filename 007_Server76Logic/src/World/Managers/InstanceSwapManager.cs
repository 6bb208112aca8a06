/*
 * Decides, on a timer, which references in each player's instanced cell copy should be enabled,
 * and sends changes to the cell manager. For every peer, Evaluate finds the instance from the
 * actor's location. It then lazily builds and caches two indexes per parent cell from scripts on
 * the original REFR records. Each entry is checked against the instance owner's actor values and
 * quest progress. Board entries toggle enable groups by an actor value threshold, swap entries
 * toggle single references by condition lists, and a cache of last applied states keeps unchanged
 * states from being sent again.
 */
using System.Collections.Concurrent;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers.Cells;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.World.Managers;

/// <summary>
/// Evaluates saved-record enable-state switches for instanced clones. The parent's REFR
/// script declares the AV/quest/stage and enabled state; the resulting state is applied
/// to the clone through the cell manager.
/// </summary>
public sealed class InstanceSwapManager
{
    /// <summary>
    /// One parsed row of a swap script's state array; Kind is "AV", "Quest" or "Stage" and decides
    /// which other fields Holds reads, the rest being left zero or false.
    /// </summary>
    private sealed record Condition(string Kind, uint Form, int Target, bool Exact, uint Quest,
        int TargetStage, int ShutoffStage);

    /// <summary>
    /// Reference is the original REFR form ID the script sits on; EnableObject is the state applied
    /// while the conditions hold, its opposite otherwise.
    /// </summary>
    private sealed record SwapRef(uint Reference, bool EnableObject, List<Condition> Conditions);
    /// <summary>
    /// Marker is the reference handed to the enable-group call; Av is the actor value whose display
    /// value of 1 or more turns the group on.
    /// </summary>
    private sealed record BoardPin(uint Marker, uint Av);

    private readonly WorldStateService world;
    /// <summary>
    /// Keyed by parent cell, not instance cell, so every instance of the same parent reuses the
    /// list built from whichever instance was evaluated first; entries are never removed.
    /// </summary>
    private readonly ConcurrentDictionary<uint, List<SwapRef>> swapRefsByParentCell = new();
    /// <summary>
    /// Last state the cell manager accepted per masked instance cell and reference; board markers
    /// and swap references share this map.
    /// </summary>
    private readonly ConcurrentDictionary<(uint Cell, uint Reference), bool> applied = new();
    private readonly ConcurrentDictionary<uint, List<BoardPin>> boardPinsByParentCell = new();

    public InstanceSwapManager(WorldStateService world)
    {
        this.world = world;
    }

    public void Start()
    {
        // A null peer or actor is passed through and Evaluate returns early for it. An exception
        // stops the rest of that pass but is logged as a warning rather than escaping the
        // callback.
        world.TimerService.CreateTimer(2, _ =>
        {
            try
            {
                foreach (var p in world.ActorManager.GetPeers())
                    Evaluate(p?.ActiveActor);
            }
            catch (Exception e) { Logging.Write(LogLevel.Warning, "InstanceSwap: {0}", e); }
        }, true, true, false);
    }

    public void Evaluate(Actor player)
    {
        // Masking clears the low 14 bits of the location to get the instancedCells key, e.g.
        // 0x00ABC123 becomes 0x00ABC000; a null player gives 0 and the null check right after
        // returns.
        uint cell = (player?.LocationId ?? 0) & 0xFF_FF_C0_00u;
        if (player == null
            || !world.CellManager.instancedCells.TryGetValue(cell, out var instance))
            return;

        // GetOrAdd may run a factory more than once under a race and keep one result; both lists
        // may be empty, which ends evaluation below.
        var refs = swapRefsByParentCell.GetOrAdd(instance.ParentCell, _ => IndexInstance(instance));
        var pins = boardPinsByParentCell.GetOrAdd(instance.ParentCell, _ => IndexBoardPins(instance));
        if (refs.Count == 0 && pins.Count == 0)
            return;

        // Conditions read the instance owner's values when the owner ID is nonzero and resolves to
        // an actor; otherwise the visiting player's own values are used, while cell changes still
        // target the player's location.
        Actor owner = instance.Owner != 0
                      && world.ActorManager.TryGetActor(instance.Owner, out var o) ? o : player;

        foreach (BoardPin pin in pins)
        {
            // Pins compare the raw display value, so 0.9 keeps the group off and 1.0 turns it on,
            // without the rounding used for AV conditions.
            owner.TryGetDisplayValue(pin.Av, out var value);
            bool enabled = value >= 1.0f;
            // Only a missing or changed state reaches the cell manager, and the cache is written
            // only when the call reports success, so a failed set is retried on the next
            // evaluation.
            if (!applied.TryGetValue((cell, pin.Marker), out bool previous) || previous != enabled)
            {
                if (world.CellManager.TrySetInstancedEnableGroup(player.LocationId, pin.Marker, enabled))
                    applied[(cell, pin.Marker)] = enabled;
            }
        }

        // The swap state of one reference is defined by the script that evaluates it.
        //   a lone "AV value >= T" drives the reference between a clean and damaged state;
        //   a compound condition of mixed kinds holds while any clause holds,
        //   so when it fails the enable list is inverted to show the opposite state;
        //   a quest condition holds while the quest is active;
        //   a stage-gated condition is driven by the quest's own stage counter.
        foreach (var r in refs)
        {
            // Example: with EnableObject false and conditions holding, the reference is disabled;
            // when they fail it is enabled. An empty condition list never holds, so such a
            // reference gets the opposite of EnableObject.
            bool enabled = Holds(owner, r.Conditions) ? r.EnableObject : !r.EnableObject;
            if (!applied.TryGetValue((cell, r.Reference), out bool previous) || previous != enabled)
            {
                if (world.CellManager.TrySetInstancedReferenceEnabled(player.LocationId, r.Reference, enabled))
                    applied[(cell, r.Reference)] = enabled;
            }
        }
    }

    private bool Holds(Actor owner, List<Condition> conditions)
    {
        if (conditions.Count == 0)
            return false;
        // An all-AV list is a single clean/damaged condition rather than an OR of markers.
        if (conditions.Count > 1 && conditions.All(c => c.Kind == "AV"))
            return conditions.All(c => Holds(owner, c));
        // Mixed, quest or stage lists, and a single AV row, pass when any one condition holds.
        return conditions.Any(c => Holds(owner, c));
    }

    private bool Holds(Actor owner, Condition c)
    {
        switch (c.Kind)
        {
            case "AV":
                owner.TryGetDisplayValue(c.Form, out var value);
                // Math.Round uses banker's rounding by default, so 2.5 rounds to 2 and 3.5 to 4
                // before comparison.
                int n = (int)Math.Round(value);
                // With Target 3, a value of 2.6 rounds to 3 and holds in both modes, while 4 holds
                // only when Exact is false.
                return c.Exact ? n == c.Target : n >= c.Target;
            case "Quest":
            {
                var teller = QuestTeller(owner, c.Form);
                return teller != null && teller.Active;
            }
            case "Stage":
            {
                var teller = QuestTeller(owner, c.Quest);
                if (teller == null)
                    return false;
                // A stage counts as done when it is positive and either recorded as set or not
                // above the current stage; a zero stage is never done.
                bool Done(int stage) => stage > 0 && (teller.HasStage((ushort)stage) || teller.CurrentStage >= stage);
                // So ShutoffStage 0 never shuts off. Example: TargetStage 20, ShutoffStage 50:
                // current stage 30 holds, 50 or higher fails, 10 fails unless stage 20 was
                // recorded.
                return Done(c.TargetStage) && !Done(c.ShutoffStage);
            }
            default:
                return false;
        }
    }

    private StoryTeller.StoryTeller QuestTeller(Actor owner, uint questForm)
    {
        // A zero form or one that cannot be resolved gives null, which callers treat as the
        // condition failing; otherwise the teller is looked up per owner entity, so quest progress
        // is the owner's own.
        if (questForm == 0 || !world.StoryTellers.TryResolveQuest(questForm, out FormIndexLists.Quests q))
            return null;
        return world.StoryTellers.Get(owner.EntityId, q);
    }

    private List<SwapRef> IndexInstance(InstancedCell instance)
    {
        var index = new List<SwapRef>();
        // The set removes duplicates, since several cloned objects can come from the same original
        // REFR.
        var sources = new HashSet<uint>();
        foreach (var info in instance.ObjectMap.Values)
            sources.Add(info.OriginalFormID);

        foreach (uint source in sources)
        {
            var refr = world.DataService.Get<ESM.Signatures.REFR>(source);
            // Only the first script whose name starts with this prefix counts; REFR records that
            // fail to load or carry no scripts are skipped.
            var classic = refr?.Virtualmachineadapter?.Scripts?
                .FirstOrDefault(s => s.Scriptname?.StartsWith("W05_InstSwapEnableState", StringComparison.OrdinalIgnoreCase) == true);
            if (classic != null)
            {
                bool enableObject = classic.Properties?.FirstOrDefault(p => string.Equals(p.Propertyname, "EnableObject", StringComparison.OrdinalIgnoreCase))?.Data?.BooleanData
                                     ?? true;
                var conditions = new List<Condition>();
                // A missing EnableStates array gives no rows, leaving a SwapRef with no
                // conditions.
                foreach (var row in classic.Properties?.FirstOrDefault(p => string.Equals(p.Propertyname, "EnableStates", StringComparison.OrdinalIgnoreCase))?.Data?.ScriptArray
                                    ?? new List<ScriptpropertiesStruct>())
                {
                    // Each row yields at most one condition: a swap actor value wins over a swap
                    // quest, which wins over an owning quest; a row with none of the three is
                    // dropped.
                    uint av = Form(row, "SwapAV"), quest = Form(row, "SwapQuest"), owning = Form(row, "OwningQuest");
                    // Exact is true when MaintainStateOnGreaterThanTargetValue is false or
                    // TargetValueIsNow is true; TargetValue defaults to 1.
                    if (av != 0)
                        conditions.Add(new Condition("AV", av, Int(row, "TargetValue", 1),
                            !Bool(row, "MaintainStateOnGreaterThanTargetValue", true) || Bool(row, "TargetValueIsNow", false),
                            0, 0, 0));
                    else if (quest != 0)
                        conditions.Add(new Condition("Quest", quest, 0, false, 0, 0, 0));
                    else if (owning != 0)
                        conditions.Add(new Condition("Stage", 0, 0, false, owning, Int(row, "TargetStage", 0),
                            Int(row, "ShutoffStage", 0)));
                }
                index.Add(new SwapRef(source, enableObject, conditions));
            }
        }
        return index;
    }

    private List<BoardPin> IndexBoardPins(InstancedCell instance)
    {
        var index = new List<BoardPin>();
        var sources = new HashSet<uint>();
        foreach (var info in instance.ObjectMap.Values)
            sources.Add(info.OriginalFormID);

        foreach (uint source in sources)
        {
            var refr = world.DataService.Get<ESM.Signatures.REFR>(source);
            var board = refr?.Virtualmachineadapter?.Scripts?
                .FirstOrDefault(s => string.Equals(s.Scriptname, "W05_RE_MapBoardActivatorScript", StringComparison.OrdinalIgnoreCase));
            if (board != null)
            {
                // A piece whose actor value property is missing or zero adds no pin.
                for (int piece = 1; piece <= 6; piece++)
                {
                    uint expression = board.Properties?
                        .FirstOrDefault(p => string.Equals(p.Propertyname, $"W05_Map{piece}_ActorValue", StringComparison.OrdinalIgnoreCase))?
                        .Data?.ObjectData?.FormID ?? 0;
                    // Each piece is matched by comparing a candidate REFR's Reference field with a
                    // fixed base plus the piece number; every matching distinct clone source
                    // becomes a pin for that piece's actor value.
                    uint localKeyword = (uint)(5683754 + piece);
                    foreach (uint candidate in instance.ObjectMap.Values.Select(o => o.OriginalFormID).Distinct())
                    {
                        if (expression == 0) continue;
                        var r = world.DataService.Get<ESM.Signatures.REFR>(candidate);
                        if (r?.Reference == localKeyword)
                            index.Add(new BoardPin(candidate, expression));
                    }
                }
            }
            // This check runs for every source independently of the map board check, so one REFR
            // can contribute pins from both.
            var script = refr?.Virtualmachineadapter?.Scripts?
                .FirstOrDefault(s => string.Equals(s.Scriptname, "W05_RE_ClueBoardActivatorScript", StringComparison.OrdinalIgnoreCase));
            uint ObjectProp(string name) => script?.Properties?
                .FirstOrDefault(p => string.Equals(p.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.ObjectData?.FormID ?? 0;
            if (script != null)
            {
                for (int clueNumber = 1; clueNumber <= 9; clueNumber++)
                {
                    // The 00 format pads the number, so clue 3 reads the property ending in
                    // Marker03_Keyword while its actor value property uses plain 3.
                    uint marker = ObjectProp($"W05_RE_ClueEnableMarker{clueNumber:00}_Keyword");
                    uint av = ObjectProp($"W05_Clue{clueNumber}_ActorValue");
                    // The keyword is looked up in the source's linked references, and the linked
                    // reference, not the source, becomes the pin's marker; a missing property or
                    // link, or a zero target, skips that clue.
                    if (marker != 0 && av != 0 && refr.Linkedreferences != null
                        && refr.Linkedreferences.TryGetValue(marker, out uint markerRef) && markerRef != 0)
                        index.Add(new BoardPin(markerRef, av));
                }
            }
        }
        return index;
    }

    /// <summary>
    /// Property names are matched ignoring case; a null row or missing property gives null.
    /// </summary>
    private static VmadPropertyStruct Prop(ScriptpropertiesStruct row, string name)
        => row?.Properties?.FirstOrDefault(p => string.Equals(p.Propertyname, name, StringComparison.OrdinalIgnoreCase));

    private static uint Form(ScriptpropertiesStruct row, string name)
        => Prop(row, name)?.Data?.ObjectData?.FormID ?? 0;

    private static int Int(ScriptpropertiesStruct row, string name, int fallback)
    {
        var p = Prop(row, name);
        // The fallback is returned when the property is missing, its value is null, or its
        // declared type is not Int; Bool below follows the same rule.
        return p?.Propertytype == VMADType.Int ? p.Data?.Int32Data ?? fallback : fallback;
    }

    private static bool Bool(ScriptpropertiesStruct row, string name, bool fallback)
    {
        var p = Prop(row, name);
        return p?.Propertytype == VMADType.Bool ? p.Data?.BooleanData ?? fallback : fallback;
    }
}
