/*
 * Tracks a cooldown for each player and bowl pair in a table shared across the process. TryStart
 * refuses while the stored ready time is still ahead. Otherwise it stores a new ready time, using
 * a cooldown read from the bowl's activator record. The ScriptBase overrides do nothing, so
 * callers go through the static TryStart directly.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class QuestsE03A_MischiefTreatBowlCooldownScript : ScriptBase
{
    public override void Init() { }
    public override void Dispose() { }
    public override void Run(NetworkHandling.AccountSession session, TesObject tesObject) { }
    public override void Run(TesObject tesObject) { }
    public override void Run(Actor actor, TesObject tesObject) { }

    private const float DefaultCooldownSeconds = 5f;
    /// <summary>
    /// Maps (player, bowl EntityId) to the UTC time the bowl is usable again; being static, it is
    /// shared by every instance and caller.
    /// </summary>
    private static readonly ConcurrentDictionary<(uint player, uint bowl), DateTime> readyAt = new();

    public QuestsE03A_MischiefTreatBowlCooldownScript(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService) { }

    /// <summary>
    /// Starts the bowl's cooldown for one player. Returns false while the bowl is
    /// still on cooldown for that player.
    /// </summary>
    public static bool TryStart(WorldStateService world, uint player, TesObject bowl)
    {
        if (bowl is null)
        {
            return false;
        }

        var now = DateTime.UtcNow;
        var key = (player, bowl.EntityId);
        // A missing or already expired entry falls through and is overwritten below.
        if (readyAt.TryGetValue(key, out var ready) && now < ready)
        {
            return false;
        }

        readyAt[key] = now.AddSeconds(CooldownSeconds(world, bowl));
        return true;
    }

    private static float CooldownSeconds(WorldStateService world, TesObject bowl)
    {
        var prop = world?.DataService
            .Get<ESM.Signatures.ACTI>(bowl.ReferenceFormID)?.Virtualmachineadapter?.Scripts?
            .SelectMany(s => s.Properties ?? new())
            .FirstOrDefault(p => string.Equals(p.Propertyname, "cooldownSeconds", StringComparison.OrdinalIgnoreCase));
        float value = prop?.Data?.FloatData ?? 0f;
        // The integer form is used when the float is missing or not positive, e.g. FloatData 0
        // with Int32Data 30 gives 30 seconds. With no positive value, or a null world, the
        // 5-second default applies.
        if (value <= 0f && prop?.Data?.Int32Data is { } dword && dword > 0)
        {
            value = dword;
        }
        return value > 0f ? value : DefaultCooldownSeconds;
    }
}
