using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.QuestsContainer;

using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

/// <summary>
/// The research stronghold raid. The wave cadence, the team barrier and the zone plans come from
/// V96MissionBase; this type holds the raid's data and its economy. Each wing rolls one mutation kind
/// from four pools (Mutation1..4PotentialEnemyData). Enemies of the quest's own waves drop blood samples,
/// a capped number per wave. The samples are uploaded as Genetic Research Data for research credits,
/// which develop and fabricate the Suppression Devices at the Development and Fabrication consoles.
/// </summary>
public class V96_1 : V96MissionBase
{
    private List<uint>[] mutationPools;
    private readonly Dictionary<int, uint> wingMutation = [];
    private readonly Dictionary<uint, uint> sampleForKeyword = [];
    private readonly Dictionary<string, int> samplesDropped = [];
    private readonly Dictionary<uint, int> devLevels = [];
    /// <summary>
    /// -1 means not yet read from DifficultyModes.
    /// </summary>
    private int samplesPerWave = -1;

    private const uint ResearchStationTerminal = 0x00541B17;
    private const uint DevelopmentSubterminal = 0x00544752;
    private const uint FabricationSubterminal = 0x00544751;
    private const uint GeneticResearchData = 0x0054476E;
    internal const uint AvResearchCredits = 0x00544772;
    internal static readonly uint[] AvDevLevels =
        [0x00544753, 0x00544754, 0x00544755];

    /// <summary>The enemy marker aliases before the fight.</summary>
    private static readonly uint[] PreFightMarkers = [65, 66];
    /// <summary>The enemy marker aliases once the fight is on.</summary>
    private static readonly uint[] WingMarkers = [218];

    protected override IReadOnlyList<uint> EnemyMarkerAliases(bool preFight) => preFight ? PreFightMarkers : WingMarkers;

    /// <summary>The wave-type keywords of mutation pool 1..4, read once from the quest's script properties.</summary>
    private List<uint> Pool(int mutation)
    {
        // Built on first use from row order. A missing quest or script yields empty pools, and
        // rows without a keyword form are dropped.
        mutationPools ??= [.. Enumerable.Range(1, 4)
            .Select(n => (getQuest?.Virtualmachineadapter?.Scripts ?? new List<ScriptStruct>())
                .SelectMany(s => s.Properties ?? new List<VmadPropertyStruct>())
                .Where(p => p.Propertyname == $"Mutation{n}PotentialEnemyData")
                .SelectMany(p => p.Data?.ScriptArray ?? new List<ScriptpropertiesStruct>())
                .Select(row => row?.Properties?.FirstOrDefault(f => f.Propertyname == "EnemyWaveTypeKeyword")?.Data?.ObjectData?.FormID ?? 0)
                .Where(form => form != 0).ToList())];
        // Out-of-range wings share an end pool: zone 0 reads pool 1 and zone 5 reads pool 4.
        return mutationPools[Math.Clamp(mutation, 1, 4) - 1];
    }

    /// <summary>The first wave commits a kind, the wing keeps it.</summary>
    private uint MutationFor(int zone)
    {
        if (wingMutation.TryGetValue(zone, out uint kept)) return kept;
        // Zone 0 draws from pool 1 under its own key, so it can commit a different kind than wing
        // 1.
        List<uint> pool = Pool(Math.Max(1, zone));
        // An empty pool commits 0, and that 0 is kept for the wing.
        kept = pool.Count > 0 ? pool[MersenneRandom.Random(0, pool.Count)] : 0;
        wingMutation[zone] = kept;
        Logging.Write(LogLevel.DEBUG, "V96_1: wing {0} mutation keyword 0x{1:X8}.", zone, kept);
        return kept;
    }

    private static readonly ZonePlan[] ZonePlans =
    [
        new("EntryAndFoyer", 114, 120, 190, 101),
        new("Mainframe",    193, 270, 290),
        new("Engineering",  291, 370, 390),
        new("Cryo",         391, 470, 490),
        new("Research",     491, 570, 590),
        new("Atrium",       591, 601),
    ];

    protected override IReadOnlyList<ZonePlan> Plans => ZonePlans;
    protected override uint InstanceEnableMarkerRefType => 0x41F80Bu;
    protected override uint DefaultBriefingScene => 0x540305;

    /////////////////////////////////////////////////////////
    /// Suppression Devices, research credits
    /////////////////////////////////////////////////////////
    private List<Device> devices;

    /// <summary>The Suppression Devices, one per row of the quest's SuppressionDeviceData.</summary>
    private List<Device> Devices => devices ??= [.. Rows(ScriptProperties("SuppressionDeviceData").FirstOrDefault())
        .Select(r => new Device(FormOf(r, "DeviceBase"), FormOf(r, "DeviceBase02"), FormOf(r, "DeviceActorValue"),
            IntOf(r, "DeviceActorValueDevelopedValue", 1), IntOf(r, "DeviceDevelopmentCost", 10000),
            IntOf(r, "DeviceFabricationCost", 10000), StringOf(r, "DeviceDevCostTokenName"), StringOf(r, "DeviceFabCostTokenName")))];
    private int credits;

    /// <summary>
    /// Tokens with no name are skipped.
    /// </summary>
    internal IEnumerable<(string, float)> CostTokens() => Devices
        .SelectMany(d => new[] { (d.DevToken, (float)d.DevelopCost), (d.FabToken, (float)d.FabricateCost) })
        .Where(t => !string.IsNullOrEmpty(t.Item1));

    /// <summary>
    /// Credits are returned for the credits value and the stored level, or 0, for a dev-level
    /// value. Any other value gives null.
    /// </summary>
    internal float? TerminalValue(uint actorValue) => actorValue == AvResearchCredits ? credits
        : Array.IndexOf(AvDevLevels, actorValue) >= 0 ? (devLevels.TryGetValue(actorValue, out int level) ? level : 0)
        : null;

    /////////////////////////////////////////////////////////
    /// Lifecycle, Genetic Research Data, the two consoles
    /////////////////////////////////////////////////////////

    public override void Init()
    {
        questIndex = FormIndexLists.Quests.MissionRaidV96;
        questFormID = 0x53E885;
        base.Init();
    }

    protected override void OnBriefingEnded()
    {
        base.OnBriefingEnded();
        // This seeds the quest variable that the consoles read before any upload.
        SetQuestVariable("V96_1_Genetics_ResearchCredits", credits);
        ShowObjective(910, 911);
    }

    /// <summary>A mutation kind's own wave-size multiplier; 1 when it has none.</summary>
    protected override float WaveSizeMultiplier(uint keyword)
    {
        // The first matching row with a multiplier above 0 wins. A zero, negative or missing
        // multiplier falls through to 1.
        foreach (List<VmadPropertyStruct> r in Enumerable.Range(1, 4)
            .SelectMany(n => Rows(ScriptProperties($"Mutation{n}PotentialEnemyData").FirstOrDefault())))
            if (FormOf(r, "EnemyWaveTypeKeyword") == keyword
                && Field(r, "EnemyMaxWaveActorsOverrideMultiplier") is { } multField
                && multField.Data.FloatData > 0f) return multField.Data.FloatData;
        return 1f;
    }

    /// <summary>Enemies of the quest's own waves drop their kind's blood sample, up to the difficulty's
    /// samples per wave: to the killer when it is a player of the team, else to the nearest team member
    /// in the vault.</summary>
    protected override void OnEnemyKilled(Actor victim, Actor killer, uint waveKeyword, string waveId)
    {
        // Filled on the first kill. When a keyword sits in two pools, the first row's sample wins.
        if (sampleForKeyword.Count == 0)
            foreach (List<VmadPropertyStruct> r in Enumerable.Range(1, 4)
                .SelectMany(n => Rows(ScriptProperties($"Mutation{n}PotentialEnemyData").FirstOrDefault())))
            {
                uint kind = FormOf(r, "EnemyWaveTypeKeyword");
                if (kind != 0 && FormOf(r, "EnemyBloodSample") is { } sampleForm and not 0)
                    sampleForKeyword.TryAdd(kind, sampleForm);
            }

        if (!sampleForKeyword.TryGetValue(waveKeyword, out uint sample))
            return; /* not one of the quest's own waves */
        // Read once, from the DifficultyModes row at index Difficulty. It is 6 when the row or
        // field is missing, and a later Difficulty change does not reread it.
        if (samplesPerWave < 0)
            samplesPerWave = Rows(ScriptProperties("DifficultyModes").FirstOrDefault()).ElementAtOrDefault(Difficulty) is { } modes
                ? IntOf(modes, "Genetics_BloodSamplesPerWave", 6) : 6;

        // Waves without an id share one counter, and so one cap.
        string wave = waveId ?? "";
        samplesDropped.TryGetValue(wave, out int alreadyDropped);
        if (alreadyDropped >= samplesPerWave)
            return;

        // Squared distance orders the team the same as true distance.
        Actor recipient = killer is { Session: not null } k && Team.Contains(k.EntityId) ? k
            : TeamInVault().OrderBy(a => Vector3.DistanceSquared(a.Position, victim.Position)).FirstOrDefault();
        if (recipient is null)
            return;
        // Counted only when someone receives the sample, so a kill with no recipient leaves the
        // cap unused.
        samplesDropped[wave] = alreadyDropped + 1;
        worldState.Inventories.AddItem(recipient, sample, 1, -2,
            false, ItemTransferReason.RefToEntity);
        Logging.Write(LogLevel.DEBUG, "V96_1: blood sample 0x{0:X8} to {1} ({2}/{3} from '{4}').",
            sample, TypeHelpers.ToHex(recipient.EntityId), alreadyDropped + 1, samplesPerWave, wave);
    }

    public override void HandleTerminalSelection(StoryTellerTerminalSelection selection)
    {
        // The base handles every selection, including those this raid rejects below.
        base.HandleTerminalSelection(selection);
        if (selection is null || !IsRunning || Ended)
            return;
        // The mask clears the low 14 bits of the reference id, so 0x12345678 compares as
        // 0x12344000. Only terminals under this raid's instance base pass. A RaidInstance of 0
        // skips the check.
        if (RaidInstance != 0 && (selection.TerminalRefId & 0xFFFFC000u) != RaidInstance)
            return; /* a terminal outside this raid instance */
        Actor actor = worldState.ActorManager.GetActor(selection.ActorEntityId);
        if (actor is null || !Team.Contains(actor.EntityId))
            return;

        if (selection.TerminalBaseId == ResearchStationTerminal && selection.MenuItemId == 1) /* UPLOAD RESEARCH DATA */
            UploadResearchData(actor);
        else if (selection.TerminalBaseId == DevelopmentSubterminal && DevelopRows.TryGetValue(selection.MenuItemId, out int developRow))
            Develop(actor, developRow);
        else if (selection.TerminalBaseId == FabricationSubterminal && FabricateRows.TryGetValue(selection.MenuItemId, out int fabricateRow))
            Fabricate(actor, fabricateRow);
    }

    private void UploadResearchData(Actor actor)
    {
        /* all of the actor's Genetic Research Data, a credit each */
        uint held = (uint)actor.Inventory.GetAllItems().Where(i => i.ItemFormID == GeneticResearchData).Sum(i => i.Count);
        if (held == 0)
            return;
        worldState.Inventories.RemoveSome(actor.EntityId, GeneticResearchData, held, true);
        credits += (int)held;
        CreditsChanged($"{TypeHelpers.ToHex(actor.EntityId)} uploaded {held} research data");
    }

    /// <summary>
    /// Level must be exactly DevelopedValue - 1, so each row develops once. Rows sharing an actor
    /// value must be developed in ascending DevelopedValue order, starting from an unset level of
    /// 0.
    /// </summary>
    private void Develop(Actor actor, int row)
    {
        // Menu rows past the data's row count are ignored.
        if (row >= Devices.Count)
            return;
        Device d = Devices[row];
        devLevels.TryGetValue(d.ActorValue, out int level);
        if (credits < d.DevelopCost || level != d.DevelopedValue - 1)
        {
            Logging.Write(LogLevel.DEBUG, "V96_1: develop row {0} refused ({1} credits, level {2}).", row, credits, level);
            return;
        }
        credits -= d.DevelopCost;
        devLevels[d.ActorValue] = d.DevelopedValue;
        // A fabrication cost of 10000 or more, which includes a row with no cost field, hands over
        // both set forms on development.
        if (d.FabricateCost >= 10000)
            foreach (uint form in new[] { d.Base, d.Base02 }.Where(f => f != 0))
                GiveDevice(actor, form);
        CreditsChanged($"{TypeHelpers.ToHex(actor.EntityId)} developed row {row}");
    }

    private void Fabricate(Actor actor, int row)
    {
        if (row >= Devices.Count)
            return;
        Device d = Devices[row];
        devLevels.TryGetValue(d.ActorValue, out int level);
        // Fabrication repeats as long as credits last. It needs the device's level reached and
        // gives only the Base form.
        if (credits < d.FabricateCost || level < d.DevelopedValue)
        {
            Logging.Write(LogLevel.DEBUG, "V96_1: fabricate row {0} refused ({1} credits, level {2}).", row, credits, level);
            return;
        }
        credits -= d.FabricateCost;
        GiveDevice(actor, d.Base);
        CreditsChanged($"{TypeHelpers.ToHex(actor.EntityId)} fabricated row {row}");
    }

    /// <summary>A device form that is a leveled list is rolled at the actor's level; any other form is
    /// given as it is.</summary>
    private void GiveDevice(Actor actor, uint form)
    {
        // A player without a session rolls at level 1.
        if (worldState.DataService.Get<LVLI>(form) is { } lvli)
            worldState.Inventories.ProcessLeveledItemList(lvli, actor.EntityId,
                Actor.NormalizePlayerLevel(actor.Session?.PlayerSession?.Level ?? 1), false);
        else
            worldState.Inventories.AddItem(actor, form, 1, -2,
                false, ItemTransferReason.RefToEntity);
    }

    private void CreditsChanged(string why)
    {
        // The quest variable and terminal tokens are refreshed on every change, so consoles show
        // current credits.
        SetQuestVariable("V96_1_Genetics_ResearchCredits", credits);
        worldState.TerminalNetManager?.RefreshTokenData();
        Logging.Write(LogLevel.DEBUG, "V96_1: {0}; {1} research credits.", why, credits);
    }

    /// <summary>Development console menu items to device rows.</summary>
    private static readonly Dictionary<ushort, int> DevelopRows = new() { [11] = 0, [3] = 5, [4] = 6, [5] = 7, [6] = 8, [7] = 9, [8] = 10, [9] = 11, [10] = 12 };
    /// <summary>Fabrication console menu items to device rows.</summary>
    private static readonly Dictionary<ushort, int> FabricateRows = new() { [1] = 1, [12] = 2, [11] = 3, [2] = 4, [3] = 5, [4] = 6, [5] = 7, [6] = 8, [7] = 9, [8] = 10, [9] = 11, [10] = 12 };

    private sealed record Device(uint Base, uint Base02, uint ActorValue, int DevelopedValue,
        int DevelopCost, int FabricateCost, string DevToken, string FabToken);

    /// <summary>A wave whose id ends in a later zone plan's name plus "Type" takes that wing's mutation;
    /// any other wave takes the current zone's.</summary>
    protected override uint DefaultWaveKeyword(int zone, QuestWave wave)
    {
        string id = wave.Id ?? "";
        int planIndex = Array.FindIndex(ZonePlans, p => id.EndsWith(p.Name + "Type", StringComparison.OrdinalIgnoreCase));
        // Index 0 (EntryAndFoyer) is excluded, so such a wave uses the current zone.
        // "Wave_CryoType" gives index 3 and takes wing 3's mutation; Atrium's index 5 reads pool
        // 4.
        return MutationFor(planIndex > 0 ? planIndex : zone);
    }
}
