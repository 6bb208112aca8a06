/*
 * Handles a sludge pile being gathered: the player receives the quest's GatherYield of sludge,
 * then up to GatherMoleRats mole rats spawn near the pile and target that player. Spawned rats are
 * kept in a list so the number alive stays within MaxNumMoleRats across calls; the list is pruned
 * of dead or deleted rats on each gather and emptied by Dispose. Each rat is also passed to the
 * host through Track and may carry one sludge.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Structs = Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Papyrus.Scripts;

public class QuestsSFS09MoleRatScript : ScriptBase
{
    /// <summary>
    /// Rats spawned by this script that still count against MaxNumMoleRats.
    /// </summary>
    private readonly System.Collections.Generic.List<Actor> moleRats = [];

    public uint Sludge => GetObjectProperty("SFS09_Habitat_Sludge");
    public uint LvlMolerat => GetObjectProperty("LvlMolerat");
    /// <summary>
    /// Falls back to 10 when the property is not set.
    /// </summary>
    public int MaxNumMoleRats => GetIntProperty("MaxNumMoleRats", 10);

    public void Gather(IParadiseHost host, questssfs09habitatquestscript quest, TesObject pile, Actor player)
    {
        // Nothing is granted or spawned without a pile, a player and a sludge form.
        if (pile == null || player == null || Sludge == 0) return;
        worldStateService.Inventories.AddItem(
            player.EntityId,
            Sludge,
            quest.GatherYield,
            -2,
            true,
            Structs.ItemTransferReason.Papyrus,
            false,
            false,
            null,
            false,
            true);
        // Pruning before counting lets killed rats free room for new ones.
        moleRats.RemoveAll(rat => rat == null || rat.IsDead || rat.Deleted);
        // With MaxNumMoleRats 10, eight live rats and GatherMoleRats 4, room is min(max(0, 2), 4)
        // = 2; with twelve live rats the Max keeps it at 0.
        var room = System.Math.Min(
            System.Math.Max(0, MaxNumMoleRats - moleRats.Count),
            quest.GatherMoleRats);
        // The sludge is already granted when spawning is skipped here.
        if (room <= 0 || LvlMolerat == 0) return;
        var spawned = EncounterWaveSpawner.SpawnExplicit(
            worldStateService,
            [LvlMolerat],
            pile.Position,
            host.Location,
            room,
            128f, 384f);
        foreach (var rat in spawned)
        {
            moleRats.Add(rat);
            host.Track(rat);
            // SludgeDropRate is read as a fraction: 0.25 becomes 2500, compared against a roll
            // from Random(0, 10000), so roughly a quarter of rats get one sludge.
            if (MersenneRandom.Random(0, 10000) < quest.SludgeDropRate * 10000f)
                worldStateService.Inventories.AddItem(
                    rat.EntityId,
                    Sludge,
                    1,
                    -2,
                    true,
                    Structs.ItemTransferReason.Papyrus,
                    false,
                    false,
                    null,
                    false,
                    false);
            // A rat with no AI is still tracked but gets no combat target.
            rat.AI?.SetCombatTarget(player);
        }
    }

    public override void Init()
    {
    }

    public override void Run(AccountSession session, TesObject tesObject) { }

    public override void Run(TesObject tesObject) { }

    public override void Run(Actor actor, TesObject tesObject) { }

    public override void Dispose() => moleRats.Clear();

    public QuestsSFS09MoleRatScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
