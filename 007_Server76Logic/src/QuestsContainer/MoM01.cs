/*
 * Runs the Initiate Mission as a chain of stages that advances on Cryptos terminal actions,
 * reading holotapes and picking up items, all of which come in through the overridden story hooks.
 * Stage 60 is gated by CanEnterStoryStage until the player holds all three items from the
 * Mistress's corpse. The stage number itself drives the restore helpers: on start and on each
 * stage they re-create what the current stage needs, such as the rank and terminal actor values,
 * the player login, and the corpse and its items. Three paths can finish the mentor step: a
 * pickup, a holotape read, or a resume. Each one ends in TryFinishMentorMission, which checks the
 * same conditions every time.
 */
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Initiate Mission: register at Cryptos, read the Initiate's holotape, recover
/// the Mentor's holotape, the Raider's note and the Mentor's login from the
/// Mistress's corpse near Lewisburg, then report back to Cryptos for promotion.
/// </summary>
public sealed class MoM01 : MoMQuestBase
{
    protected override ushort InitialPlayableStage => Story.StageMentioning("Register as an Initiate");

    internal override void OnStoryStarted()
    {
        // The Lewisburg location is copied onto the active alias before the base start logic runs,
        // and the current stage is restored only after that.
        BindLewisburgLocation(Story.Plan, Story.Definition);
        base.OnStoryStarted();
        RestoreLewisburg(Story.CurrentStage);
        SyncRegistration(Story.CurrentStage);
    }

    /// <summary>
    /// Copies the location planned for the "LewisburgLocation" alias onto
    /// "LewisburgLocationActive". A missing alias yields uint.MaxValue as a sentinel, and the plan
    /// is left untouched unless both aliases are found.
    /// </summary>
    internal static void BindLewisburgLocation(QuestPlan plan, QUST definition)
    {
        var source = definition.LocAliases.FirstOrDefault(alias => alias.Name == "LewisburgLocation")?.Id ?? uint.MaxValue;
        var active = definition.LocAliases.FirstOrDefault(alias => alias.Name == "LewisburgLocationActive")?.Id ?? uint.MaxValue;
        if (source != uint.MaxValue && active != uint.MaxValue)
            plan.SetLocationFor(active, plan.LocationFor(source));
    }

    /// <summary>
    /// Only acts for stages 50 to 99. Each mentor item is put into the corpse only when
    /// HasAliasItem reports it missing, so calling this again does not add a second copy of an item
    /// the player already has.
    /// </summary>
    void RestoreLewisburg(ushort stage)
    {
        if (stage < 50 || stage >= 100)
            return;
        BindLewisburgLocation(Story.Plan, Story.Definition);
        Fill("MistressCorpse", "LewisburgMapMarker");
        foreach (var phase in new[] { "MoM01MentorHolotape", "MoM01RaiderNote", "MoM01MentorLogin" })
            if (!HasAliasItem(phase))
                PutAliasItemInContainer(phase, "MistressCorpse");
    }

    internal override void OnStoryResumed()
    {
        base.OnStoryResumed();
        var stage = Story.CurrentStage;
        // When a resume lands in stages 50 to 60 and any mentor item is missing, objective 50 is
        // displayed again. The next check reads CurrentStage afresh rather than using the cached
        // value.
        if (stage is >= 50 and <= 60 && !HasMentorItems())
            Story.DisplayObjective(50, 0);
        if (Story.CurrentStage == 60 && HasMentorItems())
        {
            MarkStage("Listened to Mentor's Holotape");
            TryFinishMentorMission();
        }
    }

    /// <summary>
    /// Returns false unless all of these hold: the quest is at stage 60, all three items are held,
    /// the "Listened" stage number is not 0, and Story.HasStage accepts it. For example, at stage
    /// 60 with the login still missing, nothing changes.
    /// </summary>
    bool TryFinishMentorMission()
    {
        var stage = Story.StageMentioning("Listened to Mentor's Holotape");
        if (Story.CurrentStage != 60 || !HasMentorItems() || stage == 0 || !Story.HasStage(stage))
            return false;
        return CompleteAndSet(60, Story.StageMentioning("Search for Raiders", "Report to Cryptos"));
    }

    bool HasMentorItems()
        => HasAliasItem("MoM01MentorHolotape") && HasAliasItem("MoM01RaiderNote") && HasAliasItem("MoM01MentorLogin");

    /// <summary>
    /// Stage 60 can only be entered while all three mentor items are held. Every other stage is
    /// allowed.
    /// </summary>
    internal override bool CanEnterStoryStage(ushort stage)
        => stage != 60 || HasMentorItems();

    /// <summary>
    /// Restores registration for stages 30 to 99. The rank value is raised to 1 only when it is
    /// unreadable or below 1, so it is never lowered. The terminal value becomes 1 at stages 30 and
    /// 40 and 2 at stage 50, and other stages leave it as it is.
    /// </summary>
    void SyncRegistration(ushort stage)
    {
        if (stage < 30 || stage >= 100)
            return;
        var rank = Story.BoundForm("MoMRank");
        if (Story.OwnerActor != null && rank != 0 &&
            (!Story.OwnerActor.TryGetDisplayValue(rank, out var value) || value < 1))
            SetActorValue(rank, 1);
        GiveAliasItem("MoM00PlayerLogin");
        switch (stage)
        {
            case 30:
            case 40:
            case 50:
                SetActorValue(Story.BoundForm("MoM01TerminalValue"), stage == 50 ? 2 : 1);
                break;
        }
    }

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.MoM00;
        base.Init(eventData);
    }

    internal override void OnStoryStage(ushort stage)
    {
        // If the base handling left the story inactive, or has already moved it past this stage,
        // nothing below runs.
        base.OnStoryStage(stage);
        if (!Story.Active || Story.CurrentStage != stage)
            return;
        SyncRegistration(stage);
        if (stage == Story.StageMentioning("Register as an Initiate"))
            Fill("Cryptos");
        else if (stage == Story.StageMentioning("Listen to the Initiate"))
            GiveAliasItem("MoM01InitiateHolotape");
        else if (stage == Story.StageMentioning("Meet your Mentor"))
            RestoreLewisburg(stage);
        else if (stage == Story.StageMentioning("Search for Raiders", "Report to Cryptos"))
        {
            Fill("RaiderCorpse", "LewisburgMapMarker", "Cryptos");
            PutAliasItemInContainer("MoM00PlayerLogin", "RaiderCorpse");
        }
    }

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        // Events on the Mistress's corpse are reported as handled before the player check, whoever
        // caused them.
        if (AliasIs(aliasId, new[] { "MistressCorpse" }))
            return true;
        // An actor id of 0 is accepted; any other actor that is not the owning player is rejected.
        if (actorEntityId != 0 && actorEntityId != Story.OwningPlayer)
            return false;
        if (kind == "read" && AliasIs(aliasId, new[] { "MoM01InitiateHolotape" }) && Story.CurrentStage == 30)
            return CompleteAndSet(30, Story.StageMentioning("Request Assignment"));
        // A Mentor holotape read counts as handled at any stage, but it only marks the stage and
        // tries to finish while the quest is at stages 50 to 60.
        if (kind == "read" && AliasIs(aliasId, new[] { "MoM01MentorHolotape" }))
        {
            if (Story.CurrentStage is >= 50 and <= 60)
            {
                MarkStage("Listened to Mentor's Holotape");
                TryFinishMentorMission();
            }
            return true;
        }
        if (kind == "pickedup" && AliasIs(aliasId, new[] { "MoM00PlayerLogin" }))
        {
            // Picking up the login returns true at any stage other than 70. At stage 70 it returns
            // the result of advancing.
            return Story.CurrentStage != 70 ||
                   CompleteAndSet(70, Story.StageMentioning("Report to Cryptos", "w/ Raiders"));
        }
        return kind == "pickedup" &&
               AliasIs(aliasId, new[] { "MoM01MentorHolotape", "MoM01RaiderNote", "MoM01MentorLogin" }) &&
               CheckMentorItems();
    }

    internal override bool HandleStoryTerminalSelection(StoryTellerTerminalSelection selection)
    {
        // Only actions at the Cryptos terminal are handled. The current stage then picks which
        // single step to advance, and any other stage returns false.
        if (!IsCryptos(selection) || !IsAction(selection))
            return false;
        var stage = Story.CurrentStage;
        if (stage == Story.StageMentioning("Register as an Initiate"))
            return CompleteAndSet(20, Story.StageMentioning("Listen to the Initiate"));
        if (stage == Story.StageMentioning("Request Assignment"))
            return CompleteAndSet(40, Story.StageMentioning("Meet your Mentor"));
        if (stage == Story.StageMentioning("Report to Cryptos", "w/ Raiders"))
            return CompleteAndSet(80, Story.StageMentioning("Authorize your own Promotion"));
        if (stage == Story.StageMentioning("Authorize your own Promotion"))
            return CompleteAndSet(85, Story.StageMentioning("Claim your Promotion"));
        return stage == Story.StageMentioning("Claim your Promotion") && CompleteAndSet(90, Story.StageMentioning("Complete"));
    }

    /// <summary>
    /// Always returns true. Outside stages 50 to 60, or while an item is still missing, nothing
    /// changes. Otherwise the three "Took" stages are marked, 50 is completed, and the finish is
    /// tried at once in case the holotape was already heard.
    /// </summary>
    bool CheckMentorItems()
    {
        if (Story.CurrentStage < 50 || Story.CurrentStage > 60 || !HasMentorItems())
            return true;
        MarkStage("Took Raider's Note");
        MarkStage("Took Mentor's Holotape");
        MarkStage("Took Mentor's Login");
        CompleteAndSet(50, Story.StageMentioning("Learn your Mentor's Mission"));
        TryFinishMentorMission();
        return true;
    }
}
