/*
 * Decides which script-tagged markers are enabled in a player-owned instanced cell. A spawn inside
 * an instance block schedules two Evaluate passes. Each pass finds the block's owner and gathers
 * the references carrying this script, cached per parent cell. It then asks ShouldEnable about
 * each marker, stores the answer through TrySetInstancedEnableGroup, and applies the crane
 * instance defaults. ShouldEnable reads marker properties through small helpers that fall back to
 * 0 or a default when data is absent.
 */
using System.Collections.Concurrent;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Services.ServiceClasses;
using GlobalSignature = Server76.Logic.ESM.Signatures.GLOB;
using ObjectReferenceSignature = Server76.Logic.ESM.Signatures.REFR;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// W05_Wayward_SwapMarkerOnCriteria. Evaluates the markers of an instanced cell
/// shortly after an object spawns in it, once per cell instance, keeping the
/// first marker list collected per parent cell.
/// </summary>
public class W05_Wayward_SwapMarkerOnCriteria(VMAD esmData, WorldStateService worldStateService) : AuthoredTriggerScriptBase(esmData, worldStateService)
{
    private const string ScriptName = "W05_Wayward_SwapMarkerOnCriteria";
    private const int WandererBodyIndex = 99;
    private const uint CraneQuest = 0x0041C976;
    /// <summary>
    /// Maps each block to the instance object last scheduled for it. A new instance object at the
    /// same block counts as unevaluated, so a rebuilt cell is processed again.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, object> evaluatedInstances = new();
    /// <summary>
    /// Maps each parent cell to its marker forms. The list is filled on the first Evaluate for that
    /// parent and never refreshed, so later instances reuse it.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, List<uint>> markersByCell = new();

    public override void OnObjectSpawn(TesObject? tesObject)
    {
        var location = tesObject?.LocationId ?? 0u;
        if (location < 0xFC000000u)
        {
            return;
        }

        // Clearing the low 14 bits gives the block key; for example, 0xFC012345 becomes
        // 0xFC010000.
        var block = location & 0xFFFFC000u;
        if (!worldStateService.CellManager.instancedCells.TryGetValue(block, out var instance))
        {
            return;
        }

        if (evaluatedInstances.TryGetValue(block, out var evaluatedInstance) && ReferenceEquals(evaluatedInstance, instance))
        {
            return;
        }

        evaluatedInstances[block] = instance;
        // Two timers mean each block is evaluated twice, and both passes recompute and rewrite
        // every marker's state.
        foreach (var delay in new[] { 2d, 8d })
        {
            worldStateService.TimerService.CreateTimer(delay, _ => Evaluate(worldStateService, block));
        }
    }

    private static void Evaluate(WorldStateService world, uint block)
    {
        if (!world.CellManager.instancedCells.TryGetValue(block, out var instance))
        {
            // The instance is gone, so the record is dropped and a later instance at this block
            // will be evaluated afresh.
            evaluatedInstances.TryRemove(block, out _);
            return;
        }
        var player = world.ActorManager.GetActor(instance.Owner);
        if (player == null)
        {
            return;
        }

        var markers = markersByCell.GetOrAdd(instance.ParentCell, _ =>
            instance.ObjectMap.Values
                .Select(entry => entry.OriginalFormID)
                .Where(form => Script(world, form) != null)
                .Distinct()
                .ToList());
        foreach (var marker in markers)
        {
            var script = Script(world, marker);
            var enabled = ShouldEnable(world, player, marker, script);
            world.CellManager.TrySetInstancedEnableGroup(block, marker, enabled);
            Logging.Write(LogLevel.Critical, $"{ScriptName}: marker {marker.ToHex()} {(enabled ? "enabled" : "disabled")} for player {player.EntityId.ToHex()}");
        }
        W05_MQ_004P_Crane.ApplyWaywardInstanceDefaults(world, player, block);
    }

    private static bool ShouldEnable(WorldStateService world, Actor player, uint marker, VMAD.ScriptStruct? script)
    {
        // The checks run in order, and a bad-ending value of 1 or more disables every marker.
        if (Av(player, Obj(script, "W05_MQ_004P_Crane_BadEnding")) >= 1f)
        {
            return false;
        }
        // A BodyIndex other than 99 (the default when the property is absent) enables the marker
        // only when the player's body choice value equals it; for example, 2 matches 2.0.
        var bodyIndex = Int(script, "BodyIndex", WandererBodyIndex);
        if (bodyIndex != WandererBodyIndex)
        {
            return Av(player, Obj(script, "W05_MQ_003P_Muscle_PollyBodyChoiceIndex")) == bodyIndex;
        }

        // Unset actor values read as 0. With the default target of 1, an unset blocker never
        // disables the marker, while an unset prerequisite always does.
        var blocker = Obj(script, "BlockingValue");
        if (blocker != 0 && Av(player, blocker) == Float(script, "BlockingValueValue", 1f))
        {
            return false;
        }
        var prerequisite = Obj(script, "PreReqAV");
        if (prerequisite != 0 && Av(player, prerequisite) != Float(script, "PreReqAVValue", 1f))
        {
            return false;
        }
        // This is true only when the reference record exists and lacks InitiallyDisabled. It is
        // the result until the crane quest is completed.
        var random = world.DataService.Get<ObjectReferenceSignature>(marker)?.REFRFlags.HasFlag(REFRFlags.InitiallyDisabled) == false;
        if (!player.completedQuestIndexes.Contains(world.DataService.GetQUSTIndex(CraneQuest)))
        {
            return random;
        }

        var frequency = Global(world, Obj(script, "AppearanceFrequency"), 100f);
        var duration = Math.Max(1f, Global(world, Obj(script, "TimeStampOffSet"), 1440f));
        // The bucket is whole minutes since the Unix epoch divided by the duration. With the
        // default of 1440, it changes once per UTC day. The floor of 1 prevents division by zero.
        var bucket = (long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalMinutes / (long)duration;
        // The hash modulo 100 falls in 0 to 99, so a frequency of 100 always enables the marker
        // and 0 never does. HashCode.Combine is seeded per process, so the outcome for a bucket is
        // stable only while the process runs.
        return ((uint)HashCode.Combine(player.Session?.PlayerSession?.Id ?? player.EntityId, marker, bucket) % 100u) < frequency;
    }

    /// <summary>
    /// Returns the first script on the reference whose name matches ScriptName, ignoring case. It
    /// returns null if the reference or its VMAD data is missing.
    /// </summary>
    private static VMAD.ScriptStruct? Script(WorldStateService world, uint refForm)
    {
        var reference = world.DataService.Get<ObjectReferenceSignature>(refForm);
        return reference?.Virtualmachineadapter?.Scripts?.FirstOrDefault(s => string.Equals(s.Scriptname, ScriptName, StringComparison.OrdinalIgnoreCase));
    }

    private static VMAD.VmadPropertyStruct? Prop(VMAD.ScriptStruct? script, string name)
    {
        return script?.Properties?.FirstOrDefault(p => string.Equals(p.Propertyname, name, StringComparison.OrdinalIgnoreCase));
    }

    private static uint Obj(VMAD.ScriptStruct? script, string name)
    {
        return Prop(script, name)?.Data?.ObjectData?.FormID ?? 0u;
    }

    /// <summary>
    /// Int and Float return the fallback when the property is absent or stored as another type.
    /// </summary>
    private static int Int(VMAD.ScriptStruct? script, string name, int fallback)
    {
        var value = Prop(script, name);
        return value?.Propertytype == VMADType.Int32 ? value.Data.Int32Data : fallback;
    }

    private static float Float(VMAD.ScriptStruct? script, string name, float fallback)
    {
        var value = Prop(script, name);
        return value?.Propertytype == VMADType.Float ? value.Data.FloatData : fallback;
    }

    private static float Av(Actor actor, uint av)
    {
        return av != 0 && actor.TryGetDisplayValue(av, out var value) ? value : 0f;
    }

    /// <summary>
    /// Returns the fallback when the global is unset or its record cannot be found.
    /// </summary>
    private static float Global(WorldStateService world, uint glob, float fallback)
    {
        return glob == 0 ? fallback : world.DataService.Get<GlobalSignature>(glob)?.Fltv ?? fallback;
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
    }

    public override void Run(TesObject tesObject)
    {
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
    }

    public override void Dispose()
    {}
}
