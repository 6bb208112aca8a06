/*
 * Counts gold pickups toward a fixed total of 1000, records how the player splits the gold, and
 * pays out bullion. The owning player activating aliases 117–125 sets stages 471–479 and picking
 * up the gold stack sets 481, each worth 100. Reaching 1000 sets stage 500. After that, one of
 * choice stages 81–83 adjusts actor values and reputation, and then stage 85 removes the gold and
 * credits bullion. CanClaim gates every stage entry, and RefreshGold recomputes the count on start
 * and on collection stages.
 */
using System;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;

/// <summary>W05_MQA Johnny's game plan: split the stolen gold with the player.</summary>
public sealed class W05_MQA_206P : StoryTellerQuestBase
{
    internal const uint GoldBar = 0x553AD2;
    internal const uint GoldStack = 0x5A5DD3;
    internal const uint Bullion = 0x55C1C8;
    internal override bool GrantsOwnRewards => true;
    /// <summary>
    /// Ten stages count, 481 plus 471–479, at 100 each, so all ten give 1000; for example 471, 472
    /// and 481 done gives 300.
    /// </summary>
    internal static int Collected(Func<ushort, bool> done)
    {
        var count = done(481) ? 100 : 0;
        for (ushort stage = 471; stage <= 479; stage++)
            if (done(stage)) count += 100;
        return count;
    }
    /// <summary>
    /// Returns the first done stage among 81, 82 and 83 in that order, or 0 when no choice exists.
    /// </summary>
    internal static ushort Choice(Func<ushort, bool> done) => done(81) ? (ushort)81 : done(82) ? (ushort)82 : done(83) ? (ushort)83 : (ushort)0;
    /// <summary>
    /// Collection stages need 450 done, themselves not yet done, and no payout (85). Choice stages
    /// need 500 and no earlier choice. Stage 85 needs a choice and is one-shot, and 500 needs the
    /// full 1000. Any other stage is allowed.
    /// </summary>
    internal static bool CanClaim(ushort stage, Func<ushort, bool> done) =>
        stage is >= 471 and <= 479 or 481 ? done(450) && !done(stage) && !done(85) :
        stage is 81 or 82 or 83 ? done(500) && Choice(done) == 0 && !done(85) :
        stage == 85 ? Choice(done) != 0 && !done(85) : stage != 500 || Collected(done) == 1000;

    public override void Init(StoryManagerEventData data)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.WhoseBaseIsThisAnyway;
        base.Init(data);
    }
    internal override bool CanEnterStoryStage(ushort stage) => CanClaim(stage, Story.HasStage);
    internal override void OnStoryStarted()
    {
        RefreshGold();
        // Covers a story that starts with a choice stage already recorded but no payout stage, so
        // the payout is not lost.
        if (Choice(Story.HasStage) != 0 && !Story.HasStage(85)) Story.SetStage(85, true);
    }
    /// <summary>
    /// An owner of 0 never matches, so an unowned story ignores every activation.
    /// </summary>
    internal static bool OwnsGoldActivation(uint owner, uint causer) => owner != 0 && owner == causer;

    internal override bool HandleStoryAliasEvent(uint alias, string kind, uint actor, uint target)
    {
        if (kind != "activated") return false;
        if (alias is < 117 or > 125)
        {
            return false;
        }
        // Aliases map to stages in order, for example alias 120 sets stage 474. The event is still
        // consumed when someone other than the owner activates.
        if (OwnsGoldActivation(Story.OwningPlayer, actor)) Story.SetStage((ushort)(471 + alias - 117), true);
        return true;
    }
    internal override void OnStoryStage(ushort stage)
    {
        // Stages 450 and 460 also refresh, and from 460 the refresh restocks the gold stack.
        if (stage is >= 471 and <= 479 or 481 or 450 or 460) RefreshGold();
        if (stage is 81 or 82 or 83)
        {
            SetValue(0x5A2C5C, 1f);
            // The value at 0x40BE06 decides which of the two form pairs gets the main share and
            // which gets the other share.
            var kingsGold = Value(0x40BE06) == 1f;
            var researcherGold = kingsGold ? 0x55C5BF : 0x55C5C0u;
            var otherGold = kingsGold ? 0x55C5C0u : 0x55C5BF;
            // Stores the choice index stage − 80, which is 1, 2 or 3.
            SetValue(kingsGold ? 0x5833AFu : 0x5833B0u, stage - 80);
            SetValue(researcherGold, Value(researcherGold) + Global(stage switch
            {
                82 => "Rep_Mod_206_Gold_SingleFaction",
                81 => "Rep_Mod_206_Gold_KeepMyself",
                _ => "Rep_Mod_206_Gold_SplitMyFaction",
            }));
            // Only the split choice (83) also credits the other form and writes 3 to the remaining
            // value.
            if (stage == 83)
            {
                SetValue(otherGold, Value(otherGold) + Global("Rep_Mod_206_Gold_SplitOtherFaction"));
                SetValue(kingsGold ? 0x5833B0u : 0x5833AFu, 3f);
            }
            // CanClaim allows 85 here because a choice now exists.
            Story.SetStage(85, true);
        }
        if (stage == 85)
        {
            // The first present stage among 5210, 5205 and 5250 picks the global, and the base
            // global is used otherwise.
            var percent = (int)Global(Story.HasStage(5210) ? "W05_MQA_206P_PlayerCutJohnnyTakesMost"
                : Story.HasStage(5205) ? "W05_MQA_206P_PlayerCutJohnnyTakesHalf"
                : Story.HasStage(5250) ? "W05_MQA_206P_PlayerCutJohnnyGivesSome" : "W05_MQA_206P_PlayerCutBase");
            // Keeping the gold (81) adds GoldToRemove, with 500 as default; for example percent
            // 200 gives 700. A negative sum is clamped to 0 before the uint cast.
            var caps = (uint)Math.Max(0, percent + (Story.HasStage(81) ? Story.BoundInt("GoldToRemove", 500) : 0));
            Story.World.Inventories.RemoveSome(Story.OwningPlayer, GoldBar, 1000, false);
            Story.World.Inventories.RemoveSome(Story.OwningPlayer, GoldStack, 1, false);
            Story.World.Inventories.AddCurrency(Story.OwningPlayer, Bullion, caps);
            // The reward notice lists no items, only the bullion amount.
            Story.SendRewardItems([], [new() { currencyID = Bullion, currencyAmount = caps }]);
        }
    }
    internal override bool HandleStoryItemPickedUp(World.Classes.Actor player, uint itemRefId, uint item)
    {
        // A null player yields a null id, which never equals the owner, so the pickup is ignored.
        if (player?.EntityId != Story.OwningPlayer || item != GoldStack) return false;
        if (!Story.HasStage(481)) Story.SetStage(481, true);
        return true;
    }
    private void RefreshGold()
    {
        var count = Collected(Story.HasStage);
        // The flag is 1 once stage 500 exists or the count is full.
        SetValue(0x5B7618, Story.HasStage(500) || count == 1000 ? 1 : 0);
        Story.SetTextVariable(0, count);
        Story.SetTextVariable(1, 1000);
        // Between stage 460 and the pickup (481), every refresh puts the stack back into alias
        // 47's container, scoped to the owner. An unresolved id of 0 is skipped.
        if (Story.HasStage(460) && !Story.HasStage(481))
        {
            Story.TryFillAliasFromPlan(47);
            var table = Story.GetAliasEntityId(47);
            if (table != 0) Story.World.Inventories.AddOwnerScopedContainerItem(table, Story.OwnerActor, GoldStack, 1);
        }
        if (count == 1000 && !Story.HasStage(500)) Story.SetStage(500, true);
    }
    /// <summary>
    /// A missing global reads as 0.
    /// </summary>
    private float Global(string name) => Story.World.DataService.Get<GLOB>(Story.BoundForm(name))?.Fltv ?? 0;
    private float Value(uint form) { Story.OwnerActor.TryGetDisplayValue(form, out var v); return v; }
    /// <summary>
    /// Passes the value both as a float and truncated to short, and flags it whenever the value is
    /// nonzero.
    /// </summary>
    private void SetValue(uint form, float value) => Story.OwnerActor.SetActorValue(form, value, value != 0, 0, 0, 0, (short)value);
}
