/*
 * Counts commendation kills for the quest owner, compares the summed counters against a quota read
 * from the quest script, and moves the quest through its end stages. Quest start first skips the
 * intro if it is already done, then takes the presidential shortcut or runs Evaluate. Kill events
 * and related event-quest completions also re-run Evaluate, which refreshes the HUD text and sets
 * stage 100 once the quota is met. The end stages all lead to stage 110. A successful finish, or
 * EnsureSuccessor for actors who already completed this quest, marks the completion value and
 * starts the follow-up story event unless a follow-up quest is already under way.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.Signatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.QuestsContainer;

/// <summary>EN05 officer campaign: commendations earned by kills are counted against a quota; reaching it advances the campaign, and finishing it starts the EN07 intro story event.</summary>
public sealed class EN05_MQ_Officer : ENQuestPlanBase
{
    private const string QuestScript = "EN05_MQ_QuestScript";
    private const int FallbackThreshold = 10;
    private const uint KillCompletedValue = 5147363;
    private const uint KillCommendationValue = 1581428;
    private const uint LegendaryKillValue = 5147358;
    private const uint EpicThreshold = 5147359;
    private const uint ScorchBeastRace = 105877;
    private const uint EN07IntroStartKeyword = 2953627;
    private const uint OfficerIntroCompletedValue = 5147353;
    private const uint BecamePresidentValue = 3670458;
    private const uint OfficerCompletedValue = 1581410;
    protected override uint FormId => 1104874;

    /// <summary>
    /// The intro check runs first so that a stage 7 jump happens before the bypass or the quota
    /// check read the current stage.
    /// </summary>
    internal override void OnStoryStarted()
    {
        base.OnStoryStarted();
        AdvancePastIntro();
        if (!TryPresidentialBypass()) Evaluate();
    }

    /// <summary>
    /// Static entry point that finds this actor's running instance of the quest and re-tries the
    /// presidential shortcut on it.
    /// </summary>
    internal static void RefreshPresidency(WorldStateService world, Actor? actor)
    {
        if (actor is not null && world.StoryTellers.Get(actor.EntityId, Quests.EN05_MQ_Officer)?.Script is EN05_MQ_Officer managed) managed.TryPresidentialBypass();
    }

    /// <summary>
    /// Sets stage 25 only once, only before stage 100, and only when the owner's display value is
    /// at least 1; returns whether it did so.
    /// </summary>
    private bool TryPresidentialBypass()
    {
        var owner = Story.OwnerActor; float presidential;
        if (!Story.Active || owner is null || Story.HasStage(25) || Story.CurrentStage >= 100 || !owner.TryGetDisplayValue(BecamePresidentValue, out presidential) || presidential < 1f) return false;
        Story.SetStage(25, true); return true;
    }

    internal override void OnStoryStage(ushort stage)
    {
        // Stage events for stages other than the current one are ignored, so a stale or skipped
        // stage cannot trigger a jump.
        if (!Story.Active || Story.CurrentStage != stage) return;
        switch (stage)
        {
            case 10:
                // An owner who already meets the quota on reaching stage 10 goes straight to 107
                // rather than waiting for a kill.
                if (EarnedCommendations() >= RequiredCommendations()) Story.SetStage(107, true);
                else Evaluate();
                break;
            case 25:
                Story.SetStage(105, true);
                break;
            // Stages 100, 105 and 107 are the three routes to the end, and all of them continue to
            // 110.
            case 100:
            case 105:
            case 107:
                Story.SetStage(110, true);
                break;
        }
    }

    internal static void RefreshIntro(WorldStateService world, Actor? actor)
    {
        if (actor is not null && world.StoryTellers.Get(actor.EntityId, Quests.EN05_MQ_Officer)?.Script is EN05_MQ_Officer managed) managed.AdvancePastIntro();
    }

    private void AdvancePastIntro()
    {
        var owner = Story.OwnerActor; if (owner is null) return;
        float done;
        // Jumps to stage 7 only from an earlier stage, only once, and only when the intro display
        // value is at least 1.
        if (Story.Active && Story.CurrentStage < 7 && !Story.HasStage(7) && owner.TryGetDisplayValue(OfficerIntroCompletedValue, out done) && done >= 1f) Story.SetStage(7, true);
    }

    internal override void OnRelatedStoryQuestCompleted(global::Server76.Logic.StoryTeller.StoryTeller? completedQuest)
    {
        // Only the completion of an Event-type quest is handled; the stage 20 check and the
        // re-evaluation run half a second later on a timer.
        if (completedQuest?.Definition?.General?.QuestType is not QuestType.Event) return;
        Story.World.TimerService.CreateTimer(0.5, _ =>
        {
            if (Story.Active && Story.CurrentStage >= FallbackThreshold && Story.DefinesStage(20) && !Story.HasStage(20)) Story.SetStage(20, true);
            Evaluate();
        });
    }

    internal override bool HandleStoryActorDeath(Actor actor, Actor? attacker)
    {
        // Only kills by the owning player count, and only while the stage is in the range 10 to
        // 99.
        if (actor is null || attacker?.EntityId != Story.OwningPlayer || !Story.Active || Story.CurrentStage < FallbackThreshold || Story.CurrentStage >= 100) return false;
        var epicRank = actor.GetComponent<ActorCoreSnapshotComponent>()?.EpicRank ?? 0;
        var scorchBeast = actor.RaceFormId == ScorchBeastRace;
        if (epicRank <= 0 && !scorchBeast) return false;
        // With the fallbacks, a kill at epic rank 4 or higher gives 2, and a lower-ranked kill or
        // a scorchbeast of rank 0 gives 1.
        var gain = epicRank >= Global(EpicThreshold, 4f) ? Global(LegendaryKillValue, 2f) : Global(KillCommendationValue, 1f);
        var owner = Story.OwnerActor!;
        owner.TryGetDisplayValue(KillCompletedValue, out var current);
        var kills = current + gain;
        // The stored value is the float total, and its last argument is the same total truncated
        // and clamped to the short range.
        owner.SetActorValue(KillCompletedValue, kills, kills != 0f, 0, 0, 0, (short)Math.Clamp((int)kills, short.MinValue, short.MaxValue));
        Logging.Write(LogLevel.Information, "EN05_MQ_Officer: kill commendation +{0} for player 0x{1:X8} (epic {2}, scorchbeast {3}).", gain, Story.OwningPlayer, epicRank, scorchBeast);
        if (Story.DefinesStage(15) && !Story.HasStage(15)) Story.SetStage(15, true);
        Evaluate();
        // The method always returns false after counting.
        return false;
    }

    internal override void OnStoryFinished(bool failed)
    {
        base.OnStoryFinished(failed);
        if (failed) return;
        Story.OwnerActor?.SetActorValue(OfficerCompletedValue, 1f, true, 0f, 0f, 0, 1);
        StartSuccessor(Story.World, Story.OwnerActor);
    }

    /// <summary>For an actor that already completed EN05, marks the completion value if missing and starts the successor.</summary>
    internal static void EnsureSuccessor(WorldStateService world, Actor? actor)
    {
        // Does nothing unless the actor has a session, is outside character generation, and lists
        // this quest as completed.
        if (actor?.Session is null || actor.IsInCharGen || !actor.completedQuestIndexes.Contains((uint)Quests.EN05_MQ_Officer)) return;
        if (!actor.TryGetDisplayValue(OfficerCompletedValue, out var completed) || completed < 1f) actor.SetActorValue(OfficerCompletedValue, 1f, true, 0f, 0f, 0, 1);
        StartSuccessor(world, actor);
    }

    /// <summary>Fires the EN07 intro story event unless one of the follow-up quests is already completed, in progress or active.</summary>
    private static void StartSuccessor(WorldStateService world, Actor? actor)
    {
        if (actor?.Session is null) return;
        foreach (var candidate in new[] { Quests.EN01_MQ_Arrival, Quests.EN08_MQ_Technocrat, Quests.EN09_MQ_Scientist })
        {
            if (actor.completedQuestIndexes.Contains((uint)candidate) || actor.inProgressQuestIndexes.Contains((uint)candidate) || world.StoryTellers.Get(actor.EntityId, candidate)?.Active == true) return;
        }
        Logging.Write(LogLevel.Information, "EN05_MQ_Officer: story event {0:X8} (EN07 intro) for player {1:X8}", EN07IntroStartKeyword, actor.EntityId);
        world.StoryManager.InvokeScriptEvent(new StoryManagerEventData { actor = actor, locationId = actor.LocationId, keywordID = EN07IntroStartKeyword }, EN07IntroStartKeyword);
    }

    /// <summary>
    /// The collected count shown is capped at the quota, so 12 earned against 10 shows 10/10.
    /// </summary>
    private void Evaluate()
    {
        if (!Story.Active || Story.Complete) return;
        var threshold = RequiredCommendations();
        var earned = EarnedCommendations();
        SetTextVariable("iCommendationsRequired", threshold);
        SetTextVariable("iCommendationsCollected", Math.Min(earned, threshold));
        Story.RefreshHud();
        Logging.Write(LogLevel.Information, "EN05_MQ_Officer: player 0x{0:X8} has {1}/{2} commendation(s).", Story.OwningPlayer, earned, threshold);
        if (earned >= threshold && Story.CurrentStage >= FallbackThreshold && Story.CurrentStage < 100) Story.SetStage(100, true);
    }

    /// <summary>Sums the owner's display values for the forms listed in the quest script's TimesCompletedValues property.</summary>
    private int EarnedCommendations()
    {
        var owner = Story.OwnerActor;
        if (owner is null) return 0;
        var counters = Property(Script(QuestScript), "TimesCompletedValues")?.Data?.ObjectDataArray;
        float commendations = 0;
        foreach (var counter in counters ?? [])
            if (counter?.FormID is { } value && value != 0 && owner.TryGetDisplayValue(value, out var done)) commendations += done;
        // The float sum is truncated, so counters of 2.5 and 1 give 3.
        return (int)commendations;
    }

    private int RequiredCommendations()
    {
        var form = Property(Script(QuestScript), "EN05_MQ_CommendationThreshold")?.Data?.ObjectData?.FormID ?? 0;
        var threshold = form != 0 ? Global(form, FallbackThreshold) : FallbackThreshold;
        // Rounding uses the default banker's rounding, so a global of 7.5 gives 8 and 6.5 gives 6;
        // zero or negative values fall back to 10.
        return threshold > 0 ? (int)Math.Round(threshold) : FallbackThreshold;
    }

    /// <summary>
    /// A global that is missing or whose value is exactly 0 yields the fallback.
    /// </summary>
    private float Global(uint form, float fallback) => Story.World.DataService.Get<GLOB>(form)?.Fltv is { } value && value != 0 ? value : fallback;
}
