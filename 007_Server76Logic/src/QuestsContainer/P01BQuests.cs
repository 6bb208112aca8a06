/*
 * Server-side scripts for one quest line. A master quest starts bound quests and mini quests as
 * its stages advance. It records each finished case as a partial or perfect stage, and lets the
 * owning player submit a ready case at a holotape terminal. Each sub-quest class sets its quest
 * index before base initialization. It then reacts to stage events by dispensing items, chaining
 * stages and finishing at completion stages, and to alias events (terminals, activators, bounds)
 * by moving its own stage. Lying_02 sets master stages directly; the master learns of other
 * completions through OnRelatedStoryQuestCompleted.
 */
using System;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.QuestsContainer;

public sealed class P01B_Master : P01BQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        // QuestIndex is assigned ahead of base.Init, and every class here keeps that order.
        QuestIndex = FormIndexLists.Quests.P01B_Master;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        base.OnStoryStarted();
        // A story already at stage 1 only has stage 2 marked, so the first lying quest that case 2
        // would start is started here by hand.
        if (Story.CurrentStage == 1) { Story.MarkVirtualStage(2); StartBoundQuest("QuestP01B_Lying_01", "Keyword_Lying_01"); }
    }

    internal override void OnStoryStage(ushort stage)
    {
        // Stages 10 to 70 each start one mini quest; the stage order does not follow the keyword
        // numbering, e.g. stage 10 starts Random03.
        switch (stage)
        {
            case 2: StartBoundQuest("QuestP01B_Lying_01", "Keyword_Lying_01"); break;
            case 10: StartMiniQuest("keyword_Random03"); break;
            case 20: StartMiniQuest("keyword_Random04"); break;
            case 30: StartMiniQuest("keyword_Random02"); break;
            case 40: StartMiniQuest("keyword_Random01"); break;
            case 50: StartMiniQuest("keyword_Squatch01"); break;
            case 60: StartMiniQuest("keyword_Albino01"); break;
            case 70: StartMiniQuest("keyword_Robot01"); break;
            case 80: case 900: StartBoundQuest("QuestP01B_Lying_02", "Keyword_Lying_02"); break;
            // Both stages hand the same holotape under the CLUE_Holotape alias, which is the
            // terminal alias that case submission listens on below.
            case 101: case 102: GiveOwnerItem(Form("Holo_Object", "holo_Shelley01"), "CLUE_Holotape"); break;
            // Stage 925 is pushed in by Lying_02 at its stage 550, and it also gates the perch
            // trigger in the alias handler.
            case 925: PutItemInAlias("container_BoPeepBag", Form("key_Keycard"), "key_BoPeepKeycard"); break;
        }
        FinishIfCompletionStage(stage);
    }

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        // An actor id of 0 is let through, while any other actor must be the owning player; the
        // sub-quests below require the owner exactly.
        if (actorEntityId != 0 && actorEntityId != Story.OwningPlayer) return false;
        if (aliasId == Story.AliasNamed("CLUE_Holotape") && kind is "terminal") return SubmitSelectedCase(aliasId);
        if (aliasId == Story.AliasNamed("activator_Thumbtack") && kind is "activated") return SetStage(950);
        // Entering the perch bounds moves to 926 only after 925; before that the event is reported
        // as not handled.
        return aliasId == Story.AliasNamed("trigger_BoPeepPerch") && kind is "bounds" && Story.HasStage(925) && SetStage(926);
    }

    internal override void OnRelatedStoryQuestCompleted(StoryTeller.StoryTeller completed)
    {
        var form = completed.QuestFormID;
        // Finishing the first lying quest also sets master stage 70, whose case starts the Robot01
        // mini quest.
        if (form == Form("QuestP01B_Lying_01")) { SetStage(300); Story.SetStage(70, true); }
        else if (form == MiniQuestForm(Form("keyword_Random01"))) CompleteCase(completed, 2000, 2010);
        else if (form == MiniQuestForm(Form("keyword_Random02"))) CompleteCase(completed, 3000, 3010);
        else if (form == MiniQuestForm(Form("keyword_Squatch01"))) CompleteCase(completed, 4000, 4010);
        else if (form == MiniQuestForm(Form("keyword_Random03"))) CompleteCase(completed, 5000, 5010);
        else if (form == MiniQuestForm(Form("keyword_Random04"))) CompleteCase(completed, 6000, 6010);
        else if (form == MiniQuestForm(Form("keyword_Albino01"))) CompleteCase(completed, 7000, 7010);
        else if (form == MiniQuestForm(Form("keyword_Robot01"))) { CompleteCase(completed, 8000, 8010); Story.SetStage(900, true); }
        else if (form == Form("QuestP01B_Lying_02")) CompleteCase(completed, 1000, 1010);
        else if (completed.Definition?.EditorId == "P01B_Wolf") Story.SetStage(9500, true);
    }

    /// <summary>
    /// For example, a finished Random01 whose stage texts mention "all clues" sets 2010; otherwise
    /// it sets 2000.
    /// </summary>
    private void CompleteCase(StoryTeller.StoryTeller completed, ushort partial, ushort perfect) => Story.SetStage(HasPerfectEvidence(completed) ? perfect : partial, true);

    private static bool HasPerfectEvidence(StoryTeller.StoryTeller completed)
    {
        // The stage-text check runs first, so a matching phrase counts as perfect for any quest,
        // even one without a stage list.
        if (completed.StageHistory.Any(stage => completed.StageText(stage).Contains("all clues", StringComparison.OrdinalIgnoreCase) || completed.StageText(stage).Contains("found everything", StringComparison.OrdinalIgnoreCase))) return true;
        // Only Albino01 and Robot01 have a required stage list. Every other quest gets an empty
        // array, which the next line treats as not perfect.
        ushort[] completion = completed.Definition?.EditorId switch { "P01B_Mini_Albino01" => [250, 300, 400, 550, 800], "P01B_Mini_Robot01" => [151, 152, 200, 251, 252, 300, 350], _ => [] };
        return completion.Length > 0 && completion.All(completed.HasStage);
    }

    /// <summary>
    /// A case counts as ready when any reached stage's text holds one of these phrases, a wider set
    /// than the perfect-evidence phrases.
    /// </summary>
    private static bool ReadyForSubmission(StoryTeller.StoryTeller runtime) => runtime.StageHistory.Any(stage =>
    {
        string text = runtime.StageText(stage);
        return text.Contains("ready to submit", StringComparison.OrdinalIgnoreCase)
            || text.Contains("all clues", StringComparison.OrdinalIgnoreCase)
            || text.Contains("found everything", StringComparison.OrdinalIgnoreCase)
            || text.Contains("last piece", StringComparison.OrdinalIgnoreCase)
            || text.Contains("downloaded coordinates", StringComparison.OrdinalIgnoreCase);
    });

    private bool SubmitSelectedCase(uint aliasId)
    {
        // The menu item, display and response texts of the terminal selection are joined with
        // blank parts dropped, giving one string to search for a quest name.
        string menuText = string.Join(" ", new[] { TerminalSelection(aliasId)?.MenuItemText, TerminalSelection(aliasId)?.DisplayText, TerminalSelection(aliasId)?.ResponseText }.Where(value => !string.IsNullOrWhiteSpace(value)));
        // Candidates are the bound QuestP01B_ forms other than the master, plus the mini quest
        // forms, deduplicated. They are resolved to the owner's runtime and kept only when active
        // and ready.
        var candidates = Story.Plan.Bindings.Where(binding => binding.FormId is > 0 && binding.Name.StartsWith("QuestP01B_", StringComparison.OrdinalIgnoreCase) && !binding.Name.EndsWith("Master", StringComparison.OrdinalIgnoreCase))
            .Select(binding => binding.FormId!.Value).Concat(MiniQuestForms()).Distinct()
            .Select(form => Story.World.StoryTellers.TryResolveQuest(form, out var quest) ? Story.World.StoryTellers.Get(Story.OwningPlayer, quest) : null)
            .Where(runtime => runtime?.Active == true && ReadyForSubmission(runtime)).ToList();
        // A candidate whose full name or editor id appears in the menu text wins; a null name
        // becomes "\0" so it does not match. With no match, a sole candidate is used.
        var selected = candidates.FirstOrDefault(runtime => !string.IsNullOrWhiteSpace(menuText) && (menuText.Contains(runtime.Definition.FullName ?? "\0", StringComparison.OrdinalIgnoreCase) || menuText.Contains(runtime.Definition.EditorId ?? "\0", StringComparison.OrdinalIgnoreCase)))
            ?? (candidates.Count == 1 ? candidates[0] : null);
        // The event is reported as handled even when nothing is selected, so the terminal event is
        // not passed on.
        if (selected == null) return true;
        // The end stage is the first stage at 8999 or above whose text contains "complet".
        // FirstOrDefault yields 0 when none exists, and that case is skipped.
        ushort end = selected.Definition.Stages.Where(stage => stage.StageIndex >= 8999 && selected.StageText(stage.StageIndex).Contains("complet", StringComparison.OrdinalIgnoreCase)).Select(stage => stage.StageIndex).FirstOrDefault();
        if (end != 0) selected.SetStage(end, true);
        return true;
    }
}
/// <summary>
/// The 7000 check against stages 350, 700 and 750 runs on every stage event, so the order in which
/// those stages arrive does not matter.
/// </summary>
public sealed class P01B_Mini_Random01 : P01BQuestBase { public override void Init(StoryManagerEventData data) { QuestIndex = FormIndexLists.Quests.P01B_Mini_Random01; base.Init(data); } internal override void OnStoryStage(ushort stage) { SetStageWhenAll(7000, [350,700,750]); FinishIfCompletionStage(stage); } }
/// <summary>
/// The checks run in sequence, so a single event can reach 600 and then 700 at once. Stage 750 is
/// checked against the full clue set of all groups.
/// </summary>
public sealed class P01B_Mini_Random02 : P01BQuestBase { public override void Init(StoryManagerEventData data) { QuestIndex = FormIndexLists.Quests.P01B_Mini_Random02; base.Init(data); } internal override void OnStoryStage(ushort stage) { SetStageWhenAll(300, [11,12,13,14]); SetStageWhenAll(400, [20,21]); SetStageWhenAll(600, [500,40,41,42,43]); if (Story.HasStage(600)) SetStage(700); SetStageWhenAll(750, [11,12,13,14,20,21,31,32,33,40,41,42,43]); FinishIfCompletionStage(stage); } }
/// <summary>
/// Reaching stage 11 also sets 300, and 11 is one of the stages listed for 1000.
/// </summary>
public sealed class P01B_Mini_Random03 : P01BQuestBase { public override void Init(StoryManagerEventData data) { QuestIndex = FormIndexLists.Quests.P01B_Mini_Random03; base.Init(data); } internal override void OnStoryStage(ushort stage) { if (stage == 11) SetStage(300); SetStageWhenAll(1000, [11,21,25,26,27]); FinishIfCompletionStage(stage); } }
/// <summary>
/// Stage 400 always leads to 500, and 400 also counts toward the 550 check together with every clue
/// stage.
/// </summary>
public sealed class P01B_Mini_Random04 : P01BQuestBase { public override void Init(StoryManagerEventData data) { QuestIndex = FormIndexLists.Quests.P01B_Mini_Random04; base.Init(data); } internal override void OnStoryStage(ushort stage) { SetStageWhenAll(200, [10,11,12,13]); SetStageWhenAll(300, [21,22]); if (stage == 400) SetStage(500); SetStageWhenAll(550, [10,11,12,13,21,22,400]); FinishIfCompletionStage(stage); } }
/// <summary>
/// Stage 9000 uses FinishAt directly instead of the completion-stage check used for every other
/// stage.
/// </summary>
public sealed class P01B_Mini_Squatch01 : P01BQuestBase { public override void Init(StoryManagerEventData data) { QuestIndex = FormIndexLists.Quests.P01B_Mini_Squatch01; base.Init(data); } internal override void OnStoryStage(ushort stage) { SetStageWhenAll(800, [100,600,700]); SetStageWhenAll(9000, [100,600,700,900]); if (stage == 9000) FinishAt(stage); else FinishIfCompletionStage(stage); } }
public sealed class P01B_Mini_Albino01 : P01BQuestBase
{
    public override void Init(StoryManagerEventData data)
    {
        QuestIndex = FormIndexLists.Quests.P01B_Mini_Albino01;
        base.Init(data);
    }

    internal override void OnStoryStage(ushort stage)
    {
        // Stage 500 places the test kit in the dispenser alias, which the alias handler below pays
        // out on activation or pickup.
        if (stage == 500) PutItemInAlias("Dispenser_TestKit", Form("P01B_MiscItem_ChemicalTestingKit"), "TestKit");
        // Stage 520 needs both 500 and 510 in either order: whichever arrives second finds the
        // other already set.
        if ((stage == 500 && Story.HasStage(510)) || (stage == 510 && Story.HasStage(500))) SetStage(520);
        if (stage == 530) GiveOwnerItem(Form("P01B_MiscItem_ChemicalSample"), "ChemicalSample");
        FinishIfCompletionStage(stage);
    }

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        // Only the owning player activating or picking up the dispenser counts; every other event
        // is left unhandled.
        if (actorEntityId != Story.OwningPlayer || aliasId != Story.AliasNamed("Dispenser_TestKit") || kind is not ("activated" or "pickedup")) return false;
        GiveOwnerItem(Form("P01B_MiscItem_ChemicalTestingKit"), "TestKit");
        Story.SetStage(510, true);
        return true;
    }
}
public sealed class P01B_Mini_Robot01 : P01BQuestBase
{
    public override void Init(StoryManagerEventData data) { QuestIndex = FormIndexLists.Quests.P01B_Mini_Robot01; base.Init(data); }
    internal override void OnStoryStage(ushort stage) => FinishIfCompletionStage(stage);
    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        if (actorEntityId != Story.OwningPlayer || aliasId != Story.AliasNamed("SalsTerminal") || kind != "terminal") return false;
        // Each use of the terminal advances one step: below 300 goes to 300, below 350 to 350, and
        // anything later to 9000.
        if (Story.CurrentStage < 300) Story.SetStage(300, true);
        else if (Story.CurrentStage < 350) Story.SetStage(350, true);
        else Story.SetStage(9000, true);
        return true;
    }
}
public sealed class P01B_Lying_01 : P01BQuestBase
{
    public override void Init(StoryManagerEventData data) { QuestIndex = FormIndexLists.Quests.P01B_Lying_01; base.Init(data); }

    /// <summary>
    /// Stage 5000 is checked against 5001 to 5006 on every event. Stage 950 fires the BBBS start
    /// keyword before moving to 9000.
    /// </summary>
    internal override void OnStoryStage(ushort stage) { if (stage == 250) PutItemInAlias("container_HolotapeBox", Form("ShelleyHolo01"), "QO_holotape_Shelley01"); SetStageWhenAll(5000, [5001,5002,5003,5004,5005,5006]); if (stage == 950) { FireKeyword("StartKeyword_BBBS"); Story.SetStage(9000, true); } FinishIfCompletionStage(stage); }
    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        if (actorEntityId != Story.OwningPlayer || kind != "terminal" || aliasId != Story.AliasNamed("Terminal_ColinsDesk")) return false;

        // The branches are tested in this order. The first use always sets 625; later uses set 750
        // between 700 and 750, 800 once 775 is reached, and otherwise fall back to 550.
        if (!Story.HasStage(625))
            Story.SetStage(625, true);
        else if (Story.HasStage(700) && !Story.HasStage(750))
            Story.SetStage(750, true);
        else if (Story.HasStage(775))
            Story.SetStage(800, true);
        else
            Story.SetStage(550, true);

        return true;
    }
}
public sealed class P01B_Lying_02 : P01BQuestBase
{
    public override void Init(StoryManagerEventData data) { QuestIndex = FormIndexLists.Quests.P01B_Lying_02; base.Init(data); }
    internal override void OnStoryStage(ushort stage)
    {
        if (stage == 250) PutItemInAlias("Container_PoliceCarBag", Form("holo_PoliceHoloPart1"), "QO_holo_PoliceHoloPart1");
        // Stage 550 fills the BoPeep bag with a note and an ID card, then sets master stage 925,
        // which adds a keycard to the same bag.
        if (stage == 550) { PutItemInAlias("container_BoPeepBag", Form("note_BoPeepNote"), "QO_note_BoPeepNote"); PutItemInAlias("container_BoPeepBag", Form("key_IDCard"), "QO_key_IDCard"); SetMasterStage(925); }
        if (stage == 600) SetMasterStage(930);
        if (stage == 950) PutItemInAlias("container_PasswordLocker", Form("key_TerminalPassword"), "QO_key_TerminalPassword");
        if (stage == 1100) GiveOwnerItem(Form("holo_CalvinRecording"), "QO_holo_CalvinRecording");
        // Stage 7000 is checked against 9, 10 and 1200 on every stage event.
        SetStageWhenAll(7000, [9, 10, 1200]);
        if (stage == 1300) { FireKeyword("StartKeyword_WISC"); Story.SetStage(9000, true); }
        FinishIfCompletionStage(stage);
    }
    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        if (actorEntityId != Story.OwningPlayer || aliasId != Story.AliasNamed("terminal_CalvinTerminal") || kind != "terminal") return false;
        // Before 1100, the player's password item decides between 1000 and 1100. Later uses step
        // to 1150 and then to 1300, which fires the WISC keyword and moves to 9000.
        if (Story.CurrentStage < 1100 && !HasItem(Form("key_TerminalPassword"))) Story.SetStage(1000, true);
        else if (Story.CurrentStage < 1100) Story.SetStage(1100, true);
        else if (Story.CurrentStage < 1150) Story.SetStage(1150, true);
        else Story.SetStage(1300, true);
        return true;
    }
    /// <summary>
    /// The master runtime is looked up for the same owning player; if the quest or runtime cannot
    /// be resolved, no master stage is set.
    /// </summary>
    private void SetMasterStage(ushort stage) { uint master=Form("QuestP01B_Master"); if (Story.World.StoryTellers.TryResolveQuest(master,out var q)) Story.World.StoryTellers.Get(Story.OwningPlayer,q)?.SetStage(stage,true); }
}
public sealed class P01B_Wolf : P01BQuestBase
{
    public override void Init(StoryManagerEventData data) { QuestIndex = FormIndexLists.Quests.P01B_Wolf; base.Init(data); }
    /// <summary>
    /// Stage 110 places the elevator note and estate keycard in their dispensers, and stage 9000
    /// fires the keyword that starts the Wolf_Misc quest.
    /// </summary>
    internal override void OnStoryStage(ushort stage) { if (stage == 110) { PutItemInAlias("Dispenser_ElevatorNote", Form("LC016_ElevatorNote"), "ElevatorNote"); PutItemInAlias("Dispenser_EstateKeycard", Form("GarrahanEstateAccessKeycard"), "EstateKeycard"); } if (stage == 9000) FireKeyword("P01B_Wolf_Misc_StartKeyword"); FinishIfCompletionStage(stage); }
    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        if (actorEntityId != Story.OwningPlayer || aliasId != Story.AliasNamed("EstateTerminal") || kind != "terminal") return false;
        // Each terminal use gives the recall key with no alias and sets 300, however far the quest
        // has already gone.
        GiveOwnerItem(Form("P01B_Wolf_RecallKey"), null); Story.SetStage(300, true); return true;
    }
}
/// <summary>
/// At stage 9000 the finale quest starts as a global event carrying the owner actor; without an
/// owner actor it is not started, but the completion check still runs.
/// </summary>
public sealed class P01B_Wolf_Misc : P01BQuestBase { public override void Init(StoryManagerEventData data) { QuestIndex = FormIndexLists.Quests.P01B_Wolf_Misc; base.Init(data); } internal override void OnStoryStage(ushort stage) { if (stage == 9000 && Story.OwnerActor != null) Story.World.StoryManager.StartGlobalEventQuest(FormIndexLists.Quests.P01B_Finale_NoKeyword.GetFormID(), new StoryManagerEventData { actor = Story.OwnerActor }); FinishIfCompletionStage(stage); } }
