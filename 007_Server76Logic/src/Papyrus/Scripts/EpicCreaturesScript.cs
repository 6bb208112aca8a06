/*
 * Turns a creature into a ranked boss. Convert checks that the actor is eligible, writes the boss
 * flag and rank into the core snapshot component, raises max health, sets the rank-specific name
 * message through ApplyName, and applies a fixed perk and spell. Run converts the given actor with
 * a star count drawn from Spawners.EpicStars.
 */
using System;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;

namespace Server76.Logic.Papyrus.Scripts;

public class EpicCreaturesScript : ScriptBase
{
    public override void Run(Actor actor, TesObject tesObject)
    {
        Convert(actor, worldStateService,
            Spawners.EpicStars(MersenneRandom.Random(0, 100)));
    }

    // Promotes a creature to "Boss"/Legendary with the given rank (clamped to 1..3).
    // Called by EpicCreatureEffectScript with a random star count.
    internal static bool Convert(Actor actor, WorldStateService world, int rank)
    {
        if (actor == null || actor.IsSessionBound || actor.IsDead || actor.Essential)
        {
            return false;
        }

        var core = actor.GetComponent<ActorCoreSnapshotComponent>();
        // Returns false without changing anything for session-bound, dead, essential or protected
        // actors, and for any actor that already has a rank, so a creature is never converted
        // twice.
        if (core == null || core.IsEssential || core.IsProtected || core.IsPlayerProtected
            || core.EpicRank > 0)
        {
            return false;
        }

        rank = Math.Clamp(rank, 1, 3);

        actor.IsEpicBoss = true;
        // Both the Actor flag and the snapshot component are updated. The rank is stored as a
        // byte, which the clamp keeps within 1..3.
        actor.UpdateComponent<ActorCoreSnapshotComponent>(item =>
        {
            item.Boss = true;
            item.EpicRank = (byte)rank;
        });

        // Max health scales with the rank (1: x1.5, 2: x2.0, 3: x2.5).
        actor.SetMaxHealth(core.BaseHealth * (1 + 0.5f * rank), "Legendary conversion");
        ApplyName(actor, world, rank);
        world.PerkHandler.ApplyPerk(actor, 2173354u, true, false);
        world.PerkHandler.ApplyMagicEffectsFromSPEL(actor,
            3699701u, null, 1f, 0);
        return true;
    }

    // Sets the creature's name message according to its rank.
    internal static void ApplyName(Actor actor, WorldStateService world, int rank)
    {
        const uint ElitePrefix      = 2173371;
        const uint ChampionPrefix   = 421405;
        const uint LegendaryPrefix  = 421410;
        // Ranks 1 and 2 each map to their own message; any other value, including 3, falls through
        // to the last one.
        uint messageId = rank switch
        {
            1 => ElitePrefix,
            2 => ChampionPrefix,
            _ => LegendaryPrefix,
        };

        // The component is enabled before it is read. If it still has no object list, no name is
        // set.
        actor.EnableComponent<ExtraDataCoreSnapshotComponent>();
        var extra = actor.GetComponent<ExtraDataCoreSnapshotComponent>();
        if (extra?.DataObjectList == null)
        {
            return;
        }

        // An existing text-display entry is reused and only its message index is changed.
        // Otherwise a new entry is created for this entity with an empty item name.
        var text = extra.DataObjectList.TryGetValue(ExtraData.TextDisplayData, out var data)
                   && data is ExtraDataTextDisplayData existing
            ? existing
            : new ExtraDataTextDisplayData
            {
                EntityID = actor.EntityId,
                ServerHandle = uint.MaxValue,
                ExtraDataType = ExtraData.TextDisplayData,
                ItemName = ""
            };
        text.MessageFormIndex1 = world.DataService.GetMESGIndex(messageId);

        extra.DataObjectList[ExtraData.TextDisplayData] = text;
        // Every entry in the list is passed to AddExtraDatas, not only the text entry.
        actor.UpdateComponent<ExtraDataCoreSnapshotComponent>(item =>
            item.AddExtraDatas(extra.DataObjectList.Values.ToList()));
    }

    public override void Dispose()
    {
    }

    public EpicCreaturesScript(
        Server76.Logic.ESM.SubSignatures.VMAD esmData,
        WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
