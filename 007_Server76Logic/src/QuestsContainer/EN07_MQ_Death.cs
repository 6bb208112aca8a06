/*
 * Moves a quest forward through stages as the owner gathers pieces. A code page is recognised by
 * the script attached to the book. Holding one sets stage 49 before stage 30 and stage 50 after
 * it. Once stage 30 is set and one stage from each pair 39/40, 49/50 and 69/70 is set, stage 80
 * follows. A tutorial tally reads the quest script's TutorialData rows, pushes total and completed
 * counts to HUD text variables, and sets stage 27 when all are done. Static helpers let outside
 * code refresh that tally, record a nuke launch as stage 100 or 105, and backfill the completion
 * actor value.
 */
using System;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class EN07_MQ_Death : ENQuestPlanBase
{
    protected override uint FormId => 0x2D0F6B;
    private const string QuestScript = "EN07_IntroMiscScript";
    private const uint LaunchedNukeValue = 0x3D7FE6;
    private const uint CompletedValue = 0x2D119D;

    internal override void OnStoryStarted()
    {
        base.OnStoryStarted();
        EvaluateTutorials();
        // An owner who already carries a code page when the quest starts gets the code stage at
        // once, so a page picked up earlier still counts.
        if (!Story.HasStage(49) && !Story.HasStage(50) &&
            Story.OwnerActor?.Inventory?.GetAllItems(false)?.Any(item => IsCodePage(item.ItemFormID)) == true)
            Story.SetStage(Story.CurrentStage < 30 ? (ushort)49 : (ushort)50);
        // Runs after the possible code stage so that stage 80 can be reached in the same start.
        EvaluatePieces();
    }

    internal override void OnStoryStage(ushort stage)
    {
        // Only acts when the quest is active and the stage given is still the current one.
        if (!Story.Active || Story.CurrentStage != stage) return;
        switch (stage)
        {
            case 15: Story.TryQueueSimpleScene("0015_Intro", Story.AliasNamed("currentPlayer")); break;
            case 20: EvaluateTutorials(); break;
            // Every piece stage rechecks the full set, so pieces may be found in any order.
            case 30 or 39 or 40 or 49 or 50 or 59 or 60 or 67 or 69 or 70: EvaluatePieces(); break;
        }
    }

    internal override bool HandleStoryItemPickedUp(Actor actor, uint itemRefId, uint itemBaseFormId)
    {
        // Returns false in every path, including after setting the code stage.
        if (actor?.EntityId != Story.OwningPlayer || !IsCodePage(itemBaseFormId) || Story.HasStage(49) || Story.HasStage(50)) return false;
        Story.SetStage(Story.CurrentStage < 30 ? (ushort)49 : (ushort)50);
        return false;
    }

    internal override void OnStoryFinished(bool failed)
    {
        base.OnStoryFinished(failed);
        if (!failed) Story.OwnerActor?.SetActorValue(CompletedValue, 1f);
    }

    internal static void EnsureCompletedValue(Actor actor)
    {
        if (actor?.completedQuestIndexes.Contains(374) != true) return;
        // A missing or stored 0 becomes 1, while an existing 1 is left unchanged.
        if (!actor.TryGetDisplayValue(CompletedValue, out var value) || value < 1f) actor.SetActorValue(CompletedValue, 1f);
    }

    internal static void RefreshTutorials(WorldStateService world, Actor actor)
    {
        if (actor is not null && world.StoryTellers.Get(actor.EntityId, (FormIndexLists.Quests)374)?.Script
            is EN07_MQ_Death death) death.EvaluateTutorials();
    }

    internal static void OnNukeLaunched(WorldStateService world, Actor actor)
    {
        if (actor is null) return;
        actor.SetActorValue(LaunchedNukeValue, 1f);
        StoryTeller.StoryTeller? teller = world.StoryTellers.Get(actor.EntityId, (FormIndexLists.Quests)374);
        // The launched-nuke actor value is set before this check, so it is recorded even when the
        // quest is inactive or already at stage 100.
        if (teller?.Active != true || teller.HasStage(100)) return;
        Logging.Write(LogLevel.networking, "EN07_MQ_Death: player 0x{0:X8} launched a nuke (all pieces: {1}).", actor.EntityId, teller.HasStage(80));
        teller.SetStage(teller.HasStage(80) ? (ushort)100 : (ushort)105);
    }

    private void EvaluateTutorials()
    {
        Actor? actor = Story.OwnerActor;
        var data = Property(Script(QuestScript), "TutorialData")?.Data?.ScriptArray;
        if (actor is null || data is null || data.Count == 0) return;
        // A row counts when its CompletionValue property names an actor value form the actor shows
        // at 1 or more; a missing property yields form 0 and the row is not counted. Example: 5
        // rows with 3 at value 1 gives total 5 and completed 3.
        int completed = data.Count(row =>
        {
            uint value = row.Properties?
                .FirstOrDefault(property => string.Equals(property.Propertyname, "CompletionValue", StringComparison.OrdinalIgnoreCase))?.Data?.ObjectData?.FormID ?? 0;
            return value != 0 && actor.TryGetDisplayValue(value, out float current) && current >= 1f;
        });
        SetTextVariable("iTutorialsTotal", data.Count);
        SetTextVariable("iTutorialsCompleted", completed);
        Story.RefreshHud();
        // Stage 27 is only set from the tutorial phase: 20 reached, neither 25 nor 27 yet, and
        // still before 30.
        if (completed >= data.Count && Story.HasStage(20) && !Story.HasStage(25) && !Story.HasStage(27) && Story.CurrentStage < 30)
            Story.SetStage(27);
    }

    private void EvaluatePieces()
    {
        bool heavy = Story.HasStage(39) || Story.HasStage(40);
        bool code = Story.HasStage(49) || Story.HasStage(50);
        bool plutonium = Story.HasStage(69) || Story.HasStage(70);
        // Example: stages 30, 40, 49 and 70 set make all three flags true and set stage 80; the
        // HasStage(80) test keeps it from being set twice.
        if (Story.HasStage(30) && heavy && code && plutonium && !Story.HasStage(80)) Story.SetStage(80);
    }

    private bool IsCodePage(uint itemBaseFormId)
    {
        // Forms that are not BOOK records give null here and so are never code pages.
        var book = Story.World.DataService.Get<ESM.Signatures.BOOK>(itemBaseFormId);
        return book?.Virtualmachineadapter?.Scripts?.Any(script =>
            string.Equals(script.Scriptname, "Nuke_CodePageRefScript", StringComparison.OrdinalIgnoreCase)) == true;
    }
}
