/*
 * Tracks a quest that begins on arrival at a cell, moves through terminal and transponder stages,
 * and ends by starting a follow-up quest. On start it launches the BoS03_Transponders helper,
 * which sets stages 210 to 300 on this quest, and a repeating timer that sets 100 on entering the
 * asylum cell and 300 near the final transponder. Stage 300 schedules 400 after five seconds, 500
 * grants a keyword, and 600 or 700 mark completion and start the successor, with 700 also
 * completing the quest. The flags and pollTimer keep the helper, poller and successor from
 * starting twice in one instance.
 */
using System.Numerics;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.QuestsContainer;

public sealed class BoS03 : StoryTellerQuestBase
{
    private bool helperStarted;
    private const uint AlleghenyAsylumCell = 36074;
    private const uint FinalTransponderRef = 2536252;
    private const float FinalDestinationRadius = 1500f;
    /// <summary>
    /// Id of the running poll timer; 0 means none is running.
    /// </summary>
    private uint pollTimer;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = Common.FormIDRemapper.FormIndexLists.Quests.BoS03;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        StartTransponderHelper();
        StartPolling();

        // When the story starts with 300 set but not 400, the rubble timer is armed here, since it
        // is otherwise armed only when stage 300 is reached.
        if (Story.HasStage(300) && !Story.HasStage(400))
        {
            ClearRubble();
        }

        GrantQuartersAccess();
    }

    private void StartPolling()
    {
        // Periodic check for stage 100 (arrival in the asylum cell) and 300 (near final transponder).

        if (pollTimer != 0)
        {
            return;
        }

        pollTimer = Story.World.TimerService.CreateTimer(2.0, _ =>
        {
            Actor? owner = Story.OwnerActor;
            if (!Story.Active || owner == null)
            {
                // The timer deletes itself when the story ends or the owner is gone, and resets
                // pollTimer so StartPolling can create a new one.
                Story.World.TimerService.Delete(pollTimer);
                pollTimer = 0;
                return;
            }

            // Stage 100: player enters the Allegheny Asylum cell.

            if (!Story.HasStage(100) && Story.CurrentStage < 100 && owner.LocationId == AlleghenyAsylumCell)
            {
                Story.SetStage(100, true);
            }

            // Stage 300: player is near the final transponder.

            if (Story.CurrentStage == 240 && NearFinalTransponder(owner))
            {
                Story.SetStage(300, true);
            }

            // Stop polling once stage 300 is reached.

            if (Story.HasStage(300))
            {
                Story.World.TimerService.Delete(pollTimer);
                pollTimer = 0;
            }
        }, true, true);
    }

    private bool NearFinalTransponder(Actor actor)
    {
        Vector3? transpPos = Story.ResolvePosition(FinalTransponderRef);
        uint transpCell = Story.World.DataService.Get<Server76.Logic.ESM.Signatures.REFR>(FinalTransponderRef)?.ParentFormID ?? 0;
        if (transpPos == null)
        {
            return false;
        }
        // A transponder with no parent cell (0) skips the location check and is judged by distance
        // alone, within 1500 units.
        if (transpCell != 0 && actor.LocationId != transpCell)
        {
            return false;
        }
        return Vector3.DistanceSquared(actor.Position, transpPos.Value) <= FinalDestinationRadius * FinalDestinationRadius;
    }

    internal override bool HandleStoryTerminalSelection(StoryTellerTerminalSelection selection)
    {
        // Recovery Briefing (menu item 1) at the Vertibot terminal reveals the transponder beacon.

        if (selection == null
            || selection.ActorEntityId != Story.OwningPlayer
            || Story.HasStage(200)
            || Story.CurrentStage > 200
            || !IsRecoveryBriefing(selection.TerminalBaseId, selection.MenuItemId))
        {
            return false;
        }
        // Stage 100 is set first if missing, so choosing the briefing before the cell check fires
        // still leaves both stages set in order.
        if (!Story.HasStage(100))
        {
            Story.SetStage(100, true);
        }
        Story.SetStage(200, true);
        // Returns false even after setting a stage, as every other path here does.
        return false;
    }

    internal static bool IsRecoveryBriefing(uint terminal, ushort item)
    {
        return terminal == 2536125 && item == 1;
    }

    private void ClearRubble()
    {
        Story.World.TimerService.CreateTimer(5.0, _ =>
        {
            if (Story.Active && Story.HasStage(300) && !Story.HasStage(400))
            {
                Story.SetStage(400, true);
            }
        }, false, true);
    }

    private void GrantQuartersAccess()
    {
        if (Story.HasStage(500))
        {
            // Runs on every stage and on start, so the keyword is added whenever stage 500 is
            // present.
            Story.OwnerActor?.KeywordCollection.Add("0x0038604B");
        }
    }

    internal override void OnStoryStage(ushort stage)
    {
        GrantQuartersAccess();

        if (stage == 300)
        {
            ClearRubble();
        }

        if (stage != 600 && stage != 700)
        {
            return;
        }
        SetActorValue("pBoS03CompletedAV", 1);
        StartSuccessor();
        if (stage == 700)
        {
            Story.CompleteQuest();
        }
    }

    private bool successorStarted;
    private void StartSuccessor()
    {
        uint starter = Story.BoundForm("pEN01_MiscQuestStartKeyword");
        // successorStarted lives only in this instance, and nothing starts when the keyword
        // binding is 0 or there is no owner.
        if (successorStarted || starter == 0 || Story.OwnerActor == null)
        {
            return;
        }
        successorStarted = true;
        SetActorValue("pEN01_Misc_StartedValue", 1);
        Story.World.StoryManager.InvokeScriptEvent(new StoryManagerEventData
        {
            actor = Story.OwnerActor,
            keywordID = starter,
            locationId = Story.OwnerActor.LocationId,
            Value1 = 6f
        }, starter);
    }

    private void StartTransponderHelper()
    {
        if (helperStarted || Story.OwnerActor?.Session == null)
        {
            return;
        }
        helperStarted = true;
        Story.World.StoryTellers.StartQuest(Story.OwnerActor.Session,
            Common.FormIDRemapper.FormIndexLists.Quests.BoS03_Transponders,
            1, new StoryManagerEventData { actor = Story.OwnerActor });
    }

    private void SetActorValue(string binding, float value)
    {
        uint av = Story.BoundForm(binding);
        if (av != 0 && Story.OwnerActor != null)
        {
            Story.OwnerActor.SetActorValue(
                av,
                value,
                value != 0,
                0,
                0,
                0,
                (short)value);
        }
    }
}
