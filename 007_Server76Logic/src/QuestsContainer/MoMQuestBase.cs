/*
 * Drives story-teller quests from rows of a master quest's script properties. The master quest is
 * found by the "MoMMaster" binding, or else by scanning QUST records for that editor id. Its
 * "MoMQuestList" array of structs is then read with the static row helpers, which pick a property
 * by name and type and fall back to 0 or empty. On start the owner alias is filled and the manager
 * row is started. On a successful finish the current row's checkpoint actor value is set to 1, and
 * the row naming this quest as its prior quest is started when IsMainRankQuest accepts its name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.ESM.Signatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.QuestsContainer;

public abstract class MoMQuestBase : StoryTellerQuestBase
{
    /// <summary>
    /// Stage a quest started at stage 0 or 1 jumps to; OnStoryStage uses it only when it is above 1
    /// and the quest defines that stage.
    /// </summary>
    protected abstract ushort InitialPlayableStage { get; }

    internal override void OnStoryStarted()
    {
        FillOwnerAlias();
        EnsureItemManager();
    }

    internal override void OnStoryResumed() =>
        Papyrus.Scripts.MoMEquippableQuestItemScript.RefreshMistressFaction(Story.World, Story.OwnerActor);

    internal override void OnStoryStage(ushort stage)
    {
        // Example: InitialPlayableStage 10 and stage 1 reached gives SetStage(10), and the return
        // skips the completion check for stage 1.
        if (stage <= 1 && InitialPlayableStage > 1 && Story.DefinesStage(InitialPlayableStage))
        {
            Story.SetStage(InitialPlayableStage);
            return;
        }

        // Completion is keyed off stage text: a stage of 100 or more whose text contains
        // "Complete" in any case finishes the quest, and lower stages never do.
        if (stage >= 100 && Story.StageText(stage).Contains("Complete", StringComparison.OrdinalIgnoreCase))
            Story.CompleteQuest();
    }

    /// <summary>
    /// aliasId is ignored, so these kinds are watched for every alias.
    /// </summary>
    internal override bool WatchesStoryAliasEvent(uint aliasId, string kind) =>
        kind is "activated" or "opened" or "bounds" or "pickedup" or "read" or "terminal";

    internal override void OnStoryFinished(bool failed)
    {
        // A failed quest or one without an owner gets no checkpoint and no follow-up quest.
        if (failed || Story.OwnerActor == null)
            return;

        IReadOnlyList<ScriptpropertiesStruct> table = MasterQuestRows();
        // With no matching row, RowForm yields 0 and SetActorValue does nothing.
        ScriptpropertiesStruct current = table.FirstOrDefault(row => RowForm(row, "MoMQuest") == Story.QuestFormID);
        SetActorValue(RowForm(current, "MoMQuestCheckpointValue"), 1);

        // Only the first row that has this quest as MoMPriorQuest and a name like "MoM" plus two
        // digits is started; with none, StartMasterEntry sees quest 0 and returns null.
        ScriptpropertiesStruct returnEntry = table.FirstOrDefault(row =>
            RowForm(row, "MoMPriorQuest") == Story.QuestFormID && IsMainRankQuest(RowString(row, "MoMQuestName")));
        StartMasterEntry(returnEntry);
    }

    protected void FillOwnerAlias()
    {
        if (Story.OwnerActor == null)
            return;

        // uint.MaxValue is treated as "no such alias"; "ActivePlayer" is preferred and "Player" is
        // the fallback.
        uint alias = Story.AliasNamed("ActivePlayer");
        if (alias == uint.MaxValue)
            alias = Story.AliasNamed("Player");
        if (alias != uint.MaxValue)
            Story.FillAlias(alias, Story.OwnerActor.EntityId, 0, 0);
    }
    /// <summary>
    /// Names without an alias are skipped, and each plan fill's result is ignored.
    /// </summary>
    protected void Fill(params string[] aliasNames)
    {
        foreach (var name in aliasNames)
        {
            uint alias = Story.AliasNamed(name);
            if (alias != uint.MaxValue)
                Story.TryFillAliasFromPlan(alias);
        }
    }
    protected string AliasName(uint aliasId) => Story.Plan.AliasName(aliasId) ?? string.Empty;
    protected bool AliasIs(uint aliasId, params string[] names) =>
        names.Any(name => string.Equals(AliasName(aliasId), name, StringComparison.OrdinalIgnoreCase));
    protected uint AliasItem(string aliasName)
    {
        uint alias = Story.AliasNamed(aliasName);
        // Gives the alias definition's create-object form, or 0 when the alias or its definition
        // is missing.
        return alias == uint.MaxValue ? 0 : Story.Plan.RefAliasDef(alias)?.CreateObject ?? 0;
    }
    protected bool HasAliasItem(string aliasName) => HasItem(AliasItem(aliasName));
    /// <summary>
    /// A zero form, a missing owner or a missing inventory all count as not held.
    /// </summary>
    protected bool HasItem(uint itemForm) => itemForm != 0 && (Story.OwnerActor?.Inventory?.GetItem(itemForm)?.Count ?? 0) != 0;
    protected uint GiveAliasItem(string aliasName)
    {
        uint item = AliasItem(aliasName);
        // Gives at most one copy: if the item is already held nothing is added but the form is
        // still returned, and 0 means there was nothing to give.
        if (item == 0 || Story.OwnerActor == null || HasItem(item))
            return item;
        Story.World.Inventories.AddItem(Story.OwnerActor.EntityId, item, 1, -2, true, ItemTransferReason.Default);
        return item;
    }
    protected void PutAliasItemInContainer(string itemAliasName, string containerAliasName)
    {
        uint itemAlias = Story.AliasNamed(itemAliasName);
        uint containerAlias = Story.AliasNamed(containerAliasName);
        if (itemAlias == uint.MaxValue || containerAlias == uint.MaxValue)
            return;

        uint item = Story.Plan.RefAliasDef(itemAlias)?.CreateObject ?? 0;
        // The container alias must fill from the plan before its entity id can be read.
        if (item == 0 || !Story.TryFillAliasFromPlan(containerAlias))
            return;
        uint container = Story.GetAliasEntityId(containerAlias);
        if (container == 0)
            return;
        Story.World.Inventories.CreateContainer(container);
        // The item is added only when the container lacks it, so repeated calls do not stack
        // copies.
        if (Story.World.Inventories.GetInventory(container).GetItem(item) == null)
            Story.World.Inventories.AddItem(container, item, 1, -2, true, ItemTransferReason.Default);
    }

    /// <summary>
    /// Returns false only when the quest is inactive or stage is 0. A stage below the current one
    /// returns true and changes nothing. Example: at stage 20, (5, 10) does nothing, while (5, 30)
    /// completes objective 5 and sets stage 30.
    /// </summary>
    protected bool CompleteAndSet(short objective, ushort stage)
    {
        if (!Story.Active || stage == 0)
            return false;
        if (stage < Story.CurrentStage)
            return true;
        if (Story.DefinesObjective(objective))
            Story.CompleteObjective(objective);
        // Active is read again after the objective is completed, and the stage is set only if it
        // differs.
        if (Story.Active && Story.CurrentStage != stage)
            Story.SetStage(stage);
        return true;
    }
    /// <summary>
    /// The stage comes from StageMentioning; when it resolves to 0 this returns false.
    /// </summary>
    protected bool CompleteAndSet(short objective, params string[] stageTerms) =>
        CompleteAndSet(objective, Story.StageMentioning(stageTerms));
    protected void Display(params short[] objectives)
    {
        foreach (short objective in objectives)
        {
            // Only defined objectives that are not yet completed are shown again.
            if (Story.DefinesObjective(objective) && !Story.ObjectiveState(objective).HasFlag(QuestObjectiveState.Completed))
                Story.DisplayObjective(objective);
        }
    }
    protected void MarkStage(params string[] terms)
    {
        ushort stage = Story.StageMentioning(terms);
        // 0 means no stage text matched, so nothing is marked.
        if (stage != 0)
            Story.MarkVirtualStage(stage);
    }

    protected uint CraftedOutput(string constructibleBinding)
    {
        uint form = Story.BoundForm(constructibleBinding);
        if (form == 0)
            return 0;
        // Reads the COBJ from the raw ESM when one is loaded, else from the data service, and
        // returns its created object or 0.
        return (Story.World.ESM?.GetRawTyped<COBJ>(form, "COBJ") ?? Story.World.DataService.Get<COBJ>(form))?.Createdobject ?? 0;
    }
    protected bool IsCraftedOutput(uint itemForm, string constructibleBinding) =>
        itemForm != 0 && itemForm == CraftedOutput(constructibleBinding);

    protected string TerminalEditorId(StoryTeller.StoryTellerTerminalSelection selection) =>
        Story.World.ESM?.GetRawNode(selection?.TerminalBaseId ?? 0)?.EditorId ?? string.Empty;
    protected bool IsTerminal(StoryTeller.StoryTellerTerminalSelection selection, params string[] editorIdTerms)
    {
        string editorId = TerminalEditorId(selection);
        // True if any term appears anywhere in the editor id, ignoring case.
        return editorIdTerms.Any(term => editorId.Contains(term, StringComparison.OrdinalIgnoreCase));
    }
    protected bool IsCryptos(StoryTeller.StoryTellerTerminalSelection selection) =>
        IsTerminal(selection, "MoM_Cryptos");
    /// <summary>
    /// Any non-null selection whose type is not Radionuclide counts as an action.
    /// </summary>
    protected bool IsAction(StoryTeller.StoryTellerTerminalSelection selection) =>
        selection != null && selection.Type != (int)StoryTeller.StoryTellerItemTerminalType.Radionuclide;

    protected IReadOnlyList<ScriptpropertiesStruct> MasterQuestRows()
    {
        uint master = Story.BoundForm("MoMMaster");
        // Without the binding, the first QUST whose editor id equals "MoMMaster" in any case is
        // used.
        if (master == 0)
            master = Story.World.ESM?.GetRawFormIdsByType("QUST")
                .FirstOrDefault(form => string.Equals(Story.World.ESM.GetRawNode(form)?.EditorId, "MoMMaster", StringComparison.OrdinalIgnoreCase)) ?? 0;
        QUST? quest = master != 0
            ? Story.World.ESM?.GetRawTyped<QUST>(master, "QUST") ?? Story.World.DataService.Get<QUST>(master)
            : null;
        // Returns an empty list when no master quest is found.
        return StructRows(quest, "MoMQuestList");
    }
    protected ScriptpropertiesStruct? MasterEntry(string name) =>
        MasterQuestRows().FirstOrDefault(row => string.Equals(RowString(row, "MoMQuestName"), name, StringComparison.OrdinalIgnoreCase));

    protected StoryTeller.StoryTeller StartMasterEntry(string name) => StartMasterEntry(MasterEntry(name));
    protected StoryTeller.StoryTeller StartMasterEntry(ScriptpropertiesStruct row)
    {
        uint quest = RowForm(row, "MoMQuest");
        uint keyword = RowForm(row, "MoMQuestKeyword");
        // Returns null without a quest form, an owner session or a resolved quest index.
        if (quest == 0 || Story.OwnerActor?.Session == null || !Story.World.StoryTellers.TryResolveQuest(quest, out var index))
            return null;

        var tracker = Story.World.StoryTellers.Get(Story.OwningPlayer, index);
        // A tracker that is already active is returned as it is, and no keyword event is sent.
        if (tracker?.Active == true)
            return tracker;
        // The keyword event is sent first and the tracker is fetched again; StartQuest is called
        // directly only if it is still not active.
        if (keyword != 0)
        {
            Story.World.StoryManager.InvokeScriptEvent(new StoryManagerEventData
            {
                actor = Story.OwnerActor,
                keywordID = keyword
            }, keyword);
            tracker = Story.World.StoryTellers.Get(Story.OwningPlayer, index);
        }

        return tracker?.Active == true
            ? tracker
            : Story.World.StoryTellers.StartQuest(Story.OwnerActor.Session, index);
    }

    /// <summary>
    /// Takes the first Array_of_Struct property with this name across all scripts, or an empty list
    /// if any link in the chain is missing.
    /// </summary>
    protected internal static IReadOnlyList<ScriptpropertiesStruct> StructRows(QUST? quest, string propertyName) =>
        quest?.Virtualmachineadapter?.Scripts?
            .SelectMany(script => script.Properties ?? [])
            .FirstOrDefault(property => property.Propertytype == VMADType.Array_of_Struct &&
                                        string.Equals(property.Propertyname, propertyName, StringComparison.OrdinalIgnoreCase))?.Data?.ScriptArray
        ?? [];

    /// <summary>
    /// Only a property of the matching type counts; a same-named property of another type gives the
    /// default.
    /// </summary>
    protected internal static uint RowForm(ScriptpropertiesStruct? row, string name) =>
        row?.Properties?.FirstOrDefault(property => property.Propertytype == VMADType.Form &&
            string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.ObjectData?.FormID ?? 0;

    protected internal static int RowInt(ScriptpropertiesStruct? row, string name) =>
        row?.Properties?.FirstOrDefault(property => property.Propertytype == VMADType.Int32 &&
            string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.Int32Data ?? 0;

    protected internal static string RowString(ScriptpropertiesStruct? row, string name) =>
        row?.Properties?.FirstOrDefault(property => property.Propertytype == VMADType.String &&
            string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.LenStringData ?? string.Empty;

    /// <summary>
    /// Does nothing for a zero actor value or a missing owner. Any nonzero value sets the flag, and
    /// the value is also passed cast to short (1.0 becomes 1).
    /// </summary>
    protected void SetActorValue(uint actorValue, float value)
    {
        if (actorValue != 0 && Story.OwnerActor != null)
            Story.OwnerActor.SetActorValue(actorValue, value, value != 0, 0, 0, 0, (short)value);
    }

    /// <summary>
    /// Starts the first row whose name contains "Manager" unless that row is this quest itself;
    /// without such a row, StartMasterEntry gets quest 0 and returns null.
    /// </summary>
    private void EnsureItemManager()
    {
        ScriptpropertiesStruct manager = MasterQuestRows()
            .FirstOrDefault(row => RowString(row, "MoMQuestName").Contains("Manager", StringComparison.OrdinalIgnoreCase));
        if (RowForm(manager, "MoMQuest") != Story.QuestFormID)
            StartMasterEntry(manager);
    }

    /// <summary>
    /// Exactly five characters: "MoM" in any case, then two digits, so "mom12" passes while "MoM1"
    /// and "MoMA2" fail.
    /// </summary>
    private static bool IsMainRankQuest(string name) =>
        name?.Length == 5 && name.StartsWith("MoM", StringComparison.OrdinalIgnoreCase) &&
        char.IsDigit(name[3]) && char.IsDigit(name[4]);
}
