/*
 * Runs a per-player story quest in which the player clears a set of bosses. Init picks the
 * starting stage from a script property, and starting the story fills the player alias and the
 * named aliases. Stage 50 completes a prerequisite quest, and stage 100 refills the boss aliases
 * and then watches boss deaths through alias events and actor deaths. When every reference in the
 * boss collection is dead or deleted, the quest moves to stage 200. Stage 200 grants rewards once
 * and plays an emergency broadcast, and stage 300 sets a daily actor value and completes the
 * quest.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;

public sealed class CBZ03_Deputy : StoryTellerQuestBase
{
    /// <summary>
    /// Holds both entity ids and original form ids of dead bosses, because a collection reference
    /// may match either one. Entries are only ever added.
    /// </summary>
    private readonly HashSet<uint> deadBossReferences = [];
    internal override bool GrantsOwnRewards => true;
    /// <summary>
    /// Keeps GrantCompletionRewards from paying out twice if stage 200 runs again.
    /// </summary>
    private bool rewardsGranted;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.CBZ03_Deputy;
        base.Init(eventData);
        // Binds keywordID only when eventData and its keyword are present and positive; otherwise
        // the inherited startStage is kept.
        if (eventData?.keywordID is > 0 and var keywordID)
        {
            var ebs = getQuest?.Virtualmachineadapter?.Scripts?
                .FirstOrDefault(value => string.Equals(value.Scriptname, "DefaultDailyQuestScript", StringComparison.OrdinalIgnoreCase));
            // The quest's own start keyword selects the daily-keyword stage property; any other
            // positive keyword selects the other one.
            var stageProperty = keywordID == getQuest?.QSSK_StartKeyword
                ? "StartingStage_DailyQuestKeyword" : "StartingStage_OtherKeyword";
            var stage = ebs?.Properties?.FirstOrDefault(value => value.Propertytype == VMADType.Int &&
                string.Equals(value.Propertyname, stageProperty, StringComparison.OrdinalIgnoreCase))?.Data?.Int32Data;
            // Only values from 1 to 65535 fit the ushort stage; for example, 0 or 70000 leaves
            // startStage unchanged.
            if (stage is > 0 and <= ushort.MaxValue)
                startStage = (ushort)stage.Value;
        }
    }

    internal override void OnStoryStarted()
    {
        FillPlayerAlias();
        FillAlias("Chief");
        FillAlias("Dungeon");
        FillAlias("Bosses");
        FillAlias("MapMarker");
    }

    internal override bool ApplyStoryStageObjectives(ushort stage)
    {
        // Returns true for the stages this quest handles, including 300, which changes no
        // objective. Any other stage returns false.
        switch (stage)
        {
            case 50:
                Display(50);
                return true;
            case 100:
                // Completes objective 50 and displays objective 100 in a single SetObjectives
                // call.
                Transition(50, 100);
                return true;
            case 200:
                Complete(100);
                return true;
            case 300:
                return true;
            default:
                return false;
        }
    }

    internal override void OnStoryStage(ushort stage)
    {
        switch (stage)
        {
            case 50:
                CompletePreQuest();
                break;

            case 100:
                // Refills the aliases before refreshing objective 100, so its targets include the
                // current boss collection through AdditionalStoryTargetReferences. The check then
                // covers bosses that were already dead when the stage was reached.
                FillAlias("Dungeon");
                FillAlias("Bosses");
                FillAlias("MapMarker");
                Story.RefreshObjectiveTargets(100);
                CheckBossCollectionCleared();
                break;

            case 200:
                // Rewards come before the broadcast. If no broadcast can play, stage 300 follows
                // at once.
                GrantCompletionRewards();
                // Emergency-broadcast scene: play the header, topic and footer dialogue.
                // Without a broadcast, completion moves straight on to stage 300.
                if (!PlayEmergencyBroadcast(200)) Story.SetStage(300, true);
                break;

            case 300:
                SetDailyCompletionActorValue();
                Story.CompleteQuest();
                break;
        }
    }

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        // Handles only death events on the Bosses alias; returning false leaves every other event
        // unhandled.
        if (aliasId != Story.AliasNamed("Bosses") || kind != "death")
            return false;
        deadBossReferences.Add(targetEntityId);
        // Also records the original form id, so CheckBossCollectionCleared finds the boss
        // whichever id the collection lists.
        if (Story.ResolveEntity(targetEntityId) is Actor actor &&
            actor.originalFormID is > 0 and < uint.MaxValue)
            deadBossReferences.Add(actor.originalFormID);
        CheckBossCollectionCleared();
        return true;
    }

    internal override bool HandleStoryActorDeath(Actor actor, Actor? attacker)
    {
        // Deaths before stage 100 are ignored, so early kills are picked up later by the scan in
        // CheckBossCollectionCleared.
        if (Story.CurrentStage < 100 || actor == null)
            return false;
        // Uses the original form id when it lies between 1 and uint.MaxValue - 1; for example, an
        // originalFormID of 0 falls back to EntityId.
        var identity = actor.originalFormID is > 0 and < uint.MaxValue ? actor.originalFormID : actor.EntityId;
        if (!BossReferences().Contains(identity) && !BossReferences().Contains(actor.EntityId))
            return false;
        deadBossReferences.Add(identity);
        deadBossReferences.Add(actor.EntityId);
        CheckBossCollectionCleared();
        return true;
    }

    internal override IEnumerable<uint> AdditionalStoryTargetReferences(short objective) =>
        objective == 100 ? BossReferences() : [];

    // Stage 200 defers completion of the story.
    internal override bool TryDeferStoryCompletion(ushort stage) => stage == 200;

    private void FillPlayerAlias()
    {
        var alias = Story.AliasNamed("Player");
        // uint.MaxValue is the not-found result of AliasNamed throughout this class.
        if (alias != uint.MaxValue && Story.OwnerActor != null)
            Story.FillAlias(alias, Story.OwnerActor.EntityId);
    }

    private void FillAlias(string name)
    {
        var alias = Story.AliasNamed(name);
        if (alias != uint.MaxValue)
            Story.TryFillAliasFromPlan(alias);
    }

    private IReadOnlyList<uint> BossReferences()
    {
        var alias = Story.AliasNamed("Bosses");
        // An unknown Bosses alias yields an empty list, which never counts as cleared.
        return alias == uint.MaxValue ? [] : Story.LocationCollectionReferences(alias);
    }

    private void CheckBossCollectionCleared()
    {
        // Acts only while the story is active at stage 100, so a repeat call after moving to stage
        // 200 does nothing.
        if (!Story.Active || Story.CurrentStage != 100) return;
        var bosses = BossReferences();
        if (bosses.Count == 0) return;
        // For example, with three bosses of which two are recorded, the third is looked up among
        // live actors. If it is dead it is added to the set and the loop ends, so stage 200 is
        // set.
        foreach (var reference in bosses)
        {
            if (deadBossReferences.Contains(reference)) continue;
            var actor = Story.World.ActorManager.GetActors()
                .FirstOrDefault(actor => actor.EntityId == reference || actor.originalFormID == reference);
            // Returns unless the actor is dead or deleted. A reference with no matching actor also
            // stops the advance.
            if (actor is not { IsDead: true } && actor is not { Deleted: true }) return;
            deadBossReferences.Add(reference);
        }
        Logging.Write(LogLevel.debug,
            "CBZ03_Deputy: all {0} LocationClearActor references are dead; advancing to stage 200.", bosses.Count);
        Story.SetStage(200, true);
    }

    private void CompletePreQuest()
    {
        var questFormId = Story.BoundForm("CBZ03_Pre_MiscQuestObjective");
        // Returns silently when the bound form is missing or does not resolve to a quest index.
        if (questFormId == 0 || !Story.World.StoryTellers.TryResolveQuest(questFormId, out var questIndex)) return;
        var quest = Story.World.StoryTellers.Get(Story.OwningPlayer, questIndex);
        if (quest?.Active == true) quest.CompleteQuest();
    }

    /// <summary>
    /// Finds the EBSData row whose StageOrMessageID equals the stage and plays the first info of
    /// its topic. Returns false when there is no row, topic, info or owner actor.
    /// </summary>
    private bool PlayEmergencyBroadcast(ushort stage)
    {
        var ebs = Story.Definition.Virtualmachineadapter?.Scripts?.FirstOrDefault(value =>
            string.Equals(value.Scriptname, "defaultquestemergencybroadcastscript", StringComparison.OrdinalIgnoreCase));
        var row = ebs?.Properties?.FirstOrDefault(value => string.Equals(value.Propertyname, "EBSData", StringComparison.OrdinalIgnoreCase) &&
            value.Propertytype == VMADType.StructArray)?.Data?.ScriptArray?.FirstOrDefault(value =>
            StructInt(value, "StageOrMessageID") == stage);
        var topic = StructObject(row, "EBSTopic");
        var infos = topic != 0 ? Story.World.DataService.GetDialogueData(topic)?.InfoId : null;
        if (infos is not { Count: > 0 } || Story.OwnerActor == null) return false;
        var alias = StructAlias(row, "EmergencyBroadcastActor");
        // An alias of -1 means the row names no speaker; a speaker id of 0 or uint.MaxValue then
        // falls back to the owner actor.
        uint speaker = alias >= 0 ? Story.GetAliasEntityId((uint)alias) : 0;
        if (speaker == 0 || speaker == uint.MaxValue) speaker = Story.OwnerActor.EntityId;
        var (header, footer) = EmergencyBroadcastJingles(ebs!);
        if (header != 0)
            Story.World.DialogueManager.PlayDialog(header, speaker, Story.OwnerActor);
        // Only the first info of the topic is played, between the optional header and footer.
        Story.World.DialogueManager.PlayDialog(infos[0], speaker, Story.OwnerActor);
        if (footer != 0)
            Story.World.DialogueManager.PlayDialog(footer, speaker, Story.OwnerActor);
        return true;
    }

    // The shared header/footer recordings live on the SQ_Master quest's master script.
    // Without it, no header or footer is played.
    private (uint Header, uint Footer) EmergencyBroadcastJingles(ESM.SubSignatures.VMAD.ScriptStruct ebsScript)
    {
        // A missing SQ_Master property yields 0 and therefore no master quest.
        var master = ObjectProperty(ebsScript, "SQ_Master") is { } masterId && masterId != 0
            ? Story.World.DataService.Get<QUST>(masterId) : null;
        var masterScript = master?.Virtualmachineadapter?.Scripts?.FirstOrDefault(value =>
            value.Scriptname?.Contains("sq_masterscript", StringComparison.OrdinalIgnoreCase) == true);
        return (ObjectProperty(masterScript, "SQ_Master_EBS_Header"), ObjectProperty(masterScript, "SQ_Master_EBS_Footer"));
    }

    /// <summary>
    /// Returns -1 when the property is missing, which can never equal a ushort stage.
    /// </summary>
    private static int StructInt(ESM.SubSignatures.VMAD.ScriptpropertiesStruct? row, string name) => row?.Properties?.FirstOrDefault(value =>
        value.Propertytype == VMADType.Int && string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.Int32Data ?? -1;

    private static uint StructObject(ESM.SubSignatures.VMAD.ScriptpropertiesStruct? row, string name) => row?.Properties?.FirstOrDefault(value =>
        value.Propertytype == VMADType.Object && string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.ObjectData?.FormID ?? 0;

    /// <summary>
    /// Returns -1 when the property is missing, and PlayEmergencyBroadcast treats that as no alias.
    /// </summary>
    private static int StructAlias(ESM.SubSignatures.VMAD.ScriptpropertiesStruct? row, string name) => row?.Properties?.FirstOrDefault(value =>
        value.Propertytype == VMADType.Object && string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.ObjectData?.Alias ?? -1;

    private static uint ObjectProperty(ESM.SubSignatures.VMAD.ScriptStruct? script, string name) => script?.Properties?.FirstOrDefault(value =>
        value.Propertytype == VMADType.Object && string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.ObjectData?.FormID ?? 0;

    private void SetDailyCompletionActorValue()
    {
        var av = Story.BoundForm("DailyQuestDoneAV");
        // Skipped when DailyQuestDoneAV is not bound or there is no owner actor.
        if (av != 0 && Story.OwnerActor != null)
            Story.OwnerActor.SetActorValue(av, 1);
    }

    private void GrantCompletionRewards()
    {
        // The flag is set only after a reward entry is found, so a call with no session or no
        // entry can be retried later.
        if (rewardsGranted || Story.OwnerActor?.Session == null)
            return;
        // Rewards come from the stage 200 log entry that carries the RewardItemsInBothStoryMode
        // flag.
        var stage = Story.Definition.Stages.FirstOrDefault(value => value.StageIndex == 200);
        var entry = stage?.LogEntries.FirstOrDefault(value => value.StageFlags.HasFlag(
            QuestLogEntryFlags.RewardItemsInBothStoryMode));
        if (entry == null)
            return;
        rewardsGranted = true;
        var actor = Story.OwnerActor;
        var items = new List<Data.Snapshots.Models.RewardItem>();
        foreach (var reward in entry.RewardedItems.Where(value =>
                     value.Item != 0 && value.Count != 0))
        {
            // The count is capped at int.MaxValue before the int cast.
            Story.World.Inventories.AddRewardedItem(actor, reward.Item, (int)Math.Min(reward.Count, int.MaxValue));
            // The handle is read back after the grant; an item not found in the inventory is still
            // granted but left out of the report.
            var item = actor.Inventory.GetItem(reward.Item);
            if (item != null)
                items.Add(new Data.Snapshots.Models.RewardItem
                {
                    itemHandle = item.SerializeID,
                    itemID = reward.Item,
                    numOfRewardedItems = reward.Count,
                });
        }
        // XP is capped at 30000. Currency has no literal fallback, so it comes only from its
        // global and is capped at 0x3FFF (16383).
        var xp = ResolveAmount(entry.XpAmountGlobal, entry.XpAmount, 30000);
        var currencyId = entry.RewardCurrency ?? 0;
        var currency = ResolveAmount(entry.CurrencyAmountGlobal, null, 0x3FFF);
        var currencies = new List<Data.Snapshots.Models.CurrencyItem>();
        if (xp > 0)
            Story.World.Progression.ApplyXP(actor.Session, (int)xp, XPSource.Quest);
        if (currencyId != 0 && currency > 0)
        {
            // Currency 15 goes through ModifyCaps, after a zero entry is created if none exists
            // yet.
            if (currencyId == 15)
            {
                if (!Story.World.Inventories.GetCurrencies(actor.EntityId).ContainsKey(currencyId))
                    Story.World.Inventories.AddCurrency(actor.EntityId, currencyId, 0);
                actor.Inventory.ModifyCaps(actor.Session, (int)currency);
            }
            else
                Story.World.Inventories.AddCurrency(actor.EntityId, currencyId, currency);
            // The reported amount is the resolved value, not any balance after the change.
            currencies.Add(new Data.Snapshots.Models.CurrencyItem { currencyID = currencyId, currencyAmount = currency });
        }
        Story.SendRewardItems(items, currencies, xp);
    }

    /// <summary>
    /// A global's value overrides the literal when the global exists. The result is rounded to even
    /// and clamped; for example, 1234.6 gives 1235, 2.5 gives 2, and -5 gives 0.
    /// </summary>
    private uint ResolveAmount(uint? globalForm, float? literal, int maximum)
    {
        var value = literal ?? 0;
        if (globalForm is > 0 and var form)
            value = Story.World.DataService.Get<GLOB>(form)?.Fltv ?? value;
        return (uint)Math.Clamp(MathF.Round(value), 0, maximum);
    }

    private void Display(short objective) => Story.SetObjective(objective, QuestObjectiveState.Displayed, QuestObjectiveInstanceEvent.Displayed);
    private void Complete(short objective) => Story.SetObjective(objective, QuestObjectiveState.Completed, QuestObjectiveInstanceEvent.Completed);
    /// <summary>
    /// Completes one objective and displays the next in a single update.
    /// </summary>
    private void Transition(short completed, short displayed) => Story.SetObjectives(new[] {
        (completed, QuestObjectiveState.Completed, QuestObjectiveInstanceEvent.Completed),
        (displayed, QuestObjectiveState.Displayed, QuestObjectiveInstanceEvent.Displayed) });
}
