/*
 * Drives a daily quest in which the owning player activates three sensors, then picks three upload
 * entries on a terminal, then a final terminal entry. Activations of sensor aliases and terminal
 * menu picks are matched against the plan's alias scripts, which supply the stage to set and an
 * optional prerequisite stage. When a stage is entered, OnStoryStage advances the quest to 350
 * once all sensor stages are held and to 650 once all upload stages are held. Stage 1000 sets the
 * completion actor values and completes the quest, while ApplyStoryStageObjectives maps each stage
 * to the objectives it shows or completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class FF05_Balance : FFStoryTellerQuestBase
{
    /// <summary>
    /// Stages set by the three sensor activations; together they unlock stage 350.
    /// </summary>
    private static readonly ushort[] SensorStages = { 100, 200, 300 };
    /// <summary>
    /// Stages set by the three terminal uploads; together they unlock stage 650 and the final stage
    /// 1000.
    /// </summary>
    private static readonly ushort[] UploadStages = { 400, 500, 600 };

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.FF05_Balance_84;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
        => SetActorValue("FF05_Balance_Started");

    internal override bool ApplyStoryStageObjectives(ushort stage)
    {
        switch (stage)
        {
            // Each case completes the previous objective and shows the next one. Stage 50 opens
            // the three sensor objectives at once, so they can be finished in any order.
            case 10: ApplyObjectives((2, false)); break;
            case 15: ApplyObjectives((2, true), (3, false)); break;
            case 20: ApplyObjectives((3, true), (4, false)); break;
            case 25: ApplyObjectives((4, true), (6, false)); break;
            case 30: ApplyObjectives((6, true), (8, false)); break;
            case 40: ApplyObjectives((8, true), (9, false)); break;
            case 50: ApplyObjectives((9, true), (10, false), (20, false), (30, false)); break;
            case 100: ApplyObjectives((10, true)); break;
            case 200: ApplyObjectives((20, true)); break;
            case 300: ApplyObjectives((30, true)); break;
            // Stage 350 opens the three upload objectives together, mirroring stage 50 for the
            // sensors.
            case 350: ApplyObjectives((40, false), (50, false), (60, false)); break;
            case 400: ApplyObjectives((40, true)); break;
            case 500: ApplyObjectives((50, true)); break;
            case 600: ApplyObjectives((60, true)); break;
            case 650: ApplyObjectives((70, false)); break;
            case 1000: ApplyObjectives((70, true)); break;
            // Any stage not listed here is reported as not handled.
            default: return false;
        }
        return true;
    }

    internal override bool WatchesStoryAliasEvent(uint aliasId, string kind)
        => kind == "activated" && SensorAliases().Contains(aliasId);

    internal override bool HandleStoryAliasEvent(
        uint aliasId,
        string kind,
        uint actorEntityId,
        uint targetEntityId)
    {
        // Only activations of a sensor alias by the quest's own player count. Anything else is
        // passed on as unhandled.
        if (kind != "activated" || actorEntityId != Story.OwningPlayer ||
            !SensorAliases().Contains(aliasId))
        {
            return false;
        }

        // The stage to set and the prerequisite are taken independently, each as the first nonzero
        // value among the alias's scripts, so they may come from different scripts.
        ushort set = Story.Plan.AliasScriptsFor(aliasId)
            .Select(script => script.StageToSet)
            .FirstOrDefault(value => value != 0);
        ushort require = Story.Plan.AliasScriptsFor(aliasId)
            .Select(script => script.PreReqStage)
            .FirstOrDefault(value => value != 0);
        // An activation made before its prerequisite is still reported as handled, so it is
        // consumed without advancing the quest.
        if (require != 0 && !Story.HasStage(require))
            return true;
        if (set != 0 && !Story.HasStage(set))
            Story.SetStage(set);
        return true;
    }

    internal override bool HandleStoryTerminalSelection(StoryTellerTerminalSelection selection)
    {
        // An actor id of 0 is accepted as a selection with no known actor; only a selection by
        // another player is rejected.
        if (selection.ActorEntityId != 0 &&
            selection.ActorEntityId != Story.OwningPlayer)
        {
            return false;
        }

        uint terminal = Story.AliasNamed("AmyKerrysTerminal");
        // A script matches on the menu item, and on the terminal's base or reference form unless
        // its watched-form list is empty, in which case any terminal matches.
        var script = Story.Plan.AliasScriptsFor(terminal)
            .FirstOrDefault(script =>
                script.MenuItemTarget == selection.MenuItemId &&
                (script.WatchedForms.Count == 0 ||
                 script.WatchedForms.Contains(selection.TerminalBaseId) ||
                 script.WatchedForms.Contains(selection.TerminalRefId)));
        if (script == null)
            return false;

        // The final entry is refused until 400, 500 and 600 are all held, even if the script's own
        // prerequisite is met.
        if (script.StageToSet == 1000 &&
            !UploadStages.All(Story.HasStage))
        {
            return true;
        }

        if (script.PreReqStage != 0 && !Story.HasStage(script.PreReqStage))
            return true;
        if (!Story.HasStage(script.StageToSet))
            Story.SetStage(script.StageToSet);
        return true;
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage == 25)
            SetActorValue("FF05_Balance_PasswordLearned");

        // Fires only when the stage just entered is a sensor stage. Example: with 100 and 300
        // already held, entering 200 finds all three held and sets 350 once.
        if (SensorStages.Contains(stage) && SensorStages.All(Story.HasStage) &&
            !Story.HasStage(350))
        {
            Story.SetStage(350);
            // Returning here skips the upload and completion checks, which cannot apply because
            // the stage is a sensor stage.
            return;
        }

        if (UploadStages.Contains(stage) && UploadStages.All(Story.HasStage) &&
            !Story.HasStage(650))
        {
            Story.SetStage(650);
            return;
        }

        if (stage != 1000)
            return;

        SetActorValue("FF05_Balance_Completed");
        SetActorValue("DailyQuestDoneAV");
        Story.CompleteQuest();
    }

    /// <summary>
    /// Sensor aliases are the reference aliases whose name ends in "Sensor", ignoring case; aliases
    /// with no name are skipped.
    /// </summary>
    private IEnumerable<uint> SensorAliases()
        => Story.Definition.RefAliases
            .Where(alias => alias.Name?.EndsWith("Sensor",
                StringComparison.OrdinalIgnoreCase) == true)
            .Select(alias => alias.Id);
}
