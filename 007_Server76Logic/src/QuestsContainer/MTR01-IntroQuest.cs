/*
 * Server-side quest handlers move story stages forward by reacting to world events: alias bounds
 * and activations, item equips, pickups and crafts, terminal menu choices, holotape reads and the
 * completion of related quests. Each handler reads and changes progress through the shared Story
 * object, mostly by setting stages, queuing scenes and filling aliases. Handlers return true to
 * claim an event and false to leave it to default handling. MTR04_Employee starts three
 * calibration quests and counts their completions before it lets its "Games Calibrated" stage run.
 * The MTR01 quests share helper methods from an abstract base, and MTR01_Intro rebuilds lost
 * progress from actor values and inventory when it starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using ActorValues = Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using ESMForm = Server76.Logic.ESM.ESMProcessor.TESForm;
using QuestSignature = Server76.Logic.ESM.Signatures.QUST;
using RefAliasDefinition = Server76.Logic.ESM.Signatures.RefAlias;
using VMADModule = Server76.Logic.ESM.SubSignatures.VMAD;
using VMADType = Server76.Logic.ESM.SubSignatures.VMADType;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// Drives its stages from timeclock, uniform, park-entrance and scene events, and gates one
    /// stage on three calibration quests that can complete in any order.
    /// </summary>
    public sealed class MTR04_Employee : StoryTellerQuestBase
    {
        /// <summary>
        /// Form IDs of calibration quests that completed while the current stage text reads "Ready
        /// to calibrate"; cleared each time that stage is newly entered.
        /// </summary>
        private readonly HashSet<uint> completedCalibrationQuests = new();
        /// <summary>
        /// Stops StartCalibrationQuests from firing start events twice in the same calibration
        /// round.
        /// </summary>
        private bool calibrationQuestsStarted;
        /// <summary>
        /// Makes sure the "Games Calibrated" stage is set only once, even if more completion events
        /// arrive afterwards.
        /// </summary>
        private bool calibrationAdvanced;

        public override void Init(StoryManagerEventData eventData)
        {
            // Set before base.Init so the base initialization runs with this quest's index already
            // assigned.
            QuestIndex = FormIndexLists.Quests.MTR04_Employee;
            base.Init(eventData);
        }

        /// <summary>
        /// Requests for stage 400 are absorbed here: the stage is only marked, and objective
        /// targets are refreshed as for 300. Any other stage returns false and goes through normal
        /// handling.
        /// </summary>
        internal override bool TryHandleVirtualStoryStage(ushort requested)
        {
            if (requested != 400) return false;
            Story.MarkVirtualStage(requested);
            Story.RefreshObjectiveTargets(300);
            return true;
        }

        internal override void BeforeStoryStage(ushort stage)
        {
            // Only stages whose text mentions "Ready to calibrate" reset the calibration tracking.
            if (!Story.StageText(stage).Contains("Ready to calibrate", StringComparison.OrdinalIgnoreCase)) return;
            // Only an actual stage change should clear and rebind calibration tracking.
            if (Story.StageText(Story.CurrentStage).Contains("Ready to calibrate", StringComparison.OrdinalIgnoreCase)) return;
            // Starting a new round with empty tracking means completions from an earlier round
            // cannot satisfy the gate.
            completedCalibrationQuests.Clear();
            calibrationQuestsStarted = false;
            calibrationAdvanced = false;
        }

        internal override bool CanEnterStoryStage(ushort stage)
        {
            // Stages that do not mention "Games Calibrated" are never blocked. That stage needs
            // exactly three bound calibration quests, all completed, so if fewer than three
            // bindings resolve, it can never be entered.
            if (!Story.StageText(stage).Contains("Games Calibrated", StringComparison.OrdinalIgnoreCase)) return true;
            var calibrationQuests = CalibrationQuestForms();
            return calibrationQuests.Count == 3 && calibrationQuests.All(completedCalibrationQuests.Contains);
        }

        internal override bool ApplyStoryStageObjectives(ushort stage)
        {
            // Stages below 300 return false, so the default objective handling applies to them.
            if (stage < 300) return false;
            var updates = new List<(short objective, QuestObjectiveState state, QuestObjectiveInstanceEvent instanceEvent)>();
            // Queues a completion only for an objective that is defined and not yet completed, so
            // a repeated stage adds nothing.
            void Complete(short objective)
            {
                var state = Story.ObjectiveState(objective);
                if (!Story.DefinesObjective(objective) || state.HasFlag(QuestObjectiveState.Completed)) return;
                updates.Add((objective, QuestObjectiveState.Displayed | QuestObjectiveState.Completed, QuestObjectiveInstanceEvent.Completed));
            }
            // Queues a display when the objective is hidden or already completed. For example, a
            // completed objective 400 is sent back as Displayed without Completed.
            void Display(short objective)
            {
                var state = Story.ObjectiveState(objective);
                if (!Story.DefinesObjective(objective)) return;
                if (!state.HasFlag(QuestObjectiveState.Displayed) || state.HasFlag(QuestObjectiveState.Completed)) updates.Add((objective, QuestObjectiveState.Displayed, QuestObjectiveInstanceEvent.Displayed));
            }
            // Each case finishes the previous step's objective and shows the next one. For
            // example, stage 700 completes 300 and displays 400.
            switch (stage)
            {
                case 300:
                    Complete(100);
                    Display(300);
                    break;
                case 700:
                    Complete(300);
                    Display(400);
                    break;
                case 750:
                case 800:
                    Complete(400);
                    Display(500);
                    break;
                case 900:
                    Complete(500);
                    Display(800);
                    break;
                case 1000:
                    Complete(800);
                    Display(900);
                    break;
                case 1001:
                    Display(1000);
                    break;
                case 2000:
                // Both end stages complete every objective still displayed, whatever step the
                // player reached.
                case 2500:
                    foreach (var objective in Story.ActiveDisplayedObjectives()) Complete(objective);
                    break;
            }
            // All updates go out in one batch. For stages of 300 or more with no matching case, an
            // empty batch is sent and true is still returned.
            Story.SetObjectives(updates);
            return true;
        }

        internal override void OnStoryStage(ushort stage)
        {
            // The scene is queued before calibration quests start, so both happen on the same
            // stage entry.
            QueueStageScene(stage);
            if (Story.StageText(stage).Contains("Ready to calibrate", StringComparison.OrdinalIgnoreCase))
                StartCalibrationQuests();

            // 750 passes straight through to 800 when the quest defines 800. Both stages share the
            // same objective changes.
            if (stage == 750 && Story.DefinesStage(800))
                Story.SetStage(800, true);
        }

        /// <summary>
        /// Handles two separate triggers: entering the park-entrance bounds during stage 10 or 20,
        /// and activating the timeclock at stage 700.
        /// </summary>
        internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
        {
            if (kind == "bounds" && actorEntityId == Story.OwningPlayer &&
                Story.Plan.AliasName(aliasId).Contains("CamdenParkEntrance", StringComparison.OrdinalIgnoreCase) &&
                Story.CurrentStage is 10 or 20)
            {
                // At stage 10 or 20 the objective number equals the stage number, so the current
                // objective is completed before the jump to 100.
                Story.CompleteObjective((short)Story.CurrentStage);
                Story.SetStage(100, true);
                return true;
            }

            if (kind != "activated" || actorEntityId != Story.OwningPlayer ||
                !Story.Plan.AliasName(aliasId).Contains("Timeclock", StringComparison.OrdinalIgnoreCase) ||
                Story.CurrentStage != 700)
                return false;

            // The timeclock scene plays once and sets 750; interacting again never replays it.
            if (Story.HasQueuedOrPlayedScene("Timeclock")) return true;
            // If the scene cannot be queued, stage 750 is set directly so progress does not stall
            // waiting for a scene that never plays.
            if (!Story.TryQueueSimpleScene("Timeclock", AliasContaining("Timeclock"), 750))
                Story.SetStage(750, true);
            return true;
        }

        internal override bool HandleStoryItemEquipped(Actor actor, uint itemFormId)
        {
            // The uniform counts only while the stage is from 300 up to 699, so equipping it
            // before or after that window is ignored.
            if (itemFormId != Story.BoundForm("Uniform") || Story.CurrentStage < 300 || Story.CurrentStage >= 700) return false;
            Logging.Write(LogLevel.Debug, "MTR04_Employee: player 0x{0:X8} equipped uniform 0x{1:X8}; advancing to stage 700", actor.EntityId, itemFormId);
            Story.SetStage(700, true);
            return true;
        }

        /// <summary>
        /// Handles completion events from other quests and records only those that are calibration
        /// quests.
        /// </summary>
        internal override void OnRelatedStoryQuestCompleted(StoryTeller.StoryTeller completedQuest)
        {
            // The three calibration quests may complete in any order;
            // once all three have completed, advance exactly once.
            if (!Story.Active ||
                !Story.StageText(Story.CurrentStage).Contains("Ready to calibrate", StringComparison.OrdinalIgnoreCase) ||
                !CalibrationQuestForms().Contains(completedQuest.QuestFormID))
                return;
            // The HashSet ignores duplicates, so the same quest completing twice still counts
            // once.
            completedCalibrationQuests.Add(completedQuest.QuestFormID);
            var required = CalibrationQuestForms();
            if (calibrationAdvanced || required.Count != 3 || !required.All(completedCalibrationQuests.Contains))
                return;
            calibrationAdvanced = true;
            // StageMentioning returns 0 when no stage text matches, and then no stage is set.
            var after = Story.StageMentioning("Games Calibrated");
            if (after != 0) Story.SetStage(after, true);
        }

        /// <summary>
        /// Maps stages to their scenes. Where a third argument is given, it is the stage set when
        /// the scene ends, as with SecurityWelcome moving to 300.
        /// </summary>
        private void QueueStageScene(ushort stage)
        {
            switch (stage)
            {
                case 100:
                    Story.TryQueueSimpleScene("NewStaffAttract", AliasContaining("Loudspeaker"));
                    break;
                case 200:
                    // The notice ends at stage 300.
                    Story.TryQueueSimpleScene("SecurityWelcome", AliasContaining("SecBot"), 300);
                    break;
                case 800:
                    Story.TryQueueSimpleScene("Security_Calibrate", AliasContaining("SecBot"));
                    break;
                case 1000:
                    Story.TryQueueSimpleScene("Employee_Boss", AliasContaining("Boss"));
                    break;
            }
        }

        private void StartCalibrationQuests()
        {
            // The flag is set before the loop, so quests with no keyword are not retried when the
            // stage is entered again.
            if (calibrationQuestsStarted || Story.OwnerActor == null) return;
            calibrationQuestsStarted = true;

            // Calibration quests start from their start keyword; the event location
            // falls back to this quest's own start location.
            foreach (var formId in CalibrationQuestForms())
            {
                // The loaded ESM data is searched first, and the data service is used as a
                // fallback.
                var definition = Story.World.ESM?.GetRawTyped<QuestSignature>(formId, "QUST")
                    ?? Story.World.DataService.Get<QuestSignature>(formId);
                // Quests with no start keyword, or a zero keyword, cannot be started this way and
                // are skipped.
                if (definition?.QSSK_StartKeyword is not { } keyword || keyword == 0) continue;
                Story.World.StoryManager.InvokeScriptEvent(new StoryManagerEventData
                {
                    actor = Story.OwnerActor,
                    keywordID = keyword,
                    LCTNRecord = definition.QSLC_StartLocation ?? Story.Definition.QSLC_StartLocation ?? 0
                }, keyword);
            }
        }

        /// <summary>
        /// Collects distinct non-zero form IDs from the three named bindings. The list can hold
        /// fewer than three entries, which the callers check for.
        /// </summary>
        private List<uint> CalibrationQuestForms() =>
            Story.Plan.Bindings
                .Where(binding => binding.FormId is > 0 && binding.Name is "ChowQuest" or "DrossQuest" or "LuckyQuest")
                .Select(binding => binding.FormId!.Value)
                .Distinct()
                .ToList();

        /// <summary>
        /// Returns uint.MaxValue when no alias name contains the term; callers pass this sentinel
        /// on unchanged.
        /// </summary>
        private uint AliasContaining(string term) =>
            Story.Definition.RefAliases?.FirstOrDefault(alias => alias.Name?.Contains(term, StringComparison.OrdinalIgnoreCase) == true)?.Id ?? uint.MaxValue;
    }

    /// <summary>
    /// Common helpers for the MTR01 quests. Subclasses choose their quest index, and the base
    /// assigns it before initialization.
    /// </summary>
    public abstract class MTRQuestBase : StoryTellerQuestBase
    {
        protected abstract FormIndexLists.Quests MTRQuestIndex { get; }

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = MTRQuestIndex;
            base.Init(eventData);
        }

        /// <summary>
        /// By default, starting the story only fills player aliases. Subclasses that override this
        /// method call base first.
        /// </summary>
        internal override void OnStoryStarted()
        {
            FillPlayerAliases();
        }

        /// <summary>
        /// Only aliases that are still empty (entity id 0) are filled with the owner's entity, so
        /// existing fills are kept.
        /// </summary>
        protected void FillPlayerAliases()
        {
            if (Story.OwnerActor == null) return;
            foreach (var alias in Story.Definition.RefAliases.Where(alias => IsPlayerAlias(alias.Name)))
            {
                if (Story.GetAliasEntityId(alias.Id) == 0)
                    Story.FillAlias(alias.Id, Story.OwnerActor.EntityId);
            }
        }

        /// <summary>
        /// For example, "PlayerRef" matches, while "PlayerTrigger" and "MapMarkerPlayer" do not. A
        /// null name never matches.
        /// </summary>
        protected static bool IsPlayerAlias(string name) =>
            name?.Contains("Player", StringComparison.OrdinalIgnoreCase) == true &&
            name?.Contains("Trigger", StringComparison.OrdinalIgnoreCase) != true &&
            name?.Contains("Marker", StringComparison.OrdinalIgnoreCase) != true;

        protected VMADModule.ScriptStruct ScriptContaining(string name) =>
            Story.Definition.Virtualmachineadapter?.Scripts?.FirstOrDefault(script =>
                script.Scriptname?.Contains(name, StringComparison.OrdinalIgnoreCase) == true);

        protected static VMADModule.VmadPropertyStruct Property(VMADModule.ScriptStruct script, string name) =>
            script?.Properties?.FirstOrDefault(property => string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase));

        protected static VMADModule.VmadPropertyStruct RowProperty(VMADModule.ScriptpropertiesStruct row, string name) =>
            row?.Properties?.FirstOrDefault(property => string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Returns 0 unless the property exists and has the Object type; otherwise returns its form
        /// ID, or 0 if none.
        /// </summary>
        protected static uint RowForm(VMADModule.ScriptpropertiesStruct row, string name) =>
            RowProperty(row, name)?.Propertytype == VMADType.Object
                ? RowProperty(row, name).Data?.ObjectData?.FormID ?? 0u
                : 0u;

        /// <summary>
        /// Returns 0 for a zero form, a missing owner or an item the owner does not hold.
        /// </summary>
        protected uint ItemCount(uint form)
        {
            return form == 0 || Story.OwnerActor == null
                ? 0
                : Story.OwnerActor.Inventory.GetItem(form)?.Count ?? 0;
        }

        /// <summary>
        /// Refuses stage 0, stages the quest does not define and stages already reached. Repeated
        /// events therefore return false instead of setting the stage again.
        /// </summary>
        protected bool SetStage(ushort stage)
        {
            if (stage == 0 || !Story.DefinesStage(stage) || Story.HasStage(stage)) return false;
            Story.SetStage(stage, true);
            return true;
        }

        /// <summary>
        /// Converts each actor-value kind to a float: a bool becomes 1 or 0, and unknown kinds or a
        /// missing owner give 0.
        /// </summary>
        protected float ActorValue(uint form)
        {
            return form == 0 ? 0
                : Story.OwnerActor?.GetActorValue(form) switch
                {
                    ActorValues.FloatActorValue value => value.Value,
                    ActorValues.ShortActorValue value => value.Value,
                    ActorValues.BoolActorValue value => value.Value ? 1 : 0,
                    _ => 0
                };
        }

        /// <summary>
        /// The same value is passed as a float, as a bool (non-zero) and as a short. For example,
        /// the default 1 gives 1.0, true and 1.
        /// </summary>
        protected void SetActorValue(string binding, float value = 1)
        {
            var form = Story.BoundForm(binding);
            if (form != 0)
                Story.OwnerActor?.SetActorValue(form, value, value != 0, 0, 0, 0, (short)value);
        }

        /// <summary>
        /// The alias is filled with the item's serialize id only if the alias exists and the owner
        /// holds the item.
        /// </summary>
        protected void FillInventoryAlias(string aliasName, uint form)
        {
            var alias = Story.AliasNamed(aliasName);
            var item = form != 0 ? Story.OwnerActor?.Inventory.GetItem(form) : null;
            if (alias != uint.MaxValue && item != null)
                Story.FillAlias(alias, item.SerializeID, form);
        }

        /// <summary>
        /// Returns null if the quest is not found, the owner has no session or the form cannot be
        /// resolved. An already active quest is returned unchanged.
        /// </summary>
        protected StoryTeller.StoryTeller StartQuest(string editorId)
        {
            var quest = Story.World.DataService.QueryOne<QuestSignature>(candidate => string.Equals(candidate.EditorId, editorId, StringComparison.OrdinalIgnoreCase));
            if (quest == null || Story.OwnerActor?.Session == null ||
                !Story.World.StoryTellers.TryResolveQuest(quest.FormID, out var questIndex))
                return null;
            var existing = Story.World.StoryTellers.Get(Story.OwningPlayer, questIndex);
            if (existing?.Active == true) return existing;
            // Firing the start keyword may create the quest through the story manager, so the
            // lookup below runs again before starting it directly at stage 10.
            if (quest.QSSK_StartKeyword is { } startKeyword && startKeyword != 0)
                Story.World.StoryManager.InvokeScriptEvent(new StoryManagerEventData
                    { actor = Story.OwnerActor, keywordID = startKeyword, objectRefID1 = Story.StartEvent?.objectRefID1 ?? 0 }, startKeyword);
            return Story.World.StoryTellers.Get(Story.OwningPlayer, questIndex)
                ?? Story.World.StoryTellers.StartQuest(Story.OwnerActor.Session, questIndex, 10);
        }

        /// <summary>
        /// Tops the owner up to the requested count rather than adding that many. For example,
        /// holding 1 with count 3 adds 2, and holding 3 adds nothing.
        /// </summary>
        protected void GiveItem(uint form, uint count = 1)
        {
            if (form == 0 || count == 0 || Story.OwnerActor == null) return;
            var existing = ItemCount(form);
            if (existing < count)
                Story.World.Inventories.AddItem(Story.OwningPlayer, form, (int)(count - existing),
                    -2, true, ItemTransferReason.StoryScript);
        }
    }

    public sealed class MTR01_Intro : MTRQuestBase
    {
        protected override FormIndexLists.Quests MTRQuestIndex => FormIndexLists.Quests.MTR01_Intro;

        internal override void OnStoryStarted()
        {
            base.OnStoryStarted();
            // Checks progress markers from the furthest step down, so the highest reached stage
            // wins. For example, the Ashforge flag restores 70 even if earlier flags are also set.
            ushort restored = 0;
            if (ActorValue(Story.BoundForm("MTR01_PlayerUnlockedAshforge")) > 0) restored = 70;
            else if (ActorValue(Story.BoundForm("MTR01_PlayeCompletedDecryption")) > 0) restored = 60;
            else if (ActorValue(Story.BoundForm("MTR01_PlayerInstalledIgnitionCore")) > 0) restored = 50;
            else if (ItemCount(Story.BoundForm("IgnitionReactorCore01")) > 0) restored = 30;
            else if (ActorValue(Story.BoundForm("MTR01_PlayerAcquiredIgnitionCoreSchematics")) > 0 || ItemCount(RequiredSchematic()) > 0) restored = 20;
            // Only ever moves forward: a restored stage at or below the current stage is ignored.
            if (restored > Story.CurrentStage) Story.SetStage(restored, true);
        }

        internal override void OnStoryStage(ushort stage)
        {
            switch (stage)
            {
                case 20: SetActorValue("MTR01_PlayerAcquiredIgnitionCoreSchematics"); break;
                case 50:
                    SetActorValue("MTR01_PlayerInstalledIgnitionCore");
                    // The decryption scene sets stage 60 when it ends. If it cannot be queued, 60
                    // is set at once.
                    if (!Story.TryQueueSimpleScene("DecryptionScene", Story.AliasNamed("DecryptionSystem"), 60))
                        SetStage(60);
                    break;
                case 60: SetActorValue("MTR01_PlayeCompletedDecryption"); break;
                case 70: SetActorValue("MTR01_PlayerUnlockedAshforge"); break;
                case 100: SetActorValue("MTR01_Intro_Complete"); break;
            }
        }

        internal override bool HandleStoryItemPickedUp(Actor actor, uint itemRefId, uint itemBaseFormId)
        {
            // The base form is preferred. The reference id is used only when no base form is
            // reported.
            var pickedUp = itemBaseFormId != 0 ? itemBaseFormId : itemRefId;
            if (pickedUp == RequiredSchematic()) return SetStage(20);
            return pickedUp == Story.BoundForm("IgnitionReactorCore01") && SetStage(30);
        }

        internal override bool HandleStoryItemCrafted(Actor actor, uint itemFormId) =>
            itemFormId == Story.BoundForm("IgnitionReactorCore01") && SetStage(30);

        internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
        {
            if (kind != "activated" || actorEntityId != Story.OwningPlayer ||
                aliasId != Story.AliasNamed("IgnitionCoreTrigger"))
                return false;
            var reactorCore = Story.BoundForm("IgnitionReactorCore01");
            // Without a reactor core, the activation is still claimed but changes nothing.
            if (ItemCount(reactorCore) == 0) return true;
            // The core is removed before the objective completes, so it is used up when installed.
            Story.World.Inventories.RemoveSome(Story.OwningPlayer, reactorCore, 1);
            Story.CompleteObjective(30);
            SetStage(50);
            return true;
        }

        internal override bool HandleStoryTerminalSelection(StoryTellerTerminalSelection selection)
        {
            var terminal = Story.GetAliasEntityId(Story.AliasNamed("AshForgeTerminal"));
            // The selection counts only at stage 70 or later, from the owner, on the bound
            // terminal, and for menu items 1 through 10.
            if (Story.CurrentStage < 70 || selection.ActorEntityId != Story.OwningPlayer || terminal == 0 || selection.TerminalRefId != terminal ||
                selection.MenuItemId is < 1 or > 10)
                return false;
            Story.CompleteObjective(70);
            return SetStage(100);
        }

        /// <summary>
        /// The schematic is the first form watched by the currentPlayer alias scripts that is not
        /// the reactor core. If no such form exists, the result is 0.
        /// </summary>
        private uint RequiredSchematic() =>
            Story.Plan.AliasScriptsFor(Story.AliasNamed("currentPlayer"))
                .SelectMany(script => script.WatchedForms)
                .FirstOrDefault(form => form != Story.BoundForm("IgnitionReactorCore01"));
    }

    /// <summary>
    /// A quest that only waits for the owner to read one holotape.
    /// </summary>
    public sealed class MTR01_Misc : MTRQuestBase
    {
        protected override FormIndexLists.Quests MTRQuestIndex => FormIndexLists.Quests.MTR01_Misc;

        /// <summary>
        /// Only "read" events on the holotape alias are requested from the event source.
        /// </summary>
        internal override bool WatchesStoryAliasEvent(uint aliasId, string kind) =>
            kind == "read" && aliasId == Story.AliasNamed("EdieHolotape");

        internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
        {
            if (kind != "read" || actorEntityId != Story.OwningPlayer || aliasId != Story.AliasNamed("EdieHolotape"))
                return false;
            // The objective is completed before the stage guard, so a repeat read completes it
            // again but returns false.
            Story.CompleteObjective(50);
            return SetStage(100);
        }
    }
}
