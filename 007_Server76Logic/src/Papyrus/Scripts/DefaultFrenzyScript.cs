using System.Collections.Concurrent;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Makes affected actors frenzied by forcing combat AI while the effect is active
/// and restoring the original aggression when it ends. Reference-counted so
/// overlapping frenzies on the same actor restore cleanly.
/// </summary>
public class DefaultFrenzyScript : ScriptBase
{
    private sealed class FrenzyState
    {
        public Server76.Common.Common.AIDT_Aggression Original { get; init; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Static and keyed by EntityId, so all script instances share it. Holds the aggression
    /// captured before the first of any overlapping frenzies.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, FrenzyState> active = new();

    public DefaultFrenzyScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override void OnEffectStart(Actor target, TesObject? effectHost, Actor caster, float magnitude, uint duration)
    {
        if (target?.AI == null)
            return;

        // Only the first overlapping effect records the original aggression. Later ones just
        // increment Count, so the value restored is never Mad.
        active.AddOrUpdate(target.EntityId, _ => new FrenzyState { Original = target.AI.AggressionLevel, Count = 1 },
            (_, state) => { state.Count++; return state; });

        target.AI.SetAggression(true);
        target.AI.SetAggressionLevel(Server76.Common.Common.AIDT_Aggression.Mad);
    }

    public override void OnEffectFinish(Actor target, TesObject? effectHost)
    {
        if (target?.AI == null || !active.TryGetValue(target.EntityId, out FrenzyState state))
            return;

        // Restore only when the last overlap ends. For example, two starts then one finish leave
        // Count at 1 and the actor still Mad.
        if (--state.Count > 0)
            return;

        active.TryRemove(target.EntityId, out _);
        target.AI.SetAggressionLevel(state.Original);
    }

    public override void Dispose()
    {
    }
}
