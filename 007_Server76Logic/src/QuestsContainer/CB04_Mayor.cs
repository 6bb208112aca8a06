/*
 * Runs one player's instance of quest 334 as a stage machine. Alias events, terminal menu
 * selections, item pickups and book reads call SetStage. Each stage change then becomes objective
 * updates in ApplyStoryStageObjectives and alias fills, scenes, an encounter wave or a timer in
 * OnStoryStage. Stages 300 to 499 form a clue window: found clues go into an in-memory set, are
 * marked as virtual stages and shown as quest text variables, and the quest advances once their
 * count reaches a number derived from the plan's scripts. Stage 9999 pays rewards once and holds
 * completion until its closing scene ends. A resume rebuilds the objective step and the found
 * clues from stage history and inventory.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

using Server76.Logic.Common.FormIDRemapper;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// Per-run state lives in the fields below. GrantsOwnRewards reports that this quest pays its
    /// own rewards, which GrantCompletionRewards does at stage 9999.
    /// </summary>
    public sealed class CB04_Mayor : StoryTellerQuestBase
    {
        // Virtual stage markers for the individual clues.
        private const ushort ClueHomeTerminal = 401;
        private const ushort ClueSafe = 402;
        private const ushort ClueHolotape = 403;
        private const ushort CluePassword = 404;
        private const ushort ClueKeycard = 405;
        /// <summary>
        /// OnStoryResumed rebuilds foundClues from this array, so it has to list every marker that
        /// RecordClue can mark.
        /// </summary>
        private static readonly ushort[] ClueMarkers =
            [ClueHomeTerminal, ClueSafe, ClueHolotape, CluePassword, ClueKeycard];

        /// <summary>
        /// HashSet.Add returns false for a marker already present, which is how RecordClue counts
        /// each clue only once however many events report it.
        /// </summary>
        private readonly HashSet<ushort> foundClues = [];
        /// <summary>
        /// Starts at 0, which is not an objective step, so the first real step is always applied.
        /// Later it blocks a repeated step from being sent again.
        /// </summary>
        private ushort lastObjectiveStep;
        /// <summary>
        /// Holds 0 when no defense timer is pending. StartDefenseTimer sets it; the timer callback
        /// and OnStoryFinishing clear it.
        /// </summary>
        private uint defenseTimerId;
        /// <summary>
        /// Set before any reward is paid, so a second call to GrantCompletionRewards pays nothing.
        /// </summary>
        private bool rewardsGranted;
        /// <summary>
        /// Stays true while the RoofC scene is queued. TryDeferStoryCompletion reads it to hold
        /// back completion at stage 9999.
        /// </summary>
        private bool completionSceneQueued;

        internal override bool GrantsOwnRewards => true;

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = (FormIndexLists.Quests)334;
            base.Init(eventData);
        }

        internal override void OnStoryStarted()
        {
            // The owner fills the Player alias first. The office trigger alias is then filled so
            // its bounds event can set stage 50, and UpdateClueText publishes the starting counts,
            // with 0 found.
            FillPlayerAlias();
            FillAlias("TriggerMayorsOffice");
            UpdateClueText();
        }

        internal override bool TryHandleVirtualStoryStage(ushort requested)
        {
            // Only the stage that ClueStage derives from the plan's scripts is accepted. Any other
            // request gets false here.
            if (requested != ClueStage())
            {
                return false;
            }
            // Accepted requests go through MarkVirtualStage, the same call RecordClue uses for its
            // clue markers.
            Story.MarkVirtualStage(requested);
            return true;
        }

        /// <summary>
        /// Maps a stage to its objective step, so repeat stages share a step. For example, stage
        /// 810 gives step 800, and step 800 is not sent again once stage 800 has applied it.
        /// </summary>
        private static ushort ObjectiveStep(ushort stage) => stage switch
        {
            110 => 100,  // the repeated start/progress stage shares objective 100
            810 => 800,
            _ => stage,
        };

        /// <summary>
        /// Any stage missing from this list, such as the clue markers 401 to 405, yields false, and
        /// ApplyStoryStageObjectives then declines it.
        /// </summary>
        private static bool IsObjectiveStep(ushort step) => step is
            10 or 50 or 100 or 200 or 300 or 500 or 600 or 700 or 800 or 900 or 9999;

        internal override bool ApplyStoryStageObjectives(ushort stage)
        {
            ushort step = ObjectiveStep(stage);
            if (!IsObjectiveStep(step))
            {
                return false;
            }
            // Stages 100 and 110 both map to step 100. When 110 follows 100, it reports handled
            // without sending objectives a second time.
            if (step == lastObjectiveStep)
            {
                return true;
            }
            lastObjectiveStep = step;
            // The switch is on the stage, not the step, so 110 and 810 are listed next to 100 and
            // 800 to reach the same transitions.
            switch (stage)
            {
                case 10: DisplayOnly(10); return true;
                case 50: Transition(10, 50); return true;
                case 100:
                case 110: Transition(50, 100); return true;
                case 200: Transition(100, 200); return true;
                case 300: Transition(200, 300); return true;
                case 500: Transition(300, 500); return true;
                // Objective 500 stays displayed through stage 600 and is only re-sent as Updated.
                // Stage 700 is what completes it.
                case 600: DisplayOnly(500, update: true); return true;
                case 700: Transition(500, 700); return true;
                case 800:
                case 810: Transition(700, 800); return true;
                case 900: Transition(800, 900); return true;
                // Only completes 900. Nothing new is displayed because this is the final step.
                case 9999: CompleteOnly(900); return true;
            }
            return false;
        }

        /// <summary>
        /// Fills the aliases that each stage's later events need, so HandleStoryAliasEvent can
        /// match them. For example, stage 100 fills the office terminal, and a terminal event on it
        /// sets 200.
        /// </summary>
        internal override void OnStoryStage(ushort stage)
        {
            switch (stage)
            {
                case 50:
                    // Speak to Mayor MAIA.
                    FillAlias("MAIA");
                    Story.TryQueueSimpleScene("Welcome", Story.AliasNamed("MAIA"), 100);
                    break;

                case 100:
                case 110:
                    FillAlias("TerminalMayorsOffice");
                    break;

                case 200:
                    FillAlias("TriggerSaboteursHideout");
                    break;

                case 300:
                    FillInvestigationAliases();
                    // Runs straight after the aliases are filled. Clue items already carried when
                    // stage 300 begins then count at once, since no pickup event will arrive for
                    // them.
                    SeedCluesFromInventory();
                    break;

                case 500:
                    FillAlias("KeycardReader");
                    break;

                case 600:
                    FillAlias("SaboteurTerminal");
                    // Objective 500 is still displayed at this stage, so its targets are refreshed
                    // after the new terminal alias is filled.
                    Story.RefreshObjectiveTargets(500);
                    break;

                case 700:
                    // The holotape is given before MAIA is filled. At stage 700, activating MAIA
                    // queues the ShowHolotape scene.
                    GiveVirusHolotape();
                    FillAlias("MAIA");
                    break;

                case 800:
                    FillAlias("TriggerRoof");
                    FillAlias("TowerTerminal");
                    break;

                case 810:
                    FillAlias("EncWaveCenterMarker");
                    FillAlias("Loudspeaker");
                    Story.TryQueueSimpleScene("RoofA", Story.AliasNamed("Loudspeaker"), 0);
                    Story.StartEncounterWave("Robots", 0);
                    break;

                case 900:
                    // The Scorchbeast alias takes the nearest actor that matches its conditions.
                    // The defense timer started next is what moves 900 on to 9999.
                    FillClosestActorAlias("Scorchbeast");
                    Story.TryQueueSimpleScene("RoofB", Story.AliasNamed("Loudspeaker"), 0);
                    StartDefenseTimer();
                    break;

                case 9999:
                    // Rewards come first. The queued closing scene then sets
                    // completionSceneQueued, which defers completion until the scene's callback
                    // runs.
                    GrantCompletionRewards();
                    QueueCompletionScene();
                    break;
            }
        }

        /// <summary>
        /// Routes an alias event by alias id, event kind and current stage. Returning true claims
        /// the event. Events from other players and any unmatched event return false. Stage windows
        /// let each trigger advance only from its expected stages: the hideout bounds at stage 250
        /// set 300, but at stage 300 they fall through.
        /// </summary>
        internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
        {
            // An actor id of 0 is accepted, so events that carry no actor still count for the
            // owner.
            if (actorEntityId != 0u && actorEntityId != Story.OwningPlayer)
            {
                return false;
            }
            // The upper bound on stage keeps a later visit to the office from resetting the quest
            // back to 50.
            if (aliasId == Story.AliasNamed("TriggerMayorsOffice") && kind == "bounds" && Story.CurrentStage < 50)
            {
                return SetStage(50);
            }
            if (aliasId == Story.AliasNamed("TriggerSaboteursHideout") && kind == "bounds"
                && Story.CurrentStage is >= 200 and < 300)
            {
                return SetStage(300);
            }
            if (aliasId == Story.AliasNamed("TerminalMayorsOffice") && kind == "terminal"
                && Story.CurrentStage is >= 100 and < 200)
            {
                return SetStage(200);
            }

            // Inside the clue window, activating the home terminal or the safe is claimed but
            // records nothing here. Those two clues come from menu selections in
            // HandleStoryTerminalSelection.
            if (InClueWindow)
            {
                if (aliasId == Story.AliasNamed("SaboteurHomeTerminal")
                    || aliasId == Story.AliasNamed("SaboteurSafe"))
                {
                    if (kind is "terminal" or "activated")
                    {
                        return true;
                    }
                }
                // RecordClue returns true even for a repeat, so every later pickup or read of the
                // same clue is also claimed.
                if (aliasId == Story.AliasNamed("Password"))
                {
                    if (kind is "pickedup" or "read")
                    {
                        return RecordClue(CluePassword);
                    }
                }
                if (aliasId == Story.AliasNamed("Keycard"))
                {
                    if (kind is "pickedup" or "read")
                    {
                        return RecordClue(ClueKeycard);
                    }
                }
                if (aliasId == Story.AliasNamed("CB04_HolotapeClue1Dispenser"))
                {
                    if (kind is "read" or "pickedup" or "activated")
                    {
                        return RecordClue(ClueHolotape);
                    }
                }
            }

            // The keycard reader works only at stages 500 to 599. It advances only if the owner
            // carries at least one item of the form that the Keycard alias creates. Without the
            // card, the event is still claimed and the stage stays as it is, so the player can try
            // again.
            if (aliasId == Story.AliasNamed("KeycardReader") && kind is "activated" or "keypad"
                && Story.CurrentStage is >= 500 and < 600)
            {
                uint keycardAlias = Story.AliasNamed("Keycard");
                // AliasNamed returns uint.MaxValue for a missing alias. The form is then 0 and the
                // inventory check below fails.
                uint keycardForm = keycardAlias == uint.MaxValue
                    ? 0u : Story.Plan.RefAliasDef(keycardAlias)?.CreateObject ?? 0u;
                if (keycardForm != 0u && Story.OwnerActor?.Inventory.GetItem(keycardForm)?.Count > 0)
                {
                    return SetStage(600);
                }
                return true;
            }
            if (aliasId == Story.AliasNamed("SaboteurTerminal") && kind == "terminal")
            {
                return true;
            }
            // At stage 700, MAIA does not set a stage directly. It only queues the ShowHolotape
            // scene, whose last argument is 800.
            if (aliasId == Story.AliasNamed("MAIA") && kind == "activated" && Story.CurrentStage == 700)
            {
                Story.TryQueueSimpleScene("ShowHolotape", aliasId, 800);
                return true;
            }
            if (aliasId == Story.AliasNamed("TriggerRoof") && kind == "bounds" && Story.CurrentStage == 800)
            {
                return SetStage(810);
            }
            // The tower terminal accepts both terminal and activated events, but only while the
            // stage is from 810 to 899.
            if (aliasId == Story.AliasNamed("TowerTerminal") && kind is "terminal" or "activated"
                && Story.CurrentStage is >= 810 and < 900)
            {
                return SetStage(900);
            }
            return false;
        }

        internal override bool TryDeferStoryCompletion(ushort stage)
        {
            // Defers only stage 9999, and only while the scene is queued. If TryQueueSimpleScene
            // failed, the flag is false and completion is not held back.
            return stage == 9999 && completionSceneQueued;
        }

        internal override void OnStoryFinishing(bool failed)
        {
            // The owner can log out while the defense timer is pending.
            if (defenseTimerId != 0)
            {
                Story.World.TimerService.Delete(defenseTimerId);
                // Resetting the id to 0 also lets a later StartDefenseTimer create a new timer.
                defenseTimerId = 0;
            }
        }

        private void FillPlayerAlias()
        {
            uint alias = Story.AliasNamed("Player");
            // The fill is skipped when the plan has no Player alias or the owner actor is not
            // loaded.
            if (alias != uint.MaxValue && Story.OwnerActor is not null)
            {
                Story.FillAlias(alias, Story.OwnerActor.EntityId);
            }
        }

        private void FillAlias(string name)
        {
            uint alias = Story.AliasNamed(name);
            // A name the plan lacks is ignored silently, so stages can ask for aliases without
            // checking first.
            if (alias != uint.MaxValue)
            {
                Story.TryFillAliasFromPlan(alias);
            }
        }

        private void FillInvestigationAliases()
        {
            foreach (string name in new[]
            {
                "SaboteurHomeTerminal", "SaboteurSafe", "Password", "SaboteurCorpse", "Keycard"
            })
            {
                FillAlias(name);
            }
            // The holotape dispensers are not filled from the plan. They are found by searching
            // placed references in FillPlacedHolotapeAlias.
            FillPlacedHolotapeAlias("CB04_HolotapeClue1Dispenser", "CB04_HolotapeClue1");
            FillPlacedHolotapeAlias("CB04_HolotapeClue2Dispenser", "CB04_HolotapeClue2");
        }

        private void FillPlacedHolotapeAlias(string aliasName, string formBinding)
        {
            uint alias = Story.AliasNamed(aliasName);
            uint baseForm = Story.BoundForm(formBinding);
            // Returns early if the alias is missing, the form binding is 0, or the alias already
            // has an entity. Calling this again therefore never refills an alias.
            if (alias == uint.MaxValue || baseForm == 0 || Story.GetAliasEntityId(alias) != 0)
            {
                return;
            }

            uint hideoutLocation = Story.Definition.LocAliases.FirstOrDefault(value =>
                value.Name.Equals("AbandonedBogTownLocation", StringComparison.OrdinalIgnoreCase))?.SpecificLocation ?? 0u;
            // Scans the placed references of the base form and takes the first one whose parent
            // cell's Location equals the specific location of the AbandonedBogTownLocation
            // location alias. If none matches, the result is 0 and the alias stays empty.
            uint refernce = Story.World.ESM?.GetRawReferenceIdsByBaseObject(baseForm)
                .FirstOrDefault(reference =>
                {
                    // A reference that is not a TESObjectREFR, or that has no parent form id,
                    // yields 0 and is skipped by the check below.
                    uint cellFormId = (Story.World.ESM?.GetRawForm(reference) as TESObjectREFR)
                        ?.ParentObjectFormId ?? 0u;
                    return cellFormId != 0u && Story.World.DataService.Get<CELL>(cellFormId)?.Location == hideoutLocation;
                }) ?? 0u;
            if (refernce != 0)
            {
                Story.FillAlias(alias, refernce);
            }
        }

        internal override void OnStoryResumed()
        {
            // A persisted completed objective needs no replay after a resume.
            lastObjectiveStep = ObjectiveStep(Story.CurrentStage);
            // The clue set starts empty on each new instance, so it is rebuilt from the markers
            // found in stage history. The text is then updated, and inventory seeding picks up
            // clues that are carried but not yet marked.
            foreach (ushort marker in ClueMarkers)
            {
                if (Story.StageHistory.Contains(marker))
                {
                    foundClues.Add(marker);
                }
            }
            UpdateClueText();
            SeedCluesFromInventory();
        }

        /// <summary>
        /// Stages 300 to 499 gate every clue recording. A keycard picked up at stage 500, for
        /// example, does not count.
        /// </summary>
        private bool InClueWindow => Story.CurrentStage is >= 300 and < 500;

        internal override bool HandleStoryTerminalSelection(StoryTellerTerminalSelection selection)
        {
            // Null selections, selections made outside the clue window, and selections by another
            // player are not claimed.
            if (selection is null || !InClueWindow
                || (selection.ActorEntityId != 0 && selection.ActorEntityId != Story.OwningPlayer))
            {
                return false;
            }
            foreach ((string name, ushort marker) in new[]
            {
                ("SaboteurHomeTerminal", ClueHomeTerminal), ("SaboteurSafe", ClueSafe)
            })
            {
                uint alias = Story.AliasNamed(name);
                // A pair is skipped when its alias is missing from the plan or the selected
                // terminal is not that alias's entity.
                if (alias == uint.MaxValue || !TerminalIsAlias(alias, selection))
                {
                    continue;
                }
                // The menu item whose script sets the clue stage.
                int item = Story.Plan.AliasScriptsFor(alias)
                    .Where(script => script.MenuItemTarget >= 0 && script.StageToSet == ClueStage())
                    .Select(script => script.MenuItemTarget).DefaultIfEmpty(-1).First();
                Logging.Write(
                    LogLevel.Verbose, "CB04_Mayor: {0} menu item {1} (clue item {2}).",
                    name, selection.MenuItemId, item);
                if (item >= 0 && selection.MenuItemId == item)
                {
                    RecordClue(marker);
                }
                // Once a terminal matches, the selection is claimed whether or not the chosen item
                // was the clue item. Other menu picks on these terminals stop here.
                return true;
            }
            return false;
        }

        private bool TerminalIsAlias(uint alias, StoryTellerTerminalSelection selection)
        {
            uint entityId = Story.GetAliasEntityId(alias);
            // An id of 0 or uint.MaxValue means the alias is unfilled. One fill from the plan is
            // tried, and the id is then read again.
            if (entityId is 0 or uint.MaxValue && Story.TryFillAliasFromPlan(alias))
            {
                entityId = Story.GetAliasEntityId(alias);
            }
            // A direct match against either the selected reference id or its base id wins.
            // Otherwise the selected terminal is resolved, and its original form id or entity id
            // is compared.
            if (entityId is not 0 and not uint.MaxValue
                && (entityId == selection.TerminalRefId || entityId == selection.TerminalBaseId))
            {
                return true;
            }
            var terminal = Story.ResolveEntity(selection.TerminalRefId);
            return terminal is not null && entityId != 0
                && (terminal.originalFormID == entityId || terminal.EntityId == entityId);
        }

        internal override bool HandleStoryItemPickedUp(Actor actor, uint itemRefId, uint itemBaseFormId)
        {
            // Always returns false, even when a clue was recorded from this pickup.
            RecordClueItem(itemRefId, itemBaseFormId);
            return false;
        }

        internal override bool HandleStoryBookRead(Actor actor, uint itemRefId, uint itemBaseFormId)
        {
            RecordClueItem(itemRefId, itemBaseFormId);
            return false;
        }

        private void RecordClueItem(uint itemRefId, uint itemBaseFormId)
        {
            // Matches the form against either the base form id or the reference id. A form of 0
            // never matches, so an unbound clue form can never be triggered.
            bool Is(uint form) => form != 0 && (form == itemBaseFormId || form == itemRefId);
            if (!InClueWindow)
            {
                return;
            }
            // The checks are separate ifs, so an item that matches several clue forms records each
            // of them.
            if (Is(CreatedForm("Password")))
            {
                RecordClue(CluePassword);
            }
            if (Is(CreatedForm("Keycard")))
            {
                RecordClue(ClueKeycard);
            }
            if (Is(Story.BoundForm("CB04_HolotapeClue1")))
            {
                RecordClue(ClueHolotape);
            }
        }

        private uint CreatedForm(string aliasName)
        {
            uint alias = Story.AliasNamed(aliasName);
            // Returns 0 when the alias is missing or its definition has no created object. Callers
            // treat 0 as no form.
            return alias == uint.MaxValue ? 0u
                : Story.Plan.RefAliasDef(alias)?.CreateObject ?? 0u;
        }

        private void SeedCluesFromInventory()
        {
            var inventory = Story.OwnerActor?.Inventory;
            // Does nothing without an owner inventory or outside the clue window.
            if (inventory is null || !InClueWindow)
            {
                return;
            }
            foreach ((uint form, ushort marker) in new[]
            {
                (CreatedForm("Password"), CluePassword),
                (CreatedForm("Keycard"), ClueKeycard),
                (Story.BoundForm("CB04_HolotapeClue1"), ClueHolotape)
            })
            {
                // Any carried count above zero records the clue. Markers already in the set are
                // ignored by RecordClue.
                if (form != 0 && inventory.GetItem(form)?.Count > 0)
                {
                    RecordClue(marker);
                }
            }
        }

        private bool RecordClue(ushort marker)
        {
            // Outside the window, or for a marker already found, nothing happens. The method still
            // returns true so callers can claim the event.
            if (!InClueWindow || !foundClues.Add(marker))
            {
                return true;
            }
            // A new clue is marked as a virtual stage, which is what OnStoryResumed later reads
            // back from stage history, and the HUD counters are then refreshed.
            Story.MarkVirtualStage(marker);
            UpdateClueText();
            int needed = CluesNeeded();
            Logging.Write(
                LogLevel.Verbose, "CB04_Mayor: player 0x{0:X8} found clue {1}/{2} (marker {3}).",
                Story.OwningPlayer, foundClues.Count, needed, marker);
            ushort nextStage = StageAfterClues();
            // For example, with 3 clues needed, the third distinct marker sets StageAfterClues. If
            // needed is 0 or no next stage is found, the quest stays in the window.
            if (needed > 0 && foundClues.Count >= needed && nextStage != 0)
            {
                Story.SetStage(nextStage);
            }
            return true;
        }

        private int CluesNeeded()
        {
            // Recomputed from the plan's alias scripts on every call. Nothing here is cached.
            var scripts = Story.Plan.AliasIdsWithScripts
                .SelectMany(alias => Story.Plan.AliasScriptsFor(alias)).ToList();
            // The largest authored Clue value on scripts whose name contains ClueScript wins. For
            // example, values 1, 2 and 3 give 3. DefaultIfEmpty makes this 0 when there are no
            // such scripts, and the count below is used instead.
            int authored = scripts.Where(script =>
                    script.Name?.Contains("ClueScript", StringComparison.OrdinalIgnoreCase) == true)
                .Select(script => script.IntValue("Clue")).DefaultIfEmpty().Max();
            if (authored > 0)
            {
                return authored;
            }

            // Terminal menu items that set the clue stage.
            int menuClues = scripts.Count(script =>
                script.StageToSet == ClueStage() && script.MenuItemTarget >= 0);

            // For example, two menu scripts that set the clue stage plus one ClueScript or
            // OnPlayerHolotape script give 3.
            int holotapeClues = scripts.Count(script =>
                (script.Name?.Contains("ClueScript", StringComparison.OrdinalIgnoreCase) == true
                 || script.Name?.Contains("OnPlayerHolotape", StringComparison.OrdinalIgnoreCase) == true));
            return menuClues + holotapeClues;
        }

        // The clue branch stage the clue menu entries set, read from the plan's own scripts.
        private ushort ClueStage()
            => Story.Plan.AliasIdsWithScripts.SelectMany(alias => Story.Plan.AliasScriptsFor(alias))
                .Where(script => script.MenuItemTarget >= 0 && script.StageToSet != 0 && script.TurnOffStage != 0)
                .Select(script => script.StageToSet).FirstOrDefault();

        /// <summary>
        /// Returns the turn-off stage of the first script that sets the clue stage and has a
        /// turn-off stage. It gives 0 when there is none, which RecordClue treats as no advance.
        /// </summary>
        private ushort StageAfterClues()
            => Story.Plan.AliasIdsWithScripts.SelectMany(alias => Story.Plan.AliasScriptsFor(alias))
                .Where(script => script.StageToSet == ClueStage() && script.TurnOffStage != 0)
                .Select(script => script.TurnOffStage).FirstOrDefault();

        // The CluesFoundCount / CluesNeededAmount text variables on quest 334.
        private void UpdateClueText()
        {
            // FindIndex matches the variable names ignoring case, and the index found is the text
            // variable slot. A name that is absent gives -1, and that counter is skipped.
            int foundIndex = Story.Definition.QTVR_Variables.FindIndex(value =>
                string.Equals(value, "CluesFoundCount", StringComparison.OrdinalIgnoreCase));
            int neededIndex = Story.Definition.QTVR_Variables.FindIndex(value =>
                string.Equals(value, "CluesNeededAmount", StringComparison.OrdinalIgnoreCase));
            if (foundIndex >= 0)
            {
                Story.SetTextVariable((uint)foundIndex, foundClues.Count);
            }
            if (neededIndex >= 0)
            {
                Story.SetTextVariable((uint)neededIndex, CluesNeeded());
            }
            // The HUD is refreshed even when neither variable exists.
            Story.RefreshHud();
        }

        private void GiveVirusHolotape()
        {
            uint virus = Story.BoundForm("CB04_Virus");
            if (virus == 0 || Story.OwnerActor is null)
            {
                return;
            }
            // One holotape is added only if none is carried, so a repeated stage 700 does not hand
            // out a duplicate.
            if (Story.OwnerActor.Inventory.GetItem(virus) is null)
            {
                Story.World.Inventories.AddItem(
                    Story.OwnerActor.EntityId, virus, 1, -2, supressFanfare: false,
                    transferReason: Data.Snapshots.Structs.ItemTransferReason.QuestReward);
            }
            var item = Story.OwnerActor.Inventory.GetItem(virus);
            uint alias = Story.AliasNamed("Virus");
            if (alias != uint.MaxValue && item is not null)
            {
                // The Virus alias is filled with the carried item's SerializeID and its form.
                Story.FillAlias(alias, item.SerializeID, virus);
            }
        }

        // Fills the alias with the nearest living AI actor to the alias's anchor that meets its conditions.
        private void FillClosestActorAlias(string aliasName)
        {
            uint alias = Story.AliasNamed(aliasName);
            RefAlias spec = alias is uint.MaxValue ? null : Story.Plan.RefAliasDef(alias);
            // Needs an alias definition with a non-negative ClosestToAlias, and that anchor alias
            // must fill from the plan.
            if (spec?.ClosestToAlias is int anchor and >= 0 && Story.TryFillAliasFromPlan((uint)anchor))
            {
                uint anchorRef = Story.GetAliasEntityId((uint)anchor);
                var anchorObject = Story.ResolveEntity(anchorRef);
                if (anchorObject is null)
                {
                    return;
                }
                // Candidates are living, undeleted AI actors that pass the alias conditions. Each
                // check uses the candidate as actor, the owner as target and the anchor as
                // objectRefID1. Squared distance sorts in the same order as distance. With no
                // candidate, the alias stays empty.
                var target = Story.World.ActorManager.GetActors()
                    .Where(actor => actor.IsAI && !actor.IsDead && !actor.Deleted
                        && Story.World.StoryManager.CheckConditions(spec.Conditions,
                            new StoryManagerEventData
                            {
                                actor = actor,
                                targetActor = Story.OwnerActor,
                                objectRefID1 = anchorRef,
                                QuestInstanceId = Story.InstanceID
                            }))
                    .OrderBy(actor => Vector3.DistanceSquared(actor.Position, anchorObject.Position))
                    .FirstOrDefault();
                if (target is not null)
                {
                    Story.FillAlias(alias, target.EntityId);
                }
            }
        }

        private void StartDefenseTimer()
        {
            // A pending timer is never started twice.
            if (defenseTimerId != 0)
            {
                return;
            }
            // The duration comes from the GLOB named by objective 900's QOTM_Glob. A missing
            // global or a value of 0 or less starts no timer, and then only another caller can set
            // 9999.
            float duration = Story.Definition.Objectives.FirstOrDefault(value => value.Index == 900)?.QOTM_Glob is uint global
                ? Story.World.DataService.Get<GLOB>(global)?.Fltv ?? 0f : 0f;
            if (duration <= 0f)
            {
                return;
            }
            // Seconds become milliseconds, with at least 1. For example, 90 seconds gives 90000,
            // and 0.0004 seconds rounds to 0 and is clamped to 1.
            uint ticks = (uint)Math.Clamp(MathF.Round(duration * 1000f), 1f, uint.MaxValue);
            Story.SetObjectiveBatch(
                [4, 1], [900, 900], [1, 1], timer: true, time: ticks, progressMeter: 255);
            defenseTimerId = Story.World.TimerService.CreateTimer(duration, _ =>
            {
                // The id is cleared first, so OnStoryFinishing does not delete a timer that has
                // already fired. Stage 9999 is set only if the story is still active and still at
                // 900.
                defenseTimerId = 0;
                if (Story.Active && Story.CurrentStage == 900)
                {
                    Story.SetStage(9999);
                }
            });
        }

        // Stage 9999 rewards: the completing log entry's items, the safe key, XP and currency.
        private void GrantCompletionRewards()
        {
            // Does nothing after a first payout, or when the owner has no session.
            if (rewardsGranted || Story.OwnerActor?.Session is null)
            {
                return;
            }
            // Takes the first log entry flagged CompletesQuest on stage 9999. When none exists,
            // the method returns before setting rewardsGranted, so a later call can try again.
            QuestLogEntry entry = Story.Definition.Stages.FirstOrDefault(stage => stage.StageIndex == 9999)?
                .LogEntries.FirstOrDefault(entry => entry.StageFlags.HasFlag(QuestLogEntryFlags.CompletesQuest));
            if (entry is null)
            {
                return;
            }
            rewardsGranted = true;
            var items = new List<RewardItem>();
            // Entries with item 0 or count 0 are skipped. Counts are capped at int.MaxValue, and
            // an item is listed for the client only if it can be found in the inventory after it
            // is added.
            foreach (var reward in entry.RewardedItems.Where(value => value.Item != 0 && value.Count != 0))
            {
                Story.World.Inventories.AddRewardedItem(Story.OwnerActor, reward.Item, checked((int)Math.Min(reward.Count, int.MaxValue)));
                var networkItem = Story.OwnerActor.Inventory.GetItem(reward.Item);
                if (networkItem is not null)
                {
                    items.Add(new RewardItem { itemHandle = networkItem.SerializeID, itemID = reward.Item, numOfRewardedItems = reward.Count });
                }
            }
            uint safeKey = Story.BoundForm("CB04_Reward_CombinationSafeKey");
            // The safe key is given only if none is carried.
            if (safeKey != 0 && Story.OwnerActor.Inventory.GetItem(safeKey) is null)
            {
                Story.World.Inventories.AddItem(
                    Story.OwnerActor.EntityId, safeKey, 1, -2, supressFanfare: false,
                    transferReason: Data.Snapshots.Structs.ItemTransferReason.QuestReward);
            }
            PopulateRewardSafe();

            // XP may come from a literal or a global and is clamped to 0 to 30000. Currency has no
            // literal, only a global, and is clamped to 0 to 16383.
            uint xp = ResolveAmount(entry.XpAmountGlobal, entry.XpAmount, 30000);
            uint caps = ResolveAmount(entry.CurrencyAmountGlobal, null, 16383);
            uint currencyForm = entry.RewardCurrency ?? 0u;
            var currencies = new List<CurrencyItem>();
            if (xp > 0)
            {
                Story.World.Progression.ApplyXP(Story.OwnerActor.Session, checked((int)xp), XPSource.Quest);
            }
            if (currencyForm != 0 && caps > 0)
            {
                // Form 0x0F first gets a currency entry of 0 if it lacks one, and its amount then
                // goes through ModifyCaps. Any other currency form is added directly.
                if (currencyForm == 0x0F)
                {
                    if (!Story.World.Inventories.GetCurrencies(Story.OwnerActor.EntityId).ContainsKey(currencyForm))
                    {
                        Story.World.Inventories.AddCurrency(Story.OwnerActor.EntityId, currencyForm, 0u);
                    }
                    Story.OwnerActor.Inventory.ModifyCaps(Story.OwnerActor.Session, checked((int)caps));
                }
                else
                {
                    Story.World.Inventories.AddCurrency(Story.OwnerActor.EntityId, currencyForm, caps);
                }
                currencies.Add(new CurrencyItem { currencyID = currencyForm, currencyAmount = caps });
            }
            // One summary carries the listed items, the currency and the XP.
            Story.SendRewardItems(items, currencies, xp);
        }

        private void PopulateRewardSafe()
        {
            uint safe = Story.BoundForm("CB04_Reward_LootPrewar_SafeRef");
            uint listForm = Story.BoundForm("CB04_RewardContainerList");
            var leveledList = listForm == 0 ? null : Story.World.DataService.Get<LVLI>(listForm);
            // Does nothing unless the safe reference, the leveled list and the owner all exist.
            if (safe == 0 || leveledList is null || Story.OwnerActor is null)
            {
                return;
            }
            Story.SetPlacedReferenceEnabled(safe, true);
            Story.World.Inventories.CreateContainer(safe, false, null);
            // Uses the owner's level, or 1 without a session, normalized before the leveled list
            // is rolled into the container.
            int level = Actor.NormalizePlayerLevel(Story.OwnerActor.Session?.PlayerSession?.Level ?? 1);
            Story.World.Inventories.ProcessLeveledItemList(leveledList, safe, level,
                false, 1f, null, false, 0);
        }

        private void QueueCompletionScene()
        {
            // The Loudspeaker alias is filled again here, since stage 810 may not have run in this
            // instance.
            FillAlias("Loudspeaker");
            // The flag holds TryQueueSimpleScene's result. The callback clears it and completes
            // the quest only if the story is still active.
            completionSceneQueued = Story.TryQueueSimpleScene("RoofC", Story.AliasNamed("Loudspeaker"), 0, () =>
            {
                completionSceneQueued = false;
                if (Story.Active)
                {
                    Story.CompleteQuest();
                }
            });
        }

        private uint ResolveAmount(uint? globalForm, float? literal, int wireMaximum)
        {
            // A nonzero global overrides the literal when the global is found. Otherwise the
            // literal, or 0, stays. For example, 1234.6 rounds to 1235, -5 becomes 0, and 50000
            // with a maximum of 30000 becomes 30000.
            float value = literal ?? 0f;
            if (globalForm is uint form && form != 0)
            {
                value = Story.World.DataService.Get<GLOB>(form)?.Fltv ?? value;
            }
            return (uint)Math.Clamp(MathF.Round(value), 0, wireMaximum);
        }

        /// <summary>
        /// Always returns true, so an alias handler can set a stage and claim the event in a single
        /// return.
        /// </summary>
        private bool SetStage(ushort stage)
        {
            Story.SetStage(stage);
            return true;
        }

        /// <summary>
        /// Sent as Added by default, or as Updated when update is true, as at stage 600.
        /// </summary>
        private void DisplayOnly(short objective, bool update = false)
            => Story.SetObjective(objective, QuestObjectiveState.Displayed,
                update ? Server76.Common.Common.QuestObjectiveInstanceEvent.Updated
                    : Server76.Common.Common.QuestObjectiveInstanceEvent.Added);

        private void CompleteOnly(short objective)
            => Story.SetObjective(objective, QuestObjectiveState.Completed,
                Server76.Common.Common.QuestObjectiveInstanceEvent.Updated);

        // Close the old target and display the new one in a single objective batch.
        private void Transition(short completed, short displayed)
            => Story.SetObjectives(
                [(completed, QuestObjectiveState.Completed,
                    Server76.Common.Common.QuestObjectiveInstanceEvent.Updated),
                 (displayed, QuestObjectiveState.Displayed,
                    Server76.Common.Common.QuestObjectiveInstanceEvent.Added)]);
    }
}
