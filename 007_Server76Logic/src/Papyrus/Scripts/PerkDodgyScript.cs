/*
 * Cuts incoming damage for a session-bound player by 10% per rank of a three-rank perk, paid for
 * with action points on every hit. Rank finds the highest owned rank and its perk form ID, and
 * Cost reads that rank's AP price. The fanfare is queued only after the points were actually
 * spent.
 */
using System.Linq;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots;

namespace Server76.Logic.Papyrus.Scripts;

public sealed class PerkDodgyScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    private const uint Dodgy01 = 0x003D2951;

    public override float ModifyIncomingDamage(Actor target, TesObject? effectHost, Actor attacker, uint sourceFormId, bool isMeleeHit, float damage)
    {
        // Self-damage, a missing attacker and non-positive damage pass through unchanged.
        if (target?.IsSessionBound != true || attacker == null || ReferenceEquals(attacker, target) || damage <= 0)
            return damage;

        int rank = Rank(target, out uint perkFormId);
        // If the actor can't pay, the full damage is returned and no fanfare is sent.
        if (!target.TrySpendActionPoints(Cost(rank)))
            return damage;

        SendFanfare(target, perkFormId);
        // Rank 3 turns 100 damage into 100 * (1 - 0.3) = 70.
        return damage * (1f - rank * 0.1f);
    }

    private void SendFanfare(Actor target, uint perkFormId)
    {
        if (target.Session == null || perkFormId == 0)
            return;

        worldStateService.QueueService.Queue(target.Session, MessageTransformer.New<DoPerkFanFareMessage>(item =>
        {
            item.PerkId = worldStateService.DataService.GetPERKIndex(perkFormId, worldStateService.WorldType);
            item.IsRicochet = false;
        }));
    }

    /// <summary>
    /// Rank 3 is checked before rank 2. When neither is owned, rank 1 is reported with the constant
    /// Dodgy01 form ID, without checking ownership.
    /// </summary>
    private int Rank(Actor target, out uint perkFormId)
    {
        uint dodgy03 = GetObjectProperty("Dodgy03");
        if (HasPerk(target, dodgy03))
        {
            perkFormId = dodgy03;
            return 3;
        }

        uint dodgy02 = GetObjectProperty("Dodgy02");
        if (HasPerk(target, dodgy02))
        {
            perkFormId = dodgy02;
            return 2;
        }

        perkFormId = Dodgy01;
        return 1;
    }

    /// <summary>
    /// A zero form ID counts as not owned. Otherwise the perk's index for the current world type is
    /// looked up in the actor's perk list.
    /// </summary>
    private bool HasPerk(Actor actor, uint perkFormId) =>
        perkFormId != 0 && actor.ActorPerkIndexes.Contains(worldStateService.DataService.GetPERKIndex(perkFormId, worldStateService.WorldType));

    private float Cost(int rank)
    {
        // The property name is built from the rank, e.g. PerkDodgyAPCost2. An unset property or a
        // missing GLOB record falls back to 30 points.
        uint globFormId = GetObjectProperty($"PerkDodgyAPCost{rank}");
        return globFormId == 0 || worldStateService.DataService.Get<Server76.Logic.ESM.Signatures.GLOB>(globFormId) == null
            ? 30f
            : worldStateService.GlobalValues.GetValue((Globals)worldStateService.DataService.GetGLOBIndex(globFormId));
    }

    public override void Dispose()
    {
    }
}
