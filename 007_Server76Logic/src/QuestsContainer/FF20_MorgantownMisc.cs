/*
 * Runs a story quest in which the owning player opens each safe alias whose name begins with
 * "objectiveSafe". Objective 10 lists the safes as extra targets. Each activation by the owner
 * between stages 10 and 100 marks the stage that the safe's alias script sets, retires that safe
 * as a target and refreshes the HUD. Once every safe has a marked stage, stage 100 is set, which
 * writes the completion actor value and completes the quest.
 */
using Server76.Logic.ESM.Signatures;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Managers;

namespace Server76.Logic.QuestsContainer;

public sealed class FF20_MorgantownMisc : FFStoryTellerQuestBase
{
    /// <summary>
    /// Stages already marked by a safe; a failed Add keeps a repeat activation from marking the
    /// same stage again.
    /// </summary>
    private readonly HashSet<ushort> opened = new();

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = Common.FormIDRemapper.FormIndexLists.Quests.FF20_MorgantownMisc;
        base.Init(eventData);
    }

    internal override bool ApplyStoryStageObjectives(ushort stage)
    {
        // Stage 10 applies objective 10 with false and stage 100 with true; stages 20, 30 and 40
        // are accepted with no objective change, and any other stage returns false.
        if (stage is 10) ApplyObjectives((10, false));
        else if (stage is 100) ApplyObjectives((10, true));
        else if (stage is not (20 or 30 or 40)) return false;
        return true;
    }

    internal override IEnumerable<uint> AdditionalStoryTargetAliases(short objective) =>
        objective == 10 ? SafeAliases() : Enumerable.Empty<uint>();

    internal override bool WatchesStoryAliasEvent(uint aliasId, string kind) =>
        kind == "activated" && SafeAliases().Contains(aliasId);

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        if (kind != "activated" || actorEntityId != Story.OwningPlayer || !SafeAliases().Contains(aliasId)) return false;
        // Activations before stage 10 or after stage 100 are consumed but change nothing.
        if (!Story.HasStage(10) || Story.HasStage(100)) return true;

        // Takes the first nonzero StageToSet among the safe's scripts; 0 means the safe sets no
        // stage, so nothing is marked.
        ushort next = Story.Plan.AliasScriptsFor(aliasId).Select(script => script.StageToSet).FirstOrDefault(value => value != 0);
        if (next != 0 && opened.Add(next))
        {
            Story.MarkVirtualStage(next);
            // Keep the safe out of the travel objective after it opens.
            Story.RetireObjectiveTargetAlias(10, aliasId);
            Story.RefreshHud();
        }

        // Sets stage 100 only when every safe alias has a script whose stage is in the opened set.
        if (SafeAliases().All(alias => Story.Plan.AliasScriptsFor(alias).Any(script => opened.Contains(script.StageToSet)))) Story.SetStage(100, true);
        return true;
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage is not 100) return;
        SetActorValue("FF20_MiscComplete", 1);
        Story.CompleteQuest();
    }

    private IEnumerable<uint> SafeAliases() =>
        Story.Definition.RefAliases
            .Where(alias => alias.Name?.StartsWith("objectiveSafe", StringComparison.OrdinalIgnoreCase) == true)
            .Select(alias => alias.Id);
}
