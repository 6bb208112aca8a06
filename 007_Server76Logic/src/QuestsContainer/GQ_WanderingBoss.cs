/*
 * Spawns one roaming boss NPC near a given player and keeps its id until it dies.
 * TriggerWanderingBoss picks a keyword (the override or a random entry of BossKeywords) and looks
 * up WAVE records for it in WorldState.DangerRoom. It takes the first encounter of the chosen wave
 * as the NPC base and hands that to SpawnBoss. SpawnBoss turns the base form into an NPCDefinition
 * and builds the actor through WorldState.NPCDataHelper. Any step that finds nothing logs a
 * warning and returns null.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Common;
using System.Numerics;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// QUST_0019B932 - GQ_WanderingBoss (0x0019B932)
///
/// Spawns a random boss enemy at a fixed offset from the player.
/// </summary>
public class GQ_WanderingBoss : QuestBase
{
    // ─── Active boss tracking ─────────────────────────────────────────────────
    private readonly List<uint> activeBosses = new();

    // Boss encounter keywords
    private static readonly uint[] BossKeywords = new uint[]
    {
        0x000581DD,
        0x000581DE,
        0x000067CF,
        0x000067D7,
        0x000581DB,
        0x00007440,
        0x000581DF,
        0x000067D1,
        0x000067DA,
        0x000581E1,
        0x002C71D0,
        0x000067DB,
    };

    // ─── Init ─────────────────────────────────────────────────────────────────

    public override void Init(StoryManagerEventData eventData)
    {
        // The quest index is assigned first so it is already set when base.Init runs.
        QuestIndex = FormIndexLists.Quests._299;
        base.Init(eventData);
        Logging.Write(LogLevel.Debug,
            $"Server creating instance of QUST_0019B932 - GQ_WanderingBoss");
    }

    // ─── Logic ────────────────────────────────────────────────────────────────

    public Actor TriggerWanderingBoss(Actor player, uint keywordOverride = 0)
    {
        if (player == null) return null;

        // An override of 0 counts as none, so 0 can never be forced as a keyword.
        uint keyword = keywordOverride != 0
            ? keywordOverride
            : BossKeywords[MersenneRandom.Random(0, BossKeywords.Length)];

        // A missing DangerRoom gives null, which fails the Count > 0 pattern below just as an
        // empty list does.
        IReadOnlyList<WAVE> defs = WorldState.DangerRoom?.WavesForKeyword(keyword);
        if (defs is not { Count: > 0 })
        {
            Logging.Write(LogLevel.Warning,
                "GQ_WanderingBoss - no WAVE table for keyword 0x{0:X8}", keyword);
            return null;
        }

        // Prefer a Boss-marked wave; fall back to the first.
        WAVE def = defs.FirstOrDefault(w =>
            w.EditorId?.Contains("Boss", StringComparison.OrdinalIgnoreCase) == true)
            ?? defs[0];

        // A wave with a null or empty encounter list names no boss, so the trigger stops here.
        List<WAVE.WaveencounterdefinitionStruct> encDefs = def.Waveencounterdefinitions;
        if (encDefs == null || encDefs.Count == 0)
        {
            Logging.Write(LogLevel.Warning,
                "GQ_WanderingBoss - WAVE {0} has no spawn entries.", def.EditorId);
            return null;
        }

        // Only the first encounter's Spawnreference becomes the boss base; later entries are
        // ignored.
        uint bossBaseId = encDefs[0].Spawnreference;

        // Offset is 2500 on both X and Y with height kept, e.g. a player at (100, 200, 50) gets
        // the boss at (2600, 2700, 50).
        Vector3 spawnPos = player.Position
                           + new Vector3(2500f, 2500f, 0f);

        Actor boss = SpawnBoss(bossBaseId, spawnPos, player.LocationId);
        if (boss == null)
        {
            Logging.Write(LogLevel.Warning,
                "GQ_WanderingBoss - failed to spawn boss base 0x{0:X8}.", bossBaseId);
            return null;
        }
        boss.AI.SetCanRoam(true);
        boss.AI.SetRoamRange(8192f);
        boss.AI.SetAlwaysActive(true);

        activeBosses.Add(boss.EntityId);

        // The id is copied to a local so the death handler removes exactly this boss's entry.
        uint bossId = boss.EntityId;
        boss.OnDeath += _ =>
        {
            activeBosses.Remove(bossId);
            Logging.Write(LogLevel.Info,
                "GQ_WanderingBoss - boss {0} killed.", bossId.ToHex());
        };

        Logging.Write(LogLevel.Info,
            "GQ_WanderingBoss - spawned {0} (base 0x{1:X8}) near {2} at {3}.",
            def.EditorId, bossBaseId, player.EntityId.ToHex(), spawnPos);

        return boss;
    }

    // ─── Spawn helper ─────────────────────────────────────────────────────────

    private Actor SpawnBoss(uint baseFormId, Vector3 pos, uint location)
    {
        // Plain NPC base data is tried first; if that gives nothing, the form is resolved as a
        // levelled list from its raw LVLN record for the spawn location.
        NPCBaseDataModel baseData = WorldState.DataService.GetNPCBaseData(baseFormId);

        if (baseData == null)
            baseData = WorldState.NPCDataHelper.ProcessLevelledNPC(
                WorldState.ESM?.GetRawLvln(baseFormId), location);

        if (baseData == null) return null;

        // Enum names are built from the hex form ids; a failed TryParse leaves the enum at its
        // default value, and a template that does not parse falls back to the NPC itself.
        Enum.TryParse("RACE_" + baseData.RaceID.ToHex(), out FormIndexLists.RaceList rl);
        Enum.TryParse("NPC_" + baseData.FormID.ToHex(), out FormIndexLists.NPCs npc);
        if (!Enum.TryParse("NPC_" + baseData.DefaultTemplateID.ToHex(), out FormIndexLists.NPCs template))
            template = npc;

        // The location id fills both the spawn and real cell fields, the name prefers FullName
        // over ShortName, and health falls back to 1000 when the base data gives 0 or less.
        var def = new NPCDefinition
        {
            achrID = 0,
            npcID = baseData.FormID,
            npc = npc,
            templateNPC = template,
            race = rl,
            Name = string.IsNullOrEmpty(baseData.FullName)
                              ? baseData.ShortName : baseData.FullName,
            position = pos,
            rotation = Vector3.Zero,
            spawnlocationCell = location,
            realCellID = location,
            dialog = new List<ActorDialog>(),
            health = baseData.BaseHealth > 0 ? baseData.BaseHealth : 1000f,
            resourceId = baseData.FormID,
        };

        return WorldState.NPCDataHelper.BuildNPC(def, false, false);
    }

    // ─── Required interface members ──────────────────────────────────────────

    public override FormIndexLists.Quests GetQuestIndex() => QuestIndex;
    public override uint GetQuestFormID() => QuestFormID;
}
