/*
 * Runs a set of kill contracts: when the hunt stage arrives, it reads hunt rows from the quest's
 * attached script properties, picks one random option per row, assigns each hunt a random marker
 * and spawns its creatures in a ring around it. Each creature's death callback checks who made the
 * kill. A kill by anyone other than the owning player brings a replacement a second later, while a
 * player kill marks the hunt bagged and sets its stage. The stage hooks then complete objectives,
 * pay each stage's reward once, despawn leftover creatures and set the completion stage once every
 * hunt is bagged. The hunts list and its bagged flags are the shared state, which UpdateProgress
 * mirrors into quest text variables and an actor value.
 */
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Papyrus.Enums;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Toxic Valley Kill Contracts.
/// </summary>
public sealed class TW004 : StoryTellerQuestBase
{
    /// <summary>
    /// One candidate contract parsed from a HuntOptions row; BuildHunts drops rows whose Encounter
    /// is 0, and ParseOption keeps Count at least 1.
    /// </summary>
    private sealed class HuntOption
    {
        public uint Encounter { get; init; }
        public uint RewardSpell { get; init; }
        public uint ObjectiveLocation { get; init; }
        public uint RaceKeyword { get; init; }
        public int Count { get; init; }
    }

    /// <summary>
    /// One active contract built from a HuntSelected row; alias fields hold uint.MaxValue when the
    /// row lacked them, while Marker, Bagged and Creatures change as the hunt runs.
    /// </summary>
    private sealed class HuntSlot
    {
        public uint MarkerAlias { get; init; }
        public uint CreatureNameAlias { get; init; }
        public uint CreatureCollectionAlias { get; init; }
        public ushort DeathStage { get; init; }
        public ushort BaggedStage { get; init; }
        public short Objective { get; init; }
        public HuntOption Option { get; init; }
        public uint Marker { get; set; }
        public bool Bagged { get; set; }
        /// <summary>
        /// Entity ids of spawned targets that are still tracked; a death removes its id, and
        /// despawning clears the list.
        /// </summary>
        public List<uint> Creatures { get; } = new();
    }

    /// <summary>
    /// Rows skipped by BuildHunts leave no slot, so positions here need not match HuntSelected row
    /// indices.
    /// </summary>
    private readonly List<HuntSlot> hunts = new();
    /// <summary>
    /// Stages already paid by GrantStageReward; HashSet.Add returning false stops a second payout
    /// for the same stage.
    /// </summary>
    private readonly HashSet<ushort> rewardedStages = new();
    /// <summary>
    /// Set once StartHunts has placed hunts, so BeforeStoryStage does not rebuild and respawn them.
    /// </summary>
    private bool huntsStarted;
    internal override bool GrantsOwnRewards => true;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests.QST_TW004;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        // AliasNamed yields uint.MaxValue for an unknown name; the Player alias is only filled
        // when it exists, is still empty and an owner actor is present.
        uint player = Story.AliasNamed("Player");
        if (player != uint.MaxValue && Story.GetAliasEntityId(player) == 0 && Story.OwnerActor != null)
            Story.FillAlias(player, Story.OwnerActor.EntityId);
        uint huntmaster = Story.AliasNamed("Huntmaster");
        if (huntmaster != uint.MaxValue) Story.TryFillAliasFromPlan(huntmaster);
        ushort huntStart = HuntStartStage();
        // Resumes a story that already passed the hunt start stage but has not completed,
        // rebuilding hunts from its recorded stages.
        if (huntStart != 0 && Story.HasStage(huntStart) && !Story.HasStage(CompletionStage())) StartHunts();
        UpdateProgress();
    }

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        // Only the owning player's activation of the Huntmaster alias is consumed; it returns true
        // with no further action here.
        if (actorEntityId != Story.OwningPlayer
            || aliasId != Story.AliasNamed("Huntmaster")
            || !string.Equals(kind, "activated", StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }

    internal override void BeforeStoryStage(ushort stage)
    {
        // Starting hunts on this stage fills the hunts list, so the hunt objectives have slots to
        // display.
        if (stage == HuntStartStage() && !huntsStarted) StartHunts();
    }

    internal override bool ApplyStoryStageObjectives(ushort stage)
    {
        // ObjectiveTargeting gives -1 when no objective targets the Huntmaster, and the checks
        // below then skip displaying or completing it.
        short listen = HuntmasterObjective();
        if (stage == StartStage())
        {
            if (listen >= 0) Story.DisplayObjective(listen);
            return true;
        }
        if (stage == HuntStartStage())
        {
            if (listen >= 0) Story.CompleteObjective(listen);
            // Bagged hunts are left out, so a resumed story does not show contracts that are
            // already finished.
            foreach (HuntSlot hunt in hunts.Where(value => !value.Bagged)) Story.DisplayObjective(hunt.Objective);
            return true;
        }
        // Checked before the completion stage, so a stage that is both a bagged stage and the
        // completion stage is handled as a bag.
        HuntSlot? bagged = hunts.FirstOrDefault(value => value.BaggedStage == stage);
        if (bagged != null)
        {
            Story.CompleteObjective(bagged.Objective);
            return true;
        }
        if (stage == CompletionStage())
        {
            foreach (QuestObjective objective in Story.Definition.Objectives)
                Story.CompleteObjective((short)objective.Index);
            return true;
        }
        // Death stages count as handled without changing any objective.
        return hunts.Any(value => value.DeathStage == stage);
    }

    internal override void OnStoryStage(ushort stage)
    {
        // The bag path reruns even when OnHuntCreatureDeath already set Bagged, because a stage
        // set by other means must also pay, despawn and check completion.
        HuntSlot? bagged = hunts.FirstOrDefault(value => value.BaggedStage == stage);
        if (bagged != null)
        {
            bagged.Bagged = true;
            GrantStageReward(stage);
            if (bagged.Option.RewardSpell != 0 && Story.OwnerActor != null)
                Story.World.PerkHandler.ApplyMagicEffectsFromSPEL(Story.OwnerActor, bagged.Option.RewardSpell, null);
            DespawnSurvivors(bagged);
            UpdateProgress();
            // The Count guard matters because All on an empty list is true; with three hunts, the
            // third bag sets the completion stage.
            if (hunts.Count > 0 && hunts.All(value => value.Bagged) && Story.Active)
                Story.SetStage(CompletionStage(), true);
            return;
        }
        if (stage == CompletionStage())
        {
            // Any repeat of the completion stage pays nothing more, because rewardedStages already
            // holds it.
            GrantStageReward(stage);
            UpdateProgress();
        }
    }

    internal override void OnStoryFinishing(bool failed)
    {
        DespawnAll();
    }

    public override void Dispose()
    {
        DespawnAll();
        hunts.Clear();
        rewardedStages.Clear();
        base.Dispose();
    }

    /// <summary>
    /// Order matters: BuildHunts creates fresh slots with Bagged false, and RestoreProgress must
    /// follow it to reread bagged state from stages before placement skips finished hunts.
    /// </summary>
    private void StartHunts()
    {
        BuildHunts();
        if (hunts.Count == 0)
        {
            // An empty build returns before huntsStarted is set, so a later hunt start stage will
            // try again.
            Logging.Write(LogLevel.warn, "TW004: no valid HuntSelected/HuntOptions rows were parsed.");
            return;
        }
        RestoreProgress();
        List<uint> markers = FindHuntMarkers(hunts.Count);
        // Markers are taken by slot index, so a bagged slot leaves its marker unused, and a
        // shortage of markers leaves every later slot unplaced.
        for (int index = 0; index < hunts.Count; index++)
        {
            HuntSlot hunt = hunts[index];
            if (hunt.Bagged) continue;
            if (index >= markers.Count) break;
            hunt.Marker = markers[index];
            Story.FillAlias(hunt.MarkerAlias, hunt.Marker);
            if (hunt.CreatureNameAlias != uint.MaxValue && hunt.Option.ObjectiveLocation != 0)
                Story.FillAlias(hunt.CreatureNameAlias, uint.MaxValue, hunt.Option.ObjectiveLocation);
            // Spawns at most five creatures; an option with Count 8 still places five, spaced by
            // SpawnCreature on eight-way angles.
            int count = Math.Clamp(hunt.Option.Count, 1, 5);
            for (int creature = 0; creature < count; creature++) SpawnCreature(hunt, creature);
        }
        huntsStarted = true;
        UpdateProgress();
        Logging.Write(LogLevel.info, "TW004: started {0} authored hunts for player 0x{1:X8} with {2} spawned target(s).",
            hunts.Count, Story.OwningPlayer, hunts.Sum(value => value.Creatures.Count));
    }

    /// <summary>
    /// Finds the script named tw004script, and for HuntSelected row n reads the rows of
    /// HuntOptions{n}; row 1, for example, draws from HuntOptions1.
    /// </summary>
    private void BuildHunts()
    {
        hunts.Clear();
        VMAD.ScriptStruct? script = Story.Definition.Virtualmachineadapter?.Scripts
            ?.FirstOrDefault(value => string.Equals(value.Scriptname, "tw004script", StringComparison.OrdinalIgnoreCase));
        if (script == null) return;
        IReadOnlyList<VMAD.ScriptpropertiesStruct> selected = StructRows(script, "HuntSelected");
        for (int sequence = 0; sequence < selected.Count; sequence++)
        {
            List<HuntOption> options = StructRows(script, $"HuntOptions{sequence}")
                .Select(ParseOption)
                .Where(option => option.Encounter != 0)
                .ToList();
            if (options.Count == 0) continue;
            VMAD.ScriptpropertiesStruct row = selected[sequence];
            uint markerAlias = RowAlias(row, "HuntMarker");
            uint creatureAlias = RowAlias(row, "CreatureType");
            // A negative StageToSet becomes 0, and the check below then skips the row.
            ushort baggedStage = (ushort)Math.Max(0, RowInt(row, "StageToSet"));
            short objective = ObjectiveTargeting(markerAlias);
            // ObjectiveTargeting returns -1 when no objective targets the marker alias, which also
            // drops the row.
            if (markerAlias == uint.MaxValue || creatureAlias == uint.MaxValue || baggedStage == 0 || objective < 0) continue;
            // The death stage is the StageToSet of the first alias script rule whose name contains
            // OnDeath, or 0 when there is none.
            ushort death = Story.Plan.AliasScriptsFor(creatureAlias)
                .Where(rule => rule.Name?.Contains("OnDeath", StringComparison.OrdinalIgnoreCase) == true)
                .Select(rule => rule.StageToSet)
                .FirstOrDefault();
            hunts.Add(new HuntSlot
            {
                MarkerAlias = markerAlias,
                CreatureNameAlias = RowAlias(row, "CreatureName"),
                CreatureCollectionAlias = creatureAlias,
                DeathStage = death,
                BaggedStage = baggedStage,
                Objective = objective,
                Option = options[Random.Shared.Next(options.Count)]
            });
        }
    }

    /// <summary>
    /// Returns at most required markers: random ones inside the Toxic Valley region first, topped
    /// up from all locations when too few are found.
    /// </summary>
    private List<uint> FindHuntMarkers(int required)
    {
        uint region = Story.BoundForm("RegionToxicValleyLocation");
        // The ref type is the first parameter of the first location-ref-type condition on any
        // HuntMarker alias.
        uint refType = Story.Definition.RefAliases.Where(alias => alias.Name?.StartsWith("HuntMarker", StringComparison.OrdinalIgnoreCase) == true)
            .SelectMany(alias => alias.Conditions)
            .Where(condition => (PapyrusFunctionIndex)(uint)condition.Function is PapyrusFunctionIndex.GetIsLocationRefType or PapyrusFunctionIndex.GetIsReferenceLocationRefType)
            .Select(condition => condition.Paramone).FirstOrDefault();
        // Without a ref type no markers exist, so StartHunts places no hunts but still marks them
        // started.
        if (refType == 0) return new List<uint>();
        List<LCTN> regions = Story.World.DataService.GetAll<LCTN>().Where(location => location != null && IsLocationWithin(location.FormID, region)).ToList();
        List<uint> markers = regions.SelectMany(location => Story.World.DataService.GetLocationRefTypeMarkers(location.FormID, refType))
            .Where(marker => marker != 0).Distinct().OrderBy(_ => Random.Shared.Next()).Take(required).ToList();
        if (markers.Count < required)
            markers.AddRange(Story.World.DataService.GetAll<LCTN>().SelectMany(location => Story.World.DataService.GetLocationRefTypeMarkers(location.FormID, refType))
                .Where(marker => marker != 0 && !markers.Contains(marker))
                .Distinct().OrderBy(_ => Random.Shared.Next()).Take(required - markers.Count));
        return markers;
    }

    /// <summary>
    /// Walks the parent chain for up to 16 steps; if A's parent is B and B's parent is the region,
    /// the region is reached on the third step. An ancestor of 0 accepts every location.
    /// </summary>
    private bool IsLocationWithin(uint location, uint ancestor)
    {
        if (ancestor == 0) return true;
        for (int depth = 0; location != 0 && depth < 16; depth++)
        {
            if (location == ancestor) return true;
            uint parent = Story.World.DataService.Get<LCTN>(location)?.Parentlocation ?? 0;
            // A location that is its own parent ends the walk rather than looping.
            if (parent == location) break;
            location = parent;
        }
        return false;
    }

    /// <summary>
    /// Uses the option's encounter as plain NPC base data, or resolves it as a leveled list when no
    /// base data is found.
    /// </summary>
    private void SpawnCreature(HuntSlot hunt, int index)
    {
        Vector3? position = Story.ResolvePosition(hunt.Marker);
        if (position == null) return;
        Common.NPCBaseDataModel? data = Story.World.DataService.GetNPCBaseData(hunt.Option.Encounter)
            ?? Story.World.NPCDataHelper.ProcessLevelledNPC(Story.World.ESM?.GetRawLvln(hunt.Option.Encounter), Services.ServiceClasses.WorldStateService.Appalachia);
        if (data == null) return;
        // A failed parse leaves the default enum value, and the result is ignored on purpose.
        _ = Enum.TryParse("RACE_" + data.RaceID.ToHex(), out FormIDRemapper.FormIndexLists.RaceList race);
        _ = Enum.TryParse("NPC_" + data.FormID.ToHex(), out FormIDRemapper.FormIndexLists.NPCs npc);
        // When the default template has no NPC enum entry, the NPC itself serves as its template.
        if (!Enum.TryParse("NPC_" + data.DefaultTemplateID.ToHex(), out FormIDRemapper.FormIndexLists.NPCs template)) template = npc;
        // Places creatures on a circle of radius 180 around the marker; with Count 3, index 1
        // gives 120 degrees and an offset of about (-90, 155.9).
        double angle = index * Math.PI * 2 / Math.Max(1, hunt.Option.Count);
        Vector3 spawn = position.Value + new Vector3((float)Math.Cos(angle) * 180f, (float)Math.Sin(angle) * 180f, 0f);
        World.Classes.Actor? actor = Story.World.NPCDataHelper.BuildNPC(new NPCDefinition
        {
            achrID = 0,
            npcID = data.FormID,
            npc = npc,
            templateNPC = template,
            race = race,
            Name = string.IsNullOrWhiteSpace(data.FullName) ? data.ShortName : data.FullName,
            position = spawn,
            spawnlocationCell = Services.ServiceClasses.WorldStateService.Appalachia
        }, false, false);
        if (actor == null) return;
        hunt.Creatures.Add(actor.EntityId);
        // The handler captures this slot, so the death is credited to the hunt that spawned the
        // creature.
        actor.OnDeath += dead => OnHuntCreatureDeath(hunt, dead);
    }

    private void OnHuntCreatureDeath(HuntSlot hunt, Actor dead)
    {
        if (!Story.Active || hunt.Bagged || dead == null) return;
        hunt.Creatures.Remove(dead.EntityId);
        // A death not dealt by the owning player shows the premature-kill message when one is
        // bound, then respawns a replacement after one second.
        if (dead.LastAttacker?.EntityId != Story.OwningPlayer)
        {
            uint message = Story.BoundForm("TW004PrematureKill");
            if (message != 0 && Story.OwnerActor?.Session != null)
                Story.World.ShowHUDMessage(Story.OwnerActor.Session, Story.World.DataService.GetMESGIndex(message));
            Story.World.TimerService.CreateTimer(1.0, _ =>
            {
                // Rechecked inside the timer because the hunt may be bagged, or the story ended,
                // during the delay; the remaining creature count becomes the ring index.
                if (Story.Active && !hunt.Bagged) SpawnCreature(hunt, hunt.Creatures.Count);
            });
            return;
        }
        // Set before SetStage, so later deaths in this hunt return early instead of setting the
        // stage again.
        hunt.Bagged = true;
        if (hunt.DeathStage != 0) Story.MarkVirtualStage(hunt.DeathStage);
        Story.SetStage(hunt.BaggedStage, true);
    }

    private void RestoreProgress()
    {
        if (hunts.Count == 0) return;
        foreach (HuntSlot hunt in hunts) hunt.Bagged = Story.HasStage(hunt.BaggedStage);
    }

    private void UpdateProgress()
    {
        // The bagged count feeds the HuntCount variable and the status actor value; HuntMax falls
        // back to 3 when no hunts were built.
        int bagged = hunts.Count(value => value.Bagged);
        SetTextVariable("HuntCount", bagged);
        SetTextVariable("HuntMax", hunts.Count == 0 ? 3 : hunts.Count);
        uint statusForm = Story.BoundForm("TW004status");
        if (statusForm != 0 && Story.OwnerActor != null)
            Story.OwnerActor.SetActorValue(statusForm, bagged, bagged > 0, 0, 0, 0, (short)bagged);
        Story.RefreshHud();
    }

    private void GrantStageReward(ushort stage)
    {
        // Adding the stage first makes a repeat call return early.
        if (!rewardedStages.Add(stage) || Story.OwnerActor?.Session == null) return;
        QuestStage? definition = Story.Definition.Stages.FirstOrDefault(value => value.StageIndex == stage);
        QuestLogEntry? entry = definition?.LogEntries.FirstOrDefault();
        if (entry == null) return;
        // A bound global's value replaces the literal, then it is rounded and clamped; 250.6 XP
        // becomes 251, and anything above 30000 becomes 30000.
        uint xp = ResolveAmount(entry.XpAmountGlobal, entry.XpAmount, 30000);
        uint caps = ResolveAmount(entry.CurrencyAmountGlobal, null, 16383);
        uint reward = entry.RewardCurrency ?? 0;
        List<CurrencyItem> currency = new();
        if (xp > 0) Story.World.Progression.ApplyXP(Story.OwnerActor.Session, (int)xp, XPSource.Quest);
        if (reward != 0 && caps > 0)
        {
            // Currency id 15 goes through ModifyCaps; any other currency id goes through
            // AddCurrency.
            if (reward == 15) Story.OwnerActor.Inventory.ModifyCaps(Story.OwnerActor.Session, (int)caps);
            else Story.World.Inventories.AddCurrency(Story.OwnerActor.EntityId, reward, caps);
            currency.Add(new CurrencyItem { currencyID = reward, currencyAmount = caps });
        }
        if (xp > 0 || currency.Count > 0) Story.SendRewardItems(new List<RewardItem>(), currency, xp);
    }

    private void DespawnSurvivors(HuntSlot hunt)
    {
        // Iterates a copy of the list; only living actors are despawned, and the list is emptied
        // afterward regardless.
        foreach (uint entity in hunt.Creatures.ToList())
            if (Story.World.ActorManager.TryGetActor(entity, out Actor actor) && !actor.IsDead)
                Story.World.DespawnActor(actor);
        hunt.Creatures.Clear();
    }

    private void DespawnAll()
    {
        foreach (HuntSlot hunt in hunts) DespawnSurvivors(hunt);
    }

    private short HuntmasterObjective() => ObjectiveTargeting(Story.AliasNamed("Huntmaster"));

    private short ObjectiveTargeting(uint alias)
    {
        // ushort.MaxValue cast to short is -1, the value callers treat as meaning no objective.
        return (short)(Story.Definition.Objectives
            .Where(objective => objective.Targets.Any(target => target.Alias == alias))
            .Select(objective => objective.Index).DefaultIfEmpty(ushort.MaxValue).First());
    }

    /// <summary>
    /// The first stage flagged StartUpShutdown, or 0 when none is flagged.
    /// </summary>
    private ushort StartStage() => Story.Definition.Stages
        .Where(stage => stage.Flags.HasFlag(Server76.Common.Common.StageIndexFlags.StartUpShutdown))
        .Select(stage => stage.StageIndex).FirstOrDefault();
    private ushort HuntStartStage() => Story.StageMentioning("Go hunt creatures");
    /// <summary>
    /// The completion stage is the first stage with a NoRepeatUnique log entry, or 0 when none has
    /// one.
    /// </summary>
    private ushort CompletionStage() => Story.Definition.Stages
            .Where(stage => stage.LogEntries.Any(entry => entry.StageFlags.HasFlag(QuestLogEntryFlags.NoRepeatUnique)))
            .Select(stage => stage.StageIndex).FirstOrDefault();
    private void SetTextVariable(string name, float value)
    {
        // The variable's position in QTVR_Variables is its id; an unknown name is ignored.
        int index = Story.Definition.QTVR_Variables.FindIndex(variable => string.Equals(variable, name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) Story.SetTextVariable((uint)index, value);
    }
    private uint ResolveAmount(uint? globalForm, float? literal, int maximum)
    {
        float value = literal ?? 0;
        if (globalForm is > 0) value = Story.World.DataService.Get<GLOB>(globalForm.Value)?.Fltv ?? value;
        return (uint)Math.Clamp(MathF.Round(value), 0, maximum);
    }
    /// <summary>
    /// Returns an empty list when the struct-array property is missing, so BuildHunts simply sees
    /// no rows.
    /// </summary>
    private static IReadOnlyList<VMAD.ScriptpropertiesStruct> StructRows(VMAD.ScriptStruct script, string property)
        => script.Properties?.FirstOrDefault(value => value.Propertytype == VMADType.Array_of_Struct && string.Equals(value.Propertyname, property, StringComparison.OrdinalIgnoreCase))?.Data?.ScriptArray ?? new List<VMAD.ScriptpropertiesStruct>();
    private static HuntOption ParseOption(VMAD.ScriptpropertiesStruct row) => new()
    {
        Encounter = RowForm(row, "LvlEncounter"),
        RewardSpell = RowForm(row, "RewardSpell"),
        ObjectiveLocation = RowForm(row, "LocObjectiveString"),
        RaceKeyword = RowForm(row, "raceKeyword"),
        Count = Math.Max(1, RowInt(row, "NumToPlace"))
    };
    private static uint RowForm(VMAD.ScriptpropertiesStruct row, string name)
        => row.Properties?.FirstOrDefault(value => value.Propertytype == VMADType.Form && string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.ObjectData?.FormID ?? 0;
    private static uint RowAlias(VMAD.ScriptpropertiesStruct row, string name)
    {
        // A missing alias reads as -1, which is returned as uint.MaxValue, the same value
        // AliasNamed uses for an unknown alias.
        short alias = row.Properties?.FirstOrDefault(value => value.Propertytype == VMADType.Form && string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.ObjectData?.Alias ?? -1;
        return alias < 0 ? uint.MaxValue : (uint)alias;
    }
    private static int RowInt(VMAD.ScriptpropertiesStruct row, string name)
        => row.Properties?.FirstOrDefault(value => value.Propertytype == VMADType.Int32 && string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.Int32Data ?? 0;
}
