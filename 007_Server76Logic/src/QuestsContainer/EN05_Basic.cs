/*
 * Runs the basic-training quest script for one owning player, advancing stages from course
 * completions, item pickups, note reads, equips and sergeant activations. On start it rebuilds
 * `completedCourses` from the owner's completed-quest ledger, marks the matching stages, and then
 * starts two 2-second polling timers. These timers queue the arrival scene and the check-in scenes
 * when the player is close enough to the drill sergeant. Every current-stage change recomputes the
 * terminal access actor value, which only ever rises. Static helpers apply the same value to
 * actors whose quest is active, finished or only saved.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using System.Numerics;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Basic training: arrival and uniform issue, the voucher turn-in, course
/// completion accounting, drill sergeant check-ins and the training
/// terminals' access value.
/// </summary>
public sealed class EN05_Basic : ENQuestPlanBase
{
    // Fatigues and helmet formlists.
    private const uint FatiguesFormlist = 0x0034_5AC9;
    private const uint HelmetFormlist = 0x0034_5ACA;

    // Actor value that decides which courses open on the terminals.
    // 3 once training has started, 4 after the course completion check-in.
    private const uint TrainingStageValue = 0x0018_2099;
    /// <summary>
    /// Compared against squared distance, so the effective limit is 800 * 800 = 640000 in squared
    /// units.
    /// </summary>
    private const float CheckInRadius = 800f;
    /// <summary>
    /// Zero means no check-in poll is running; a nonzero id blocks a second timer from being
    /// created.
    /// </summary>
    private uint checkInTimer;
    /// <summary>
    /// Fallback alias used when the named DrillSergeant alias holds no entity.
    /// </summary>
    private const uint DrillSergeantObjAlias = 5u;
    /// <summary>
    /// Squared limit is 3000 * 3000 = 9,000,000, so arrival triggers much farther out than the
    /// check-in.
    /// </summary>
    private const float ArrivalRadius = 3000f;
    /// <summary>
    /// Zero means no arrival poll is running, following the same rule as checkInTimer.
    /// </summary>
    private uint arrivalTimer;

    private const uint StandardIntroCompletedValue = 0x0034_1B31;

    private const uint CompletedValue = 0x0018_2074;

    private const uint UniformVoucher = 0x0018_20A5;
    private const uint IssuedFatigues = 0x0019_CBB3;
    private const uint IssuedHelmet = 0x0019_CBB1;
    private const uint UniformLogNote = 0x0034_1B35;

    /// <summary>
    /// Maps each course quest form to the stage set when that course completes. The three entries
    /// with stages 30, 40 and 50 together unlock stage 90; the entry with stage 140 is excluded
    /// from that rule.
    /// </summary>
    private static readonly IReadOnlyDictionary<uint, ushort> CourseStages =
        new Dictionary<uint, ushort>
        {
            [0x0008D23B] = 30,
            [0x0009C824] = 40,
            [0x0008C881] = 50,
            [0x00052A62] = 140,
        };

    /// <summary>
    /// Held only in memory and refilled from the owner's ledger on each start, then extended as
    /// related course quests finish.
    /// </summary>
    private readonly HashSet<uint> completedCourses = [];

    protected override uint FormId => 0x0008C87F;

    internal override void OnStoryStarted()
    {
        base.OnStoryStarted();
        // Access is refreshed before any stage change here, so the terminals reflect saved
        // progress even if nothing else advances.
        RefreshTrainingAccess();
        // May set stage 5 when the Standard Intro value is already at least 1.
        AdvancePastIntro();
        EN05_Basic_Misc.TrainingStarted(Story.World, Story.OwnerActor);

        // Courses may be completed long before this start, so initialize
        // from the saved completion ledger at every start.
        foreach (KeyValuePair<uint, ushort> course in CourseStages)
        {
            // The key is formatted as eight uppercase hex digits, so 0x0008D23B becomes
            // "QUST_0008D23B". Keys with no matching enum member are skipped.
            if (!Enum.TryParse($"QUST_{course.Key:X8}",
                out Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests q))
            {
                continue;
            }
            // The `!= true` test treats a null owner the same as an uncompleted course.
            if (Story.OwnerActor?.completedQuestIndexes.Contains((uint)q) != true)
            {
                continue;
            }
            completedCourses.Add(course.Key);
            // Stages already in the history are left alone; only missing ones are marked, through
            // MarkVirtualStage rather than SetStage.
            if (!Story.HasStage(course.Value))
            {
                Story.MarkVirtualStage(course.Value);
            }
        }

        // Stage 90 needs all three regular courses; the course mapped to 140 plays no part in this
        // check.
        if (completedCourses.Contains(0x0008D23B) &&
            completedCourses.Contains(0x0009C824) &&
            completedCourses.Contains(0x0008C881) &&
            !Story.HasStage(90))
        {
            Story.SetStage(90, true);
        }
        // The watches start last so they see any stages set above; each one returns at once when
        // it has nothing to do.
        StartArrivalWatch();
        StartCheckInWatch();
    }

    /// <summary>The check-in scene due with the drill sergeant at the
    /// current stage, if any.</summary>
    private Nullable<(string Response, ushort Stage)> PendingCheckIn()
    {
        // Both checks require the exact current stage, so a history that merely contains 90 while
        // the current stage is 100 yields nothing.
        if (Story.CurrentStage == 90 && !Story.HasStage(100))
        {
            return ("0050_ProcessCourseCompletion", 100);
        }
        if (Story.CurrentStage == 140 && !Story.HasStage(150))
        {
            return ("0140_WrapUp", 150);
        }
        return null;
    }

    private void StartCheckInWatch()
    {
        // Skipped when a poll already exists, the story is inactive, or no scene is due, which
        // keeps stage replays from stacking timers.
        if (checkInTimer != 0 || !Story.Active || PendingCheckIn() is null)
        {
            return;
        }

        checkInTimer = Story.World.TimerService.CreateTimer(2.0, _ =>
        {
            Actor? player = Story.OwnerActor;
            (string Response, ushort Stage)? pending =
                Story.Active ? PendingCheckIn() : null;
            // Stops and clears the timer once nothing is pending or the owner is gone, so a later
            // stage 90 or 140 can start a fresh poll.
            if (pending is null || player is null)
            {
                Story.World.TimerService.Delete(checkInTimer);
                checkInTimer = 0;
                return;
            }
            // uint.MaxValue from SergeantAlias means no alias currently holds a sergeant entity.
            uint driller = SergeantAlias();
            Vector3? drillerPos =
                driller != uint.MaxValue
                    ? Story.ResolvePosition(Story.GetAliasEntityId(driller))
                    : null;
            // Every condition must hold: the position resolves, the player is within 800 units,
            // the player is not already in a dialogue scene, and the scene queues. Only a
            // successful queue ends the poll; otherwise the check repeats on the next tick.
            if (drillerPos is not null &&
                Vector3.DistanceSquared(player.Position, drillerPos.Value) <=
                    CheckInRadius * CheckInRadius &&
                !Story.World.DialogueManager.IsActorInScene(player.EntityId) &&
                Story.TryQueueSimpleScene(pending.Value.Response, driller,
                    pending.Value.Stage, null, true))
            {
                Story.World.TimerService.Delete(checkInTimer);
                checkInTimer = 0;
            }
        }, true, true);
    }

    /// <summary>The DrillSergeant alias when it holds an entity; otherwise
    /// the optional alias 5, copied into DrillSergeant when that alias
    /// exists.</summary>
    private uint SergeantAlias()
    {
        // Throughout this script, a uint.MaxValue alias id means no such alias, and an entity id
        // of 0 or uint.MaxValue means the alias is empty.
        uint existing = Story.AliasNamed("DrillSergeant");
        if (existing != uint.MaxValue &&
            Story.GetAliasEntityId(existing) is not 0u and not uint.MaxValue)
        {
            return existing;
        }

        // Fills alias 5 from the quest plan on demand; the result is then read back from the
        // alias, not from this call.
        Story.TryFillAliasFromPlan(DrillSergeantObjAlias);
        uint id = Story.GetAliasEntityId(DrillSergeantObjAlias);
        if (id == 0 || id == uint.MaxValue)
        {
            return uint.MaxValue;
        }
        // When no DrillSergeant alias exists, alias 5 itself is returned.
        if (existing == uint.MaxValue)
        {
            return DrillSergeantObjAlias;
        }

        // Copies the entity into the named alias, so the next call returns through the first check
        // without refilling.
        Story.FillAlias(existing, id, 0, 0);
        return existing;
    }

    /// <summary>While the player has not yet reached the instructor, a 2s
    /// poll checks the player's distance to the drill sergeant and queues
    /// the arrival scene when in range.</summary>
    private void StartArrivalWatch()
    {
        // Once stage 10 is recorded, the arrival scene has already played and no poll is needed.
        if (arrivalTimer != 0 || !Story.Active || Story.HasStage(10))
        {
            return;
        }

        arrivalTimer = Story.World.TimerService.CreateTimer(2.0, _ =>
        {
            Actor? player = Story.OwnerActor;
            if (!Story.Active || player is null || Story.HasStage(10))
            {
                Story.World.TimerService.Delete(arrivalTimer);
                arrivalTimer = 0;
                return;
            }
            // Before stage 5, the poll keeps running without doing anything, so it starts working
            // as soon as the intro advances.
            if (!Story.HasStage(5))
            {
                return;
            }

            uint driller = SergeantAlias();
            Vector3? drillerPos =
                driller != uint.MaxValue
                    ? Story.ResolvePosition(Story.GetAliasEntityId(driller))
                    : null;
            // Unlike the check-in poll, this one does not test whether the player is already in a
            // dialogue scene.
            if (drillerPos is not null &&
                Vector3.DistanceSquared(player.Position, drillerPos.Value) <=
                    ArrivalRadius * ArrivalRadius &&
                Story.TryQueueSimpleScene("0005_Intro_NoUniform", driller, 10))
            {
                Story.World.TimerService.Delete(arrivalTimer);
                arrivalTimer = 0;
            }
        }, true, true);
    }

    internal override void OnStoryStage(ushort stage)
    {
        // Stage notifications that are not the current stage, such as history replays, are ignored
        // along with calls made while the story is inactive.
        if (!Story.Active || Story.CurrentStage != stage)
        {
            return;
        }

        // Runs on every accepted stage, so reaching 20 or 100 raises the terminal value at once.
        RefreshTrainingAccess();
        switch (stage)
        {
            case 5:
                StartArrivalWatch();
                break;
            // Stages 10 and 12 both check whether the player already owns both pieces; if so, the
            // flow jumps straight to 15 without the voucher.
            case 10:
            case 12:
                TryMarkUniformAcquired();
                break;
            case 15:
                IssueUniform();
                break;
            // Queued without a stage argument; the same scene is queued again with stage 100 from
            // the check-in poll once stage 90 is current.
            case 50:
                Story.TryQueueSimpleScene(
                    "0050_ProcessCourseCompletion",
                    SergeantAlias());
                break;
            case 90:
            case 140:
                StartCheckInWatch();
                break;
        }
    }

    /// <summary>
    /// Based on history alone: stage 100 gives 4, otherwise stage 20 gives 3, otherwise 0.
    /// </summary>
    internal static short TrainingAccessValue(Func<ushort, bool> hasStage)
    {
        if (hasStage(100))
        {
            return 4;
        }

        return hasStage(20) ? (short)3 : (short)0;
    }

    private void RefreshTrainingAccess()
    {
        ApplyTrainingAccess(
            Story.OwnerActor,
            Story.CurrentStage,
            Story.HasStage);
    }

    /// <summary>
    /// Combines the history with the current stage and keeps the larger. For example, if the
    /// current stage is 50 and the history lacks 20, the history gives 0, the current stage gives
    /// 3, and the result is 3.
    /// </summary>
    internal static short TrainingAccessValue(
        ushort currentStage,
        Func<ushort, bool> hasStage)
    {
        // The active quest stage counts too; a lower value from the stage
        // history must never close a course the current stage is serving.
        short share = TrainingAccessValue(hasStage);
        short current = currentStage is >= 100 and <= 150
            ? (short)4
            : currentStage is >= 20 and <= 90
                ? (short)3
                : (short)0;
        return Math.Max(share, current);
    }

    /// <summary>
    /// Only raises the value. It returns without writing when the actor is null, the access is 0,
    /// or the stored value is already at least the access; a stored 4 with access 3 is left
    /// untouched.
    /// </summary>
    internal static void ApplyTrainingAccess(
        Actor? actor,
        ushort currentStage,
        Func<ushort, bool> hasStage)
    {
        short access = TrainingAccessValue(currentStage, hasStage);
        if (actor is null || access == 0 ||
            actor.TryGetDisplayValue(TrainingStageValue, out float current) &&
                current >= access)
        {
            return;
        }

        actor.SetActorValue(
            TrainingStageValue,
            access,
            true,
            0,
            0,
            0,
            access);
    }

    /// <summary>
    /// Only the four listed terminal bases are handled. The order of precedence is an active story,
    /// then a completed quest, then a saved quest instance; an actor with none of these gets no
    /// change.
    /// </summary>
    internal static void RefreshTrainingTerminal(
        WorldStateService world,
        Actor? actor,
        uint terminalBase)
    {
        if (actor is null ||
            terminalBase is not 0x0015DF71 and not 0x001820CF
                and not 0x001820DD and not 0x00182129)
        {
            return;
        }

        Server76.Logic.StoryTeller.StoryTeller? current = world.StoryTellers.Get(
            actor.EntityId,
            Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests.QUST_0008C87F);
        if (current?.Active == true)
        {
            ApplyTrainingAccess(actor, current.CurrentStage, current.HasStage);
            return;
        }

        if (actor.completedQuestIndexes.Contains((uint)
            Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests.QUST_0008C87F))
        {
            // Current stage 150 with an empty history falls in the 100–150 band, giving access 4.
            ApplyTrainingAccess(actor, 150, _ => false);
            return;
        }

        if (actor.QuestInstances?.TryGetValue(
            Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests.QUST_0008C87F,
            out Server76.Logic.World.Managers.QuestInstance? saved) == true)
        {
            // A saved stage too large for ushort becomes 0, leaving only the saved stage history
            // to decide the value.
            ApplyTrainingAccess(
                actor,
                saved.CurrentStage <= ushort.MaxValue
                    ? (ushort)saved.CurrentStage
                    : (ushort)0,
                stage => saved.Stages?.Contains(stage) == true);
        }
    }

    /// <summary>
    /// Only a successful finish writes the completion value; a failed finish leaves it unchanged.
    /// </summary>
    internal override void OnStoryFinished(bool failed)
    {
        base.OnStoryFinished(failed);
        if (!failed)
        {
            Story.OwnerActor?.SetActorValue(
                CompletedValue,
                1,
                true,
                0,
                0,
                0,
                1);
        }
    }

    /// <summary>Sets the completion value for an actor who already finished
    /// the quest. Monotonic: never clears it.</summary>
    internal static void EnsureCompletedValue(Actor? actor)
    {
        // Writes only for actors whose ledger lists this quest and whose value is missing or below
        // 1.
        if (actor is not null &&
            actor.completedQuestIndexes.Contains(
                (uint)Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests.QUST_0008C87F) &&
            (!actor.TryGetDisplayValue(CompletedValue, out float value) || value < 1))
        {
            actor.SetActorValue(CompletedValue, 1,
                true, 0,
                0, 0, 1);
        }
    }

    /// <summary>Advances the quest past the intro once the player's
    /// Standard Intro is completed, so already-finished intros
    /// recover.</summary>
    internal static void RefreshIntro(WorldStateService world, Actor? actor)
    {
        // Acts only when the actor's story for this quest runs this script type; the static entry
        // point lets outside code reach the instance method.
        if (actor is not null &&
            world.StoryTellers.Get(
                actor.EntityId,
                Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests.QUST_0008C87F)?.Script
            is EN05_Basic story)
        {
            story.AdvancePastIntro();
        }
    }

    private void AdvancePastIntro()
    {
        Actor? owner = Story.OwnerActor;
        // Applies only before stage 5 and only when the intro completion value is at least 1, so
        // repeated calls after the advance do nothing.
        if (Story.Active && owner is not null && Story.CurrentStage < 5 &&
            !Story.HasStage(5) &&
            owner.TryGetDisplayValue(
                StandardIntroCompletedValue,
                out float standardIntro) &&
            standardIntro >= 1)
        {
            Story.SetStage(5, true);
        }
    }

    internal override bool HandleStoryAliasEvent(
        uint aliasId,
        string kind,
        uint actorEntityId,
        uint targetEntityId)
    {
        // Activating the sergeant with a fully worn uniform tries to start training. This attempt
        // runs independently of the voucher check below and never affects the return value.
        if (kind == "activated" && aliasId == SergeantAlias() &&
            (actorEntityId == 0 || actorEntityId == Story.OwningPlayer))
        {
            TryStartTrainingInUniform();
        }

        // The voucher turn-in needs an activation of the named or fallback sergeant alias by the
        // owner (or actor 0), stage 12 reached, stage 15 not yet reached, and the voucher in the
        // owner's inventory.
        if (kind != "activated" || (aliasId != Story.AliasNamed("DrillSergeant") &&
            aliasId != DrillSergeantObjAlias) || (actorEntityId != 0 &&
            actorEntityId != Story.OwningPlayer) ||
            !Story.HasStage(12) || Story.HasStage(15) ||
            !Story.World.Inventories.ContainerHasItem(
                Story.OwningPlayer, UniformVoucher))
        {
            return false;
        }

        return Story.TryQueueSimpleScene(
            "0015_TurnInVoucher", aliasId, 15);
    }

    /// <summary>
    /// Keeps the Fatigues and ArmyHelmet aliases out of automatic filling.
    /// </summary>
    internal override bool CanAutoFillStoryAlias(uint aliasId)
    {
        return aliasId != Story.AliasNamed("Fatigues") &&
            aliasId != Story.AliasNamed("ArmyHelmet");
    }

    /// <summary>Takes the voucher and issues whichever uniform pieces the
    /// player does not own yet.</summary>
    private void IssueUniform()
    {
        // The voucher is removed only if present. Each piece is granted only when no item from its
        // formlist is owned, so any listed variant prevents a duplicate.
        Actor? player = Story.OwnerActor;
        if (player is null)
        {
            return;
        }
        InventorySystem inventory = Story.World.Inventories;
        if (inventory.ContainerHasItem(player.EntityId,
            UniformVoucher))
        {
            inventory.RemoveSome(
                player.EntityId,
                UniformVoucher,
                1,
                true);
        }
        if (!OwnsFrom(FatiguesFormlist))
        {
            inventory.AddItem(
                player,
                IssuedFatigues,
                1,
                -2,
                false,
                ItemTransferReason.QuestStartAndEndAdd,
                false,
                false,
                null);
        }
        if (!OwnsFrom(HelmetFormlist))
        {
            inventory.AddItem(
                player,
                IssuedHelmet,
                1,
                -2,
                false,
                ItemTransferReason.QuestStartAndEndAdd,
                false,
                false,
                null);
        }
    }

    /// <summary>
    /// Handles only the owning player. It always returns false, even after advancing a stage.
    /// </summary>
    internal override bool HandleStoryItemPickedUp(
        Actor actor,
        uint itemRefId,
        uint itemBaseFormId)
    {
        if (actor?.EntityId != Story.OwningPlayer)
        {
            return false;
        }

        TryMarkUniformLogRead(itemBaseFormId);

        // Picking up the voucher counts only between stages 10 and 12; after that, the uniform
        // check may still jump straight to 15.
        if (itemBaseFormId == UniformVoucher && Story.Active &&
            Story.HasStage(10) && !Story.HasStage(12) &&
            !Story.HasStage(15))
        {
            Story.SetStage(12, true);
        }

        TryMarkUniformAcquired();
        return false;
    }

    /// <summary>
    /// Returns true only for stages 10, 11, 12 and 15, whose objectives are shown or completed
    /// here.
    /// </summary>
    internal override bool ApplyStoryStageObjectives(ushort stage)
    {
        switch (stage)
        {
            case 10:
                Story.DisplayObjective(10);
                Story.DisplayObjective(11);
                Story.DisplayObjective(12);
                return true;
            case 11:
                Story.CompleteObjective(12);
                Story.DisplayObjective(13);
                return true;
            case 12:
                Story.CompleteObjective(12);
                Story.CompleteObjective(13);
                Story.DisplayObjective(15);
                return true;
            case 15:
                Story.CompleteObjective(15);
                Story.DisplayObjective(20);
                RefreshWornObjectives();
                return true;
        }
        return false;
    }

    /// <summary>
    /// Counts only equipped items: objective 10 for fatigues and objective 11 for the helmet. It
    /// stops updating once stage 20 is reached.
    /// </summary>
    private void RefreshWornObjectives()
    {
        if (!Story.Active || Story.HasStage(20))
        {
            return;
        }
        if (OwnsFrom(FatiguesFormlist, true))
        {
            Story.CompleteObjective(10);
        }
        if (OwnsFrom(HelmetFormlist, true))
        {
            Story.CompleteObjective(11);
        }
    }

    /// <summary>
    /// Reading a book goes through the same note check as picking it up, limited to the owning
    /// player.
    /// </summary>
    internal override bool HandleStoryBookRead(
        Actor actor,
        uint itemRefId,
        uint itemBaseFormId)
    {
        if (actor?.EntityId == Story.OwningPlayer)
        {
            TryMarkUniformLogRead(itemBaseFormId);
        }
        return false;
    }

    /// <summary>Picking up or reading the uniform note advances to
    /// stage 11.</summary>
    private void TryMarkUniformLogRead(uint baseFormId)
    {
        // The note counts only after stage 10 and before any of stages 11, 12 or 15.
        if (baseFormId == UniformLogNote && Story.Active &&
            Story.HasStage(10) && !Story.HasStage(11) &&
            !Story.HasStage(12) && !Story.HasStage(15))
        {
            Story.SetStage(11, true);
        }
    }

    /// <summary>
    /// Ownership is enough here; the pieces do not need to be worn. After stage 10, owning both
    /// pieces sets stage 15 and skips the voucher entirely.
    /// </summary>
    private void TryMarkUniformAcquired()
    {
        if (!Story.Active || !Story.HasStage(10) || Story.HasStage(15) ||
            !OwnsFrom(FatiguesFormlist) || !OwnsFrom(HelmetFormlist))
        {
            return;
        }

        Story.SetStage(15, true);
    }

    /// <summary>
    /// Returns true for every owner equip, whether or not an objective changed.
    /// </summary>
    internal override bool HandleStoryItemEquipped(
        Actor actor,
        uint itemFormId)
    {
        if (actor?.EntityId != Story.OwningPlayer)
        {
            return false;
        }
        RefreshWornObjectives();
        return true;
    }

    // The complete worn uniform is the readiness condition for starting
    // training with the drill sergeant.
    private void TryStartTrainingInUniform()
    {
        // Requires stage 15, no stage 20 yet, and both pieces actually equipped.
        if (!Story.Active || !Story.HasStage(15) || Story.HasStage(20) ||
            !OwnsFrom(FatiguesFormlist, true) ||
            !OwnsFrom(HelmetFormlist, true))
        {
            return;
        }

        Story.TryQueueSimpleScene("0020_StartTraining", SergeantAlias(), 20);
    }

    /// <summary>
    /// Ownership means any inventory item with a positive count whose form is in the list. A
    /// missing formlist or inventory gives false, and equippedOnly restricts the items searched.
    /// </summary>
    private bool OwnsFrom(uint formlist, bool equippedOnly = false)
    {
        List<uint>? forms = Story.World.DataService
            .Get<FLST>(formlist)?.Formids;
        List<InventoryItemNetworkData>? inventory = Story.OwnerActor
            ?.Inventory?.GetAllItems(equippedOnly);
        return forms is not null && inventory is not null &&
            inventory.Any(item => item.Count > 0 &&
                forms.Contains(item.ItemFormID));
    }

    /// <summary>
    /// Ignored while inactive or for quests not in CourseStages; a matching course records its form
    /// and sets its mapped stage if missing.
    /// </summary>
    internal override void OnRelatedStoryQuestCompleted(
        Server76.Logic.StoryTeller.StoryTeller completedQuest)
    {
        if (!Story.Active || completedQuest is null ||
            !CourseStages.TryGetValue(completedQuest.QuestFormID,
                out ushort stage))
        {
            return;
        }

        completedCourses.Add(completedQuest.QuestFormID);
        if (!Story.HasStage(stage))
        {
            Story.SetStage(stage, true);
        }
        // Finishing the stage-140 course cannot trigger stage 90, even if the other three courses
        // are already complete.
        if (stage != 140 && completedCourses.Contains(0x0008D23B) &&
            completedCourses.Contains(0x0009C824) &&
            completedCourses.Contains(0x0008C881) &&
            !Story.HasStage(90))
        {
            Story.SetStage(90, true);
        }
    }
}
