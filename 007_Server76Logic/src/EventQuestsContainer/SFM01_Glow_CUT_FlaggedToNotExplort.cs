/*
 * Runs a public event quest whose data is read from the quest record during configuration:
 * objectives by index, stages found by log text, aliases by name, and script properties for the
 * kill counter and the two consoles. Players finish two opening objectives in either order: a
 * terminal choice, and placing every chemical plus the catalyst at consoles. Together these unlock
 * a hunt that counts kills of keyworded actors, and reaching the required count starts the queen
 * objective. Progress lives in fields and goes out through RecordStage, DisplayObjective and
 * CompleteObjective; ApplyObjectiveState replays it for any storyteller that joins. The queen's
 * death grants rewards, clears weather, completes the quest and marks the event for clean-up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.StoryTeller;
using Server76.Logic.World;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.EventQuestsContainer;

public sealed class SFM01_Glow_CUT_FlaggedToNotExplort : GenericPublicEventQuest
{
    private const uint QuestForm = 0x0022728C;
    private readonly List<ChemicalChoice> chemicalChoices = new();
    private readonly HashSet<ushort> milestones = new();
    /// <summary>
    /// Stages already spent by console placements, so the same chemical cannot be placed twice; its
    /// count is compared against the required placements.
    /// </summary>
    private readonly HashSet<ushort> placedChemicalStages = new();
    /// <summary>
    /// Entity ids whose deaths were already processed, so one actor is never counted twice even if
    /// its death is reported again.
    /// </summary>
    private readonly HashSet<uint> countedDeaths = new();
    /// <summary>
    /// Alias ids use uint.MaxValue as "not found in the quest record"; every method that uses one
    /// of these checks for it first.
    /// </summary>
    private uint crevasseTerminalAlias = uint.MaxValue, dyerTerminalAlias = uint.MaxValue, waterFxAlias = uint.MaxValue;
    private uint glowingSpawnAlias = uint.MaxValue, glowingCollectionAlias = uint.MaxValue;
    private uint queenLocationSearchAlias = uint.MaxValue, queenFurnitureAlias = uint.MaxValue, queenMarkerAlias = uint.MaxValue;
    private uint queenAlias = uint.MaxValue;
    private uint chemicalConsoleAlias = uint.MaxValue, catalystConsoleAlias = uint.MaxValue;
    private uint chemicalMessage, catalystMessage;
    private uint catalystItem;
    private ushort catalystStage;
    /// <summary>
    /// Replaced during configuration by the kill manager script's VictimsRequired, raised to at
    /// least 1.
    /// </summary>
    private int glowingRequired = 3;
    private uint glowingKeyword;
    private uint radstormWeather, clearWeather;
    private uint queenEntityId;
    private int glowingKills;
    private short crevasseObjective, chemicalObjective, glowingObjective, queenObjective;
    private ushort openingStage, chemicalsPlacedStage, glowingCompleteStage;
    private ushort queenStartStage, queenEmergeStage, queenDeathStage;
    private bool crevasseComplete, chemicalsComplete, glowingHuntActive, glowingHuntComplete, queenActive, rewardsGranted, ended;

    protected override Quests GenericQuestIndex => Quests.SFM01_Glow_CUT_FlaggedToNotExplort;
    protected override uint GenericQuestFormId => QuestForm;
    /// <summary>
    /// Zero means the objective slot was missing from the record, so such entries are filtered out
    /// rather than shown.
    /// </summary>
    protected override IReadOnlyCollection<short> OpeningObjectives => new[] { crevasseObjective, chemicalObjective }.Where(value => value != 0).ToArray();

    protected override void ConfigurePublicEvent()
    {
        // Objectives are sorted by index and taken by position: the first four become crevasse,
        // chemicals, glowing hunt and queen. A missing slot yields 0, which later calls treat as
        // "no objective".
        var objectives = (getQuest?.Objectives ?? new()).OrderBy(value => value.Index).ToList();
        crevasseObjective = (short)(objectives.ElementAtOrDefault(0)?.Index ?? 0);
        chemicalObjective = (short)(objectives.ElementAtOrDefault(1)?.Index ?? 0);
        glowingObjective = (short)(objectives.ElementAtOrDefault(2)?.Index ?? 0);
        queenObjective = (short)(objectives.ElementAtOrDefault(3)?.Index ?? 0);

        // Each stage is the first one whose log entry text contains the phrase; the number after
        // it is used only when no entry matches.
        openingStage = StageMentioning("Show Objectives", 100);
        chemicalsPlacedStage = StageMentioning("All chemicals placed", 350);
        queenStartStage = StageMentioning("Kill the Glowing Queen", 500);
        queenEmergeStage = StageMentioning("Queen emerge", 510);
        queenDeathStage = StageMentioning("Queen is dead", 600);

        crevasseTerminalAlias = Alias("CrevasseDamTerminal");
        dyerTerminalAlias = Alias("DyerChemicalTerminal");
        waterFxAlias = Alias("CrevasseDamWaterFX");
        glowingSpawnAlias = Alias("GlowingOnesSpawnMarker");
        glowingCollectionAlias = Alias("TEMPGlowingOnes");
        queenLocationSearchAlias = LocationAlias("MirelurkQueenLocations");
        queenFurnitureAlias = Alias("MirelurkQueenAmbushFurniture");
        queenMarkerAlias = Alias("MirelureQueenQTMarker");
        queenAlias = Alias("MirelurkQueen");
        chemicalConsoleAlias = Alias("ChemicalConsole");
        catalystConsoleAlias = Alias("CatalystConsole");

        // Must run after the objective slots above, because a positive VictimCountObjective
        // overrides the glowing objective chosen by position.
        ReadKillManager();
        // Must run after the console aliases are resolved, since the console scripts are looked up
        // by the alias they are attached to.
        ReadChemicalConsoles();
        var questScript = Script("SFM01_Glow_QuestScript");
        radstormWeather = ObjectProperty(questScript, "NewWeatherRadstorm");
        clearWeather = ObjectProperty(questScript, "NewWeatherClear");
        var addPlayers = Script("DefaultQuestAddPlayersDistanceCheck");
        var addDistance = FloatProperty(addPlayers, "DistanceToAddPlayers");
        // A zero or missing distance keeps the inherited radii. Example: a distance of 2000 gives
        // an entry radius of 2000 and an exit radius of 6000.
        if (addDistance > 0)
        {
            EntryRadius = addDistance;
            ExitRadius = addDistance + 4000;
        }
    }

    /// <summary>
    /// Sets the radstorm weather, records the broadcast and opening stages, publishes the initial
    /// kill counter and pushes the objective state to everyone already participating.
    /// </summary>
    protected override void OnPublicEventStarted()
    {
        SetEventWeather(radstormWeather);
        RecordStage(StageMentioning("Play EBS message", 50));
        BroadcastEbsForStage(StageMentioning("Play EBS message", 50));
        RecordStage(openingStage);
        PublishKillCount();
        foreach (var player in SharedStory.ActiveParticipants) ApplyObjectiveState(player);
    }

    /// <summary>
    /// Brings a newly joined storyteller up to date: fills each runtime alias from its plan and
    /// shares the resulting entity with the story, replays every recorded stage as a virtual stage,
    /// and then applies the current kill text and objectives.
    /// </summary>
    protected override void OnStoryTellerJoined(StoryTeller.StoryTeller storyteller)
    {
        foreach (var alias in RuntimeAliases())
        {
            // Aliases missing from the record, or that the plan cannot fill, are skipped; so are
            // entity ids of 0 or uint.MaxValue.
            if (alias == uint.MaxValue || !storyteller.TryFillAliasFromPlan(alias)) continue;
            var entity = storyteller.GetAliasEntityId(alias);
            if (entity is 0 or uint.MaxValue) continue;
            SharedStory.FillAlias(alias, entity);
            var item = worldState.ObjectManager[entity];
            if (item != null) item.CanActivate = true;
        }
        // Replays stages as virtual stages so the joiner sees them as reached without the shared
        // stage moving.
        foreach (var stage in milestones) storyteller.MarkVirtualStage(stage);
        storyteller.SetTextVariables(KillTextVariables());
        ApplyObjectiveState(storyteller);
    }

    /// <summary>
    /// Acts only on selections by participants. A crevasse terminal menu item that has a stage rule
    /// completes the crevasse objective and may start the hunt; a dyer terminal rule records its
    /// stage and shows the chemical objective.
    /// </summary>
    public override void HandleTerminalSelection(StoryTellerTerminalSelection? selection)
    {
        if (selection is null || !IsParticipant(selection.ActorEntityId)) return;
        // The stage comes from the alias scripts of the participants' plans for that menu item;
        // with no matching rule nothing happens.
        if (MatchesAliasReference(crevasseTerminalAlias, selection.TerminalRefId)
            && TerminalRuleStage(crevasseTerminalAlias, selection.MenuItemId) is { } stage)
        {
            crevasseComplete = true;
            RecordStage(stage);
            CompleteObjective(crevasseObjective);
            SetAliasEnabled(waterFxAlias, true);
            TryBeginGlowingHunt();
            return;
        }
        // Reached only when the selection did not match the crevasse rule, because that branch
        // returns.
        if (MatchesAliasReference(dyerTerminalAlias, selection.TerminalRefId)
            && TerminalRuleStage(dyerTerminalAlias, selection.MenuItemId) is { } dyerStage)
        {
            RecordStage(dyerStage);
            DisplayObjective(chemicalObjective);
        }
    }

    /// <summary>
    /// Lets the base class handle the activation first, then opens a message box when a participant
    /// with a session activates one of the consoles. The chemical console offers one button per
    /// configured chemical; the catalyst console offers one button.
    /// </summary>
    public override void HandleActivation(TesObject tesObject, Actor? interactingActor = null)
    {
        base.HandleActivation(tesObject, interactingActor);
        if (tesObject is null || interactingActor?.Session is null || !IsParticipant(interactingActor.EntityId)) return;
        if (MatchesAliasObject(chemicalConsoleAlias, tesObject))
            ShowConsole(interactingActor, tesObject.EntityId, chemicalMessage, chemicalChoices.Count);
        else if (MatchesAliasObject(catalystConsoleAlias, tesObject))
            ShowConsole(interactingActor, tesObject.EntityId, catalystMessage, 1);
    }

    /// <summary>
    /// Callback from the console message box. The catalyst console always places the catalyst
    /// whatever the button. The chemical console maps the pressed button to a configured chemical.
    /// </summary>
    private void ConsoleChosen(Actor actor, uint consoleEntity, int button)
    {
        if (actor is null || !IsParticipant(actor.EntityId)) return;
        if (MatchesAliasReference(catalystConsoleAlias, consoleEntity))
        {
            PlaceChemical(actor, catalystItem, catalystStage, null, consoleEntity);
            return;
        }
        if (!MatchesAliasReference(chemicalConsoleAlias, consoleEntity)) return;
        // Tries an exact button match first. If every configured Button is above zero, the pressed
        // index is also tried as one less than Button. Example: pressing button 0 with choices
        // numbered 1 to 3 selects the choice with Button 1.
        var match = chemicalChoices.FirstOrDefault(value => value.Button == button)
            ?? (chemicalChoices.All(value => value.Button > 0) ? chemicalChoices.FirstOrDefault(value => value.Button == button + 1) : null);
        if (match is not null) PlaceChemical(actor, match.Item, match.Stage, match.Animation, consoleEntity);
    }

    /// <summary>
    /// Returns true when the death advanced the event. Only deaths credited to a participant count,
    /// and never after the event has ended.
    /// </summary>
    public bool HandleActorDeath(Actor? actor, Actor? attacker)
    {
        // The entity is added to countedDeaths before any other test, so a repeated report for the
        // same entity returns false here even if its first report did not count.
        if (ended || actor is null || attacker is null || !IsParticipant(attacker.EntityId) || !countedDeaths.Add(actor.EntityId)) return false;
        if (queenActive && actor.EntityId == queenEntityId)
        {
            CompleteQueen();
            return true;
        }
        // Only deaths during an active, unfinished hunt count, and only when the actor has the
        // kill manager's victim keyword, formatted as eight-digit hex.
        if (!glowingHuntActive || glowingHuntComplete || glowingKeyword == 0 || !actor.HasKeyword($"0x{glowingKeyword:X8}")) return false;
        glowingKills = Math.Min(glowingRequired, glowingKills + 1);
        PublishKillCount();
        // Progress is the kill ratio scaled to 0–255. Example: with 3 required, the kills give 85,
        // 170 and 255.
        var progress = (byte)Math.Clamp((int)MathF.Round(255f * glowingKills / Math.Max(1, glowingRequired)), 0, 255);
        SharedStory.ObjectiveBatch(new() { 1 }, new() { glowingObjective }, new() { 1 }, 0, false, 0, progress);
        // Kills are capped at the required count, so this moves to the queen objective once;
        // StartQueenObjective also guards against being run twice.
        if (glowingKills >= glowingRequired) StartQueenObjective();
        return true;
    }

    /// <summary>
    /// Handles an alias pickup by the storyteller's own player. It returns true only when the alias
    /// creates a chemical or the catalyst item, records that alias's first nonzero script stage,
    /// and retires the alias as a chemical objective target for every participant.
    /// </summary>
    public bool HandleAliasEvent(StoryTeller.StoryTeller storyteller, uint aliasId, string kind, uint actorEntityId)
    {
        if (storyteller is null || actorEntityId != storyteller.OwningPlayer || !string.Equals(kind, "pickedup", StringComparison.OrdinalIgnoreCase)) return false;
        // The picked item is the object that the alias definition creates; an alias without one
        // resolves to 0, which matches no chemical unless the catalyst item is also 0.
        var item = storyteller.Plan.RefAliasDef(aliasId)?.CreateObject ?? 0;
        if (!chemicalChoices.Any(value => value.Item == item) && item != catalystItem) return false;
        var stage = storyteller.Plan.AliasScriptsFor(aliasId).Where(value => value.StageToSet != 0).Select(value => value.StageToSet).FirstOrDefault();
        if (stage != 0) RecordStage(stage);
        foreach (var player in SharedStory.ActiveParticipants) player.RetireObjectiveTargetAlias(chemicalObjective, aliasId);
        return true;
    }

    /// <summary>
    /// Places one chemical for a stage: the actor must hold at least one of the item. One unit is
    /// removed, the stage is recorded, and the optional console animation is played. When every
    /// placement is done, the chemical objective completes.
    /// </summary>
    private void PlaceChemical(Actor actor, uint item, ushort stage, string? animation, uint consoleEntity)
    {
        // Zero item or stage means the row was incompletely configured; a stage already in
        // placedChemicalStages means that chemical was already placed.
        if (item == 0 || stage == 0 || placedChemicalStages.Contains(stage) || worldState.Inventories.GetQuantity(actor.EntityId, item) == 0) return;
        worldState.Inventories.RemoveSome(actor.EntityId, item, 1, true);
        placedChemicalStages.Add(stage);
        RecordStage(stage);
        if (!string.IsNullOrWhiteSpace(animation))
        {
            var console = worldState.ObjectManager[consoleEntity];
            if (console != null) worldState.QuestManager.AnimateObject(console, animation!, "StateJumpAnim");
        }
        // One placement per configured chemical, plus one for the catalyst when it has a stage.
        // Example: three chemicals and a catalyst need four placed stages.
        var required = chemicalChoices.Count + (catalystStage == 0 ? 0 : 1);
        if (required > 0 && placedChemicalStages.Count >= required)
        {
            chemicalsComplete = true;
            RecordStage(chemicalsPlacedStage);
            CompleteObjective(chemicalObjective);
            TryBeginGlowingHunt();
        }
    }

    /// <summary>
    /// Starts the hunt once both opening objectives are complete; whichever finishes second
    /// triggers it, and later calls return early.
    /// </summary>
    private void TryBeginGlowingHunt()
    {
        if (glowingHuntActive || !crevasseComplete || !chemicalsComplete) return;
        glowingHuntActive = true;
        DisplayObjective(glowingObjective, 0);
        // Only the first participant's plan is used to fill the spawn marker and the collection;
        // the collection entity is then shared with the whole story.
        var player = SharedStory.ActiveParticipants.FirstOrDefault();
        if (player is not null)
        {
            player.TryFillAliasFromPlan(glowingSpawnAlias);
            player.TryFillAliasCollectionFromPlan(glowingCollectionAlias);
            var collection = player.GetAliasEntityId(glowingCollectionAlias);
            if (collection is not 0 and not uint.MaxValue) SharedStory.FillAlias(glowingCollectionAlias, collection);
        }
        PublishKillCount();
    }

    /// <summary>
    /// Ends the hunt, records its completion stage, and opens the queen objective. The queen's
    /// aliases are filled from the first participant and shared with the story.
    /// </summary>
    private void StartQueenObjective()
    {
        if (queenActive) return;
        glowingHuntComplete = true;
        glowingHuntActive = false;
        RecordStage(glowingCompleteStage);
        CompleteObjective(glowingObjective);
        RecordStage(queenStartStage);
        var player = SharedStory.ActiveParticipants.FirstOrDefault();
        if (player is not null)
        {
            player.TryFillAliasFromPlan(queenLocationSearchAlias);
            player.TryFillAliasFromPlan(queenFurnitureAlias);
            player.TryFillAliasFromPlan(queenMarkerAlias);
            player.TryFillAliasFromPlan(queenAlias);
            foreach (var alias in new[] { queenFurnitureAlias, queenMarkerAlias, queenAlias })
            {
                var entity = player.GetAliasEntityId(alias);
                if (entity is not 0 and not uint.MaxValue) SharedStory.FillAlias(alias, entity);
            }
            // Stays at its previous value when there are no participants, and is uint.MaxValue or
            // 0 when the alias did not fill.
            queenEntityId = player.GetAliasEntityId(queenAlias);
        }
        // When no queen entity was resolved, queenActive stays false and HandleActorDeath never
        // takes its queen branch.
        queenActive = queenEntityId is not 0 and not uint.MaxValue;
        DisplayObjective(queenObjective);
        // Recorded only when the emerge stage comes after the start stage; when the text lookups
        // fall back, 510 is after 500.
        if (queenEmergeStage > queenStartStage) RecordStage(queenEmergeStage);
        Logging.Write(queenActive ? LogLevel.Success : LogLevel.Warning, "SFM01_Glow: queen alias {0} at entity 0x{1:X8}.", queenActive ? "spawned" : "failed to spawn", queenEntityId);
    }

    /// <summary>
    /// Runs once per event. Steps in order: complete the objective, grant rewards, disable the
    /// water effect, restore clear weather, record the death stage, complete the quest, then stop
    /// the event and mark it for clean-up.
    /// </summary>
    private void CompleteQueen()
    {
        if (!queenActive || ended) return;
        queenActive = false;
        CompleteObjective(queenObjective);
        GrantCompletionRewards();
        SetAliasEnabled(waterFxAlias, false);
        SetEventWeather(clearWeather);
        RecordStage(queenDeathStage);
        SharedStory.CompleteQuest();
        ended = true;
        IsRunning = false;
        ReadyForCleanUp = true;
    }

    /// <summary>
    /// Grants rewards from the first log entry of the queen death stage that carries any reward.
    /// rewardsGranted is set only after such an entry is found, so with no entry the method returns
    /// without marking anything.
    /// </summary>
    private void GrantCompletionRewards()
    {
        if (rewardsGranted) return;
        var completionEntry = getQuest?.Stages?.FirstOrDefault(value => value.StageIndex == queenDeathStage)?.LogEntries
            .FirstOrDefault(value => value.RewardForm > 0 || value.RewardedItems.Count > 0 || value.XpAmountGlobal > 0 || value.XpAmount > 0 || (value.RewardCurrency ?? 0) != 0);
        if (completionEntry is null) return;
        rewardsGranted = true;
        var xpForm = completionEntry.XpAmountGlobal;
        // XP comes from the global when one is set, otherwise from the entry's literal amount,
        // capped at 30,000.
        var xp = ResolveAmount(xpForm > 0 ? xpForm : null, completionEntry.XpAmount, 30_000);
        var currency = completionEntry.RewardCurrency ?? 0;
        var currencyForm = completionEntry.CurrencyAmountGlobal;
        // The currency amount has no literal fallback: without a global it resolves to 0 and no
        // currency is given.
        var amount = ResolveAmount(currencyForm > 0 ? currencyForm : null, null, 16_383);
        foreach (var player in SharedStory.ActiveParticipants.ToList())
        {
            var actor = player.OwnerActor;
            if (actor?.Session is null) continue;
            // A nonzero reward form is rolled as a leveled list at the player's normalized level,
            // defaulting to level 1 when the session has no player session.
            if (completionEntry.RewardForm is uint leveled and not 0 && worldState.DataService.Get<LVLI>(leveled) is { } pool)
                worldState.Inventories.ProcessLeveledItemList(pool, actor.EntityId, Actor.NormalizePlayerLevel(actor.Session.PlayerSession?.Level ?? 1), false);
            foreach (var item in completionEntry.RewardedItems.Where(value => value.Item != 0 && value.Count != 0))
                worldState.Inventories.AddRewardedItem(actor, item.Item, (int)Math.Min(item.Count, int.MaxValue));
            if (xp > 0) worldState.Progression.ApplyXP(actor.Session, (int)xp, XPSource.Quest);
            var currencies = new List<CurrencyItem>();
            if (currency != 0 && amount > 0)
            {
                // Currency 15 is given through ModifyCaps after an entry for it is created at 0 if
                // missing; any other currency is added directly. Either way the amount is reported
                // with the rewards.
                if (currency == 15)
                {
                    if (!worldState.Inventories.GetCurrencies(actor.EntityId).ContainsKey(currency)) worldState.Inventories.AddCurrency(actor.EntityId, currency, 0);
                    actor.Inventory.ModifyCaps(actor.Session, (int)amount);
                }
                else worldState.Inventories.AddCurrency(actor.EntityId, currency, amount);
                currencies.Add(new() { currencyID = currency, currencyAmount = amount });
            }
            SharedStory.SendRewards(actor, new(), currencies, xp);
        }
    }

    /// <summary>
    /// Does nothing without a message form or buttons. The callback captures the console entity, so
    /// ConsoleChosen knows which console the choice came from.
    /// </summary>
    private void ShowConsole(Actor actor, uint consoleEntity, uint messageForm, int buttonCount)
    {
        if (messageForm == 0 || buttonCount <= 0) return;
        MessageBoxes.Show(worldState, actor, messageForm, buttonCount, (player, button) => ConsoleChosen(player, consoleEntity, button), new[] { consoleEntity, actor.EntityId }, questFormID, instanceid);
    }

    /// <summary>
    /// Records each stage once. It advances the shared stage when the new stage is not behind it;
    /// otherwise it marks the stage as virtual on each participant so progress never rewinds. The
    /// stage is added to the base class's current and completed lists either way.
    /// </summary>
    private void RecordStage(ushort stage)
    {
        if (stage == 0 || !milestones.Add(stage)) return;
        // Example: with the shared stage at 350, recording 500 advances it, while recording 100
        // only marks it on each participant.
        if (SharedStory.CurrentStage <= stage) SharedStory.SetStage(stage);
        else foreach (var player in SharedStory.ActiveParticipants) player.MarkVirtualStage(stage);
        if (!currentStage.Contains(stage)) currentStage.Add(stage);
        if (!completedStage.Contains(stage)) completedStage.Add(stage);
    }

    /// <summary>
    /// Adds the objective to the current list and pushes the same display batch that SetObjective
    /// sends to single storytellers; the progress byte defaults to 255.
    /// </summary>
    private void DisplayObjective(short objective, byte progress = 255)
    {
        if (objective == 0) return;
        if (!currentObjective.Contains(objective)) currentObjective.Add(objective);
        SharedStory.ObjectiveBatch(new() { 4, 1 }, new() { objective, objective }, new() { 1, 1 }, 0, false, 0, progress);
    }

    /// <summary>
    /// Ignores 0 and objectives already completed, so repeated calls send nothing.
    /// </summary>
    private void CompleteObjective(short objective)
    {
        if (objective == 0 || completedObjective.Contains(objective)) return;
        currentObjective.Remove(objective);
        completedObjective.Add(objective);
        SharedStory.CompleteObjective(objective);
    }

    /// <summary>
    /// Rebuilds one storyteller's view from the fields: each objective is completed, displayed, or
    /// left alone. The glowing objective uses the same 0–255 progress as HandleActorDeath.
    /// </summary>
    private void ApplyObjectiveState(StoryTeller.StoryTeller storyteller)
    {
        SetObjective(storyteller, crevasseObjective, crevasseComplete, !crevasseComplete);
        SetObjective(storyteller, chemicalObjective, chemicalsComplete, !chemicalsComplete);
        SetObjective(storyteller, glowingObjective, glowingHuntComplete, glowingHuntActive, (byte)Math.Clamp((int)MathF.Round(255f * glowingKills / Math.Max(1, glowingRequired)), 0, 255));
        SetObjective(storyteller, queenObjective, ended, queenActive);
    }

    /// <summary>
    /// Completion takes priority over display; an objective that is neither complete nor displayed
    /// gets no call.
    /// </summary>
    private static void SetObjective(StoryTeller.StoryTeller storyteller, short objective, bool complete, bool display, byte progress = 255)
    {
        if (objective == 0) return;
        if (complete) storyteller.CompleteObjective(objective);
        else if (display) storyteller.SetObjectiveBatch(new() { 4, 1 }, new() { objective, objective }, new() { 1, 1 }, 0, false, 0, progress);
    }

    /// <summary>
    /// Sends the kill counter variables to the shared story and refreshes the HUD at the current
    /// stage.
    /// </summary>
    private void PublishKillCount()
    {
        var values = KillTextVariables();
        SharedStory.SetTextVariables(values);
        SharedStory.RefreshHud(SharedStory.CurrentStage, 0, values);
    }

    /// <summary>
    /// Builds the HUD text variables for the hunt counter. Their ids are list positions within the
    /// quest's text variable names.
    /// </summary>
    private List<TextVarVal> KillTextVariables()
    {
        var values = new List<TextVarVal>();
        // The first name containing "Count" receives the kill count and the first containing
        // "Total" receives the required count; when a name is missing its value is left out.
        var count = getQuest?.QTVR_Variables?.FindIndex(value => value.Contains("Count", StringComparison.OrdinalIgnoreCase)) ?? -1;
        var required = getQuest?.QTVR_Variables?.FindIndex(value => value.Contains("Total", StringComparison.OrdinalIgnoreCase)) ?? -1;
        if (count >= 0) values.Add(new() { Id = (uint)count, Value = glowingKills });
        if (required >= 0) values.Add(new() { Id = (uint)required, Value = glowingRequired });
        return values;
    }

    /// <summary>
    /// Fills the alias from each participant's plan and toggles that participant's placed
    /// reference, since each participant may resolve it separately.
    /// </summary>
    private void SetAliasEnabled(uint alias, bool enabled)
    {
        if (alias == uint.MaxValue) return;
        foreach (var player in SharedStory.ActiveParticipants)
        {
            player.TryFillAliasFromPlan(alias);
            var entity = player.GetAliasEntityId(alias);
            if (entity is not 0 and not uint.MaxValue) player.SetPlacedReferenceEnabled(entity, enabled);
        }
    }

    /// <summary>
    /// Changes the weather of the region that contains the quest root object; no form, no root, or
    /// no region leaves the weather unchanged.
    /// </summary>
    private void SetEventWeather(uint weatherForm)
    {
        if (weatherForm == 0) return;
        var root = worldState.ObjectManager[qpRoot];
        if (root is not null && worldState.WeatherManager.RegionAt(root.Position) is { } region)
            worldState.WeatherManager.SetWeather((uint)region, (WeatherTypes)weatherForm, false, 0, 0, 0, 0, 30 * 60 * 1000, 0x7E01);
    }

    /// <summary>
    /// An object matches if either its runtime entity id or its reference form id matches the
    /// alias.
    /// </summary>
    private bool MatchesAliasObject(uint alias, TesObject? obj)
        => obj is not null && (MatchesAliasReference(alias, obj.EntityId) || MatchesAliasReference(alias, obj.ReferenceFormID));

    /// <summary>
    /// A form matches when it is the alias's forced reference in the record, or the entity any
    /// participant has filled the alias with. Sentinel aliases and forms of 0 or uint.MaxValue
    /// never match.
    /// </summary>
    private bool MatchesAliasReference(uint alias, uint form)
    {
        if (alias == uint.MaxValue || form is 0 or uint.MaxValue) return false;
        var forced = getQuest?.RefAliases?.FirstOrDefault(value => value.Id == alias)?.ForcedReference;
        if (forced == form) return true;
        return SharedStory.ActiveParticipants.Any(value => value.GetAliasEntityId(alias) == form);
    }

    /// <summary>
    /// Returns the first nonzero stage that any participant's alias scripts set for this menu item,
    /// or null if there is none.
    /// </summary>
    private ushort? TerminalRuleStage(uint alias, ushort menuItem)
        => SharedStory.ActiveParticipants.SelectMany(value => value.Plan.AliasScriptsFor(alias))
            .Where(value => value.MenuItemTarget == menuItem && value.StageToSet != 0)
            .Select(value => (ushort?)value.StageToSet).FirstOrDefault();

    /// <summary>
    /// Entity id 0 is never a participant; otherwise the id must be the owning player of an active
    /// storyteller.
    /// </summary>
    private bool IsParticipant(uint entityId) => entityId != 0 && SharedStory.ActiveParticipants.Any(value => value.OwningPlayer == entityId);

    /// <summary>
    /// Aliases refilled for each joining storyteller; names absent from the record yield
    /// uint.MaxValue, which OnStoryTellerJoined skips.
    /// </summary>
    private IEnumerable<uint> RuntimeAliases()
    {
        foreach (var name in new[]
        {
            "CrevasseDamTerminal", "CrevasseDamMapMarker", "DyerChemicalTerminal", "DyerChemicalMapMarker",
            "AluminumStorage", "OxygenStorage", "SiliconStorage", "AluminumCanister", "SiliconCanister",
            "OxygenCanister", "AlkaliCatalystStorage", "AlkaliCatalyst", "AbbiesTerminal", "EllasTerminal",
            "AddPlayersMarker01", "CrevasseDamWaterFX", "GlowingOnesSpawnMarker", "ChemicalConsole", "CatalystConsole"
        }) yield return Alias(name);
    }

    /// <summary>
    /// Reads the kill counter script: victim keyword, required count (at least 1), completion stage
    /// (negative becomes 0), and an optional objective override.
    /// </summary>
    private void ReadKillManager()
    {
        var script = Script("DefaultQuestOnKillManager");
        glowingKeyword = ObjectProperty(script, "VictimKeyword");
        // A missing or non-positive VictimsRequired becomes 1, which also keeps the progress
        // division nonzero.
        glowingRequired = Math.Max(1, IntProperty(script, "VictimsRequired"));
        glowingCompleteStage = (ushort)Math.Max(0, IntProperty(script, "StageToSet"));
        var objective = IntProperty(script, "VictimCountObjective");
        if (objective > 0) glowingObjective = (short)objective;
    }

    /// <summary>
    /// Reads both console scripts. Each ChemToUse row becomes a choice only when it has a positive
    /// stage and a nonzero item; the catalyst stage of 0 means the catalyst is not required by
    /// PlaceChemical.
    /// </summary>
    private void ReadChemicalConsoles()
    {
        var chem = AliasScript(chemicalConsoleAlias, "SFM01_Glow_ChemConsoleAliasScript");
        chemicalMessage = ObjectProperty(chem, "MessageToDisplay");
        foreach (var row in StructRows(chem, "ChemToUse"))
        {
            var stage = RowInt(row, "StageToSet");
            var item = RowObject(row, "ItemToRemove");
            if (stage > 0 && item != 0) chemicalChoices.Add(new() { Button = RowInt(row, "ButtonPressed"), Stage = (ushort)stage, Item = item, Animation = RowString(row, "AnimationToPlay") });
        }
        var catalyst = AliasScript(catalystConsoleAlias, "SFM01_Glow_CatalystConsoleAliasScript");
        catalystMessage = ObjectProperty(catalyst, "MessageToDisplay");
        catalystItem = ObjectProperty(catalyst, "CatalystToUse");
        catalystStage = (ushort)Math.Max(0, IntProperty(catalyst, "StageToSet"));
    }

    /// <summary>
    /// Case-insensitive lookup by alias name; uint.MaxValue when the quest or the alias is absent.
    /// </summary>
    private uint Alias(string name)
        => getQuest?.RefAliases?.FirstOrDefault(value => string.Equals(value.Name, name, StringComparison.OrdinalIgnoreCase))?.Id ?? uint.MaxValue;

    private uint LocationAlias(string name)
        => getQuest?.LocAliases?.FirstOrDefault(value => string.Equals(value.Name, name, StringComparison.OrdinalIgnoreCase))?.Id ?? uint.MaxValue;

    /// <summary>
    /// Log notes, comments and entry text are all searched case-insensitively; the first matching
    /// stage in record order wins.
    /// </summary>
    private ushort StageMentioning(string text, ushort fallback)
        => getQuest?.Stages?.FirstOrDefault(stage => stage.LogEntries.Any(entry => new[] { entry.Note, entry.Comments, entry.LogEntry }
            .Any(value => value?.Contains(text, StringComparison.OrdinalIgnoreCase) == true)))?.StageIndex ?? fallback;

    /// <summary>
    /// Finds a quest script by name, case-insensitively; null when absent.
    /// </summary>
    private ScriptStruct? Script(string name)
        => getQuest?.Virtualmachineadapter?.Scripts?.FirstOrDefault(value => string.Equals(value.Scriptname, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only alias-sourced scripts attached to the given alias count, so scripts of the same name on
    /// other aliases are ignored.
    /// </summary>
    private ScriptStruct? AliasScript(uint alias, string name)
        => getQuest?.Virtualmachineadapter?.Scripts?.FirstOrDefault(value => value.Source == ScriptSource.Alias && value.AttachedAliasId == alias && string.Equals(value.Scriptname, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// These readers match a property only when both its type and its name match,
    /// case-insensitively; a missing or differently typed property yields 0, null or an empty list.
    /// </summary>
    private static int IntProperty(ScriptStruct? script, string name)
        => script?.Properties?.FirstOrDefault(value => value.Propertytype == VMADType.Int && string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.Int32Data ?? 0;

    private static float FloatProperty(ScriptStruct? script, string name)
        => script?.Properties?.FirstOrDefault(value => value.Propertytype == VMADType.Float && string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.FloatData ?? 0;

    private static uint ObjectProperty(ScriptStruct? script, string name)
        => script?.Properties?.FirstOrDefault(value => value.Propertytype == VMADType.Object && string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.ObjectData?.FormID ?? 0;

    private static IReadOnlyList<ScriptpropertiesStruct> StructRows(ScriptStruct? script, string name)
        => script?.Properties?.FirstOrDefault(value => value.Propertytype == VMADType.ScriptList && string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.ScriptArray ?? new();

    private static int RowInt(ScriptpropertiesStruct? row, string name)
        => row?.Properties?.FirstOrDefault(value => value.Propertytype == VMADType.Int && string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.Int32Data ?? 0;

    private static uint RowObject(ScriptpropertiesStruct? row, string name)
        => row?.Properties?.FirstOrDefault(value => value.Propertytype == VMADType.Object && string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.ObjectData?.FormID ?? 0;

    private static string? RowString(ScriptpropertiesStruct? row, string name)
        => row?.Properties?.FirstOrDefault(value => value.Propertytype == VMADType.String && string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.LenStringData;

    /// <summary>
    /// Starts from the literal (0 when null); a nonzero global replaces it when its record exists.
    /// The result is rounded and clamped to 0..maximum. Example: 1234.6 becomes 1235, and 40000
    /// against a 30,000 cap becomes 30,000.
    /// </summary>
    private uint ResolveAmount(uint? globalForm, float? literal, int maximum)
    {
        var value = literal ?? 0;
        if (globalForm is { } form and not 0)
            value = worldState.DataService.Get<GLOB>(form)?.Fltv ?? value;
        return (uint)Math.Clamp(MathF.Round(value), 0, maximum);
    }

    /// <summary>
    /// One configured chemical from a ChemToUse row: the message box button that selects it, the
    /// stage it records, the item it consumes, and an optional console animation.
    /// </summary>
    private sealed class ChemicalChoice
    {
        /// <summary>
        /// Read from ButtonPressed; ConsoleChosen also accepts it as one more than the pressed
        /// index when every Button is positive.
        /// </summary>
        public int Button { get; init; }

        public ushort Stage { get; init; }

        public uint Item { get; init; }

        public string? Animation { get; init; }
    }
}
