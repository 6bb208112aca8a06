/*
 * Runs one player's Crane quest. Stage changes go through OnStoryStage for side effects and
 * through ApplyStoryStageObjectives for objective display. Alias events that pass
 * WatchesStoryAliasEvent reach HandleStoryAliasEvent, which advances stages. Two per-instance
 * enable groups, Crane and Radicals, follow from the reached stages and are reapplied on start and
 * whenever the owner's location changes; a static helper turns them off in an instance before any
 * story exists. Reaching stage 9000 pays the experience and currency from that stage's completion
 * log entry, once.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class W05_MQ_004P_Crane : StoryTellerQuestBase
{
    /// <summary>
    /// Raw marker references used only by ApplyWaywardInstanceDefaults, which runs without a story
    /// and so cannot resolve the marker aliases through the plan.
    /// </summary>
    private const uint CraneEnableMarker = 5695514, RadicalsEnableMarker = 5695515;
    /// <summary>
    /// Set only once a completion log entry is found, so a repeated stage 9000 does not pay twice,
    /// while a call that finds no entry leaves a later call free to try.
    /// </summary>
    private bool rewardsGranted;
    /// <summary>
    /// Location id where the Crane enable group was last applied successfully; Tick retries each
    /// frame until SetEnableGroup succeeds for the current location, then waits for the next move.
    /// </summary>
    private uint restoredLocation;

    internal override bool GrantsOwnRewards => true;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.W05_MQ_004P_Crane;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        FillOwner();
        Fill("Duchess");
        Fill("Sol");
        Fill("Mort");
        Fill("StartUpSceneTrigger");
        Fill("CraneRoomTrigger");
        Fill("SolUpstairsTrigger");
        Fill("Crane");
        // Reapplies both enable groups from the reached stages, so a resumed story restores
        // markers that its earlier stages switched.
        RestoreEnableState();
    }

    public override void Tick(float deltaTime)
    {
        if (Story?.Active != true || Story.OwnerActor == null) return;
        // Only a true result records the location, so a failed apply (owner not placed yet, marker
        // unresolved) is retried on later ticks.
        if (restoredLocation != Story.OwnerActor.LocationId && RestoreEnableState())
            restoredLocation = Story.OwnerActor.LocationId;
    }

    // The world can instantiate a Gauley cell before the story tick state sees
    // the player. If Crane has not been started for this actor, hold Wayward off.
    internal static void ApplyWaywardInstanceDefaults(WorldStateService world, Actor owner, uint instanceBlock)
    {
        // Does nothing when there is no owner or the owner already has an active Crane story; in
        // that case Tick and the stage handlers own the groups.
        if (owner == null || world.StoryTellers.Get(owner.EntityId, FormIndexLists.Quests.W05_MQ_004P_Crane)?.Active == true)
            return;
        world.CellManager.TrySetInstancedEnableGroup(instanceBlock, CraneEnableMarker, false);
        world.CellManager.TrySetInstancedEnableGroup(instanceBlock, RadicalsEnableMarker, false);
    }

    private bool RestoreEnableState()
    {
        // The Crane group is on from stage 100 until stage 700 is reached: with 100 and 300
        // reached it is true, and adding 700 makes it false. Radicals is on once 1155 is reached.
        // Only the Crane result is returned, and Tick keys its retry on it.
        bool craneLocation = SetEnableGroup("CraneEnableMarker", Story.HasStage(100) && !Story.HasStage(700));
        SetEnableGroup("RadicalsEnableMarker", Story.HasStage(1155));
        return craneLocation;
    }

    internal override bool ApplyStoryStageObjectives(ushort stage)
    {
        // Stages below 10 return false and change nothing; every other stage returns true even
        // when no case matches, and then an empty update list is sent.
        if (stage < 10) return false;
        var updates = new List<(short objective, QuestObjectiveState state, QuestObjectiveInstanceEvent notify)>();
        // Queues a completion only for objectives the quest defines and that are not already
        // completed, so repeating a stage adds nothing new.
        void Complete(short objective)
        {
            if (Story.DefinesObjective(objective) && !Story.ObjectiveState(objective).HasFlag(QuestObjectiveState.Completed))
                updates.Add((objective, QuestObjectiveState.Displayed | QuestObjectiveState.Completed, QuestObjectiveInstanceEvent.Updated));
        }
        // Queues a display when the objective is hidden or already completed, so a completed
        // objective is shown again as open; one that is already displayed and open is skipped.
        void Display(short objective)
        {
            if (!Story.DefinesObjective(objective)) return;
            var state = Story.ObjectiveState(objective);
            if (!state.HasFlag(QuestObjectiveState.Displayed) || state.HasFlag(QuestObjectiveState.Completed))
                updates.Add((objective, QuestObjectiveState.Displayed, QuestObjectiveInstanceEvent.Displayed));
        }
        // Each stage group opens one objective and closes earlier ones. Stage 110 completes 100
        // and displays 110; stage 1250 completes 1200 and 1230, then shows 1100 again. Updates are
        // collected first and sent in one SetObjectives call.
        switch (stage)
        {
            case 10: case 100: case 102: case 103: case 105: case 106: case 108: case 109:
                Display(100); break;
            case 110:
                Complete(100); Display(110); break;
            case 111: case 112: case 115: case 120: case 125: case 130: case 140:
            case 145: case 155: case 156: case 200: case 210:
                Complete(110); Display(111); break;
            case 300: case 301: case 310:
                Complete(111); Display(300); break;
            case 398: case 399: case 401:
                Complete(110); Complete(111); Complete(300); Display(399); break;
            case 400: case 405: case 495:
                Complete(300); break;
            case 500: case 600: case 650:
                Complete(111); Complete(300); Complete(399); Display(500); break;
            case 700: case 701: case 702: case 703: case 704: case 705: case 710: case 775:
                Complete(500); Display(700); break;
            case 750:
                Display(700); Display(750); break;
            case 760:
                Complete(750); Display(700); Display(760); break;
            case 765:
                Complete(750); Complete(760); Display(700); break;
            case 800: case 820: case 830:
                Complete(700); Complete(750); Complete(760); Display(800); break;
            case 1000: case 1010:
                Complete(800); Display(1000); break;
            case 1100: case 1105: case 1110: case 1120: case 1130: case 1150:
            case 1155: case 1170: case 1180:
                Complete(1000); Display(1100); break;
            case 1200: case 1210: case 1220: case 1221: case 1225:
                Complete(1100); Display(1200); break;
            case 1230: case 1235: case 1240: case 1242: case 1243: case 1244: case 1245:
                Complete(1200); Display(1230); break;
            case 1250: case 1260: case 1261: case 1265: case 1300: case 1360: case 8999:
                Complete(1200); Complete(1230); Display(1100); break;
            case 9000: case 10000:
                // Closes whatever objectives are still shown, whichever path the player took.
                foreach (short objective in Story.ActiveDisplayedObjectives()) Complete(objective);
                break;
        }
        Story.SetObjectives(updates);
        return true;
    }

    internal override void OnStoryStage(ushort stage)
    {
        switch (stage)
        {
            // Stage 10 advances straight to 100 when that stage exists, so the setup in case 100
            // runs.
            case 10: if (Story.DefinesStage(100)) Story.SetStage(100, true); break;
            case 100: SetEnableGroup("CraneEnableMarker", true); Fill("Duchess"); Fill("Sol"); Fill("Crane"); break;
            case 103: Story.TryQueueAuthoredScene("0100_WalkUpstairsScene", 110); break;
            case 110: Fill("Crane"); break;
            case 200: if (Story.DefinesStage(500)) Story.SetStage(500, true); break;
            case 301: Story.TryQueueAuthoredScene("0100c_SolKillsCrane", 310); break;
            case 399: Story.TryQueueAuthoredScene("0399_PlayerKilledCraneEarly", 401); break;
            // Skipped when Crane was killed early (399); that path reaches 500 through 401
            // instead.
            case 400: if (!Story.HasStage(399)) Story.TryQueueAuthoredScene("0400_MomentOfSilenceScene", 495); break;
            case 495: if (Story.DefinesStage(500)) Story.SetStage(500, true); break;
            case 500:
                // Checks the inventory right away, so items held before this stage still lead to
                // 700 without a new pickup event.
                Fill("MapSpawnMarker"); Fill("Map"); Fill("Keycard"); CheckCraneItems(); break;
            case 600: case 650: CheckCraneItems(); break;
            case 700:
                // Turns the group off now; RestoreEnableState agrees, since it keeps the group off
                // once 700 is reached.
                SetEnableGroup("CraneEnableMarker", false);
                FillGauleyCacheAliases();
                Story.TryQueueAuthoredScene("0600_TheTreasureScene", 703);
                break;
            case 800: Fill("RegistrationTerminal"); Fill("AccessSign"); Fill("Obj800Marker"); break;
            case 1000: Fill("TokenSpawnPoint"); Fill("Token"); Fill("Dispensers"); break;
            case 1010: Fill("Dispensers"); break;
            case 1100: Fill("Duchess"); Fill("LightUpDistanceMarker"); Fill("WaywardPowerUpMarkers"); break;
            case 1105: SetEnableGroup("WaywardPowerUpMarkers", true); break;
            // ResolveRoperArrival either brings in the Radicals or moves on toward 1300.
            case 1150: ResolveRoperArrival(); break;
            case 1200: Story.TryQueueAuthoredScene("1200_RoperScene", 0); break;
            case 1221: case 1230: FillRadicalAliases(); break;
            // Both stages continue to 1300 after a short timer, not inside this handler.
            case 1250: case 1260: AdvanceSoon(1300); break;
            case 1265: GiveCreatedAliasItem("RadicalMask"); AdvanceSoon(1300); break;
            case 1300:
                Fill("Duchess"); Story.TryQueueAuthoredScene("1300_DuchessAttractScene", 0); break;
            // Stage 8999, reached from the angry wrapup scene, forwards to 9000, so both wrapups
            // pay rewards.
            case 8999: if (Story.DefinesStage(9000)) Story.SetStage(9000, true); break;
            case 9000: GrantCompletionRewards(); break;
        }
    }

    /// <summary>
    /// Filters which alias events reach HandleStoryAliasEvent: hits on Crane or Sol, pickups of
    /// Map, Keycard or Token, and activation, terminal or keypad use of the listed objects.
    /// </summary>
    internal override bool WatchesStoryAliasEvent(uint aliasId, string kind) =>
        kind == "hit" && (aliasId == Alias("Crane") || aliasId == Alias("Sol")) ||
        kind == "pickedup" && (aliasId == Alias("Map") || aliasId == Alias("Keycard") || aliasId == Alias("Token")) ||
        (kind is "activated" or "terminal" or "keypad") &&
        (aliasId == Alias("Duchess") || aliasId == Alias("Crane") || aliasId == Alias("RegistrationTerminal") ||
         aliasId == Alias("CacheCardSwipe") || aliasId == Alias("CacheDoor") || aliasId == Alias("Dispensers"));

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        // Events caused by another player are ignored; an actor id of 0 still passes.
        if (actorEntityId != 0 && actorEntityId != Story.OwningPlayer) return false;
        // The Duchess scene depends on the stage; at any other stage the event falls through the
        // later checks and ends false.
        if (aliasId == Alias("Duchess") && kind == "activated")
        {
            if (Story.CurrentStage == 100) return Story.TryQueueAuthoredScene("0100_WalkUpstairsScene", 110);
            if (Story.CurrentStage == 401) return Story.TryQueueAuthoredScene("0399a_ConfrontPlayer", 500);
            if (Story.CurrentStage is >= 1100 and < 1200) return Story.TryQueueAuthoredScene("1100_WrapUpScene", 0);
            // From 1300 on, the bound actor value decides the ending: any value above 0 queues the
            // angry wrapup toward 8999, otherwise the good wrapup toward 9000.
            if (Story.CurrentStage is >= 1300 and < 9000)
                return ActorValue("W05_MQ_004P_Crane_BadEnding") > 0f
                    ? Story.TryQueueAuthoredScene("1300b_DuchessAngryWrapup", 8999)
                    : Story.TryQueueAuthoredScene("1399_DuchessFinalWraupGood", 9000);
        }
        // Activating Crane between 108 and 199 first jumps to 111 if the story is still below it,
        // then plays the start scene, which names no follow-up stage.
        if (aliasId == Alias("Crane") && kind == "activated" && Story.CurrentStage is >= 108 and < 200)
        {
            if (Story.CurrentStage < 111 && Story.DefinesStage(111)) Story.SetStage(111, true);
            Story.TryQueueAuthoredScene("0100a_StartScene");
            return true;
        }
        // Hitting Crane before stage 300 sets both 398 and 399; the handler for 399 queues its
        // scene toward 401.
        if (aliasId == Alias("Crane") && kind == "hit" && Story.CurrentStage < 300)
        {
            if (Story.DefinesStage(398)) Story.SetStage(398, true);
            if (Story.DefinesStage(399)) Story.SetStage(399, true);
            return true;
        }
        if (aliasId == Alias("Sol") && kind == "hit" && Story.CurrentStage is >= 1221 and < 1225)
            return SetStage(1225);
        // Either pickup triggers the combined check, which advances only when both items are held.
        if (aliasId is var item && (item == Alias("Map") || item == Alias("Keycard")) &&
            kind == "pickedup")
        {
            CheckCraneItems();
            return true;
        }
        if (aliasId == Alias("CacheDoor") && kind == "activated" && Story.CurrentStage is >= 700 and < 800)
            return SetStage(800);
        if (aliasId == Alias("RegistrationTerminal") && kind is "activated" or "terminal" &&
            Story.CurrentStage is >= 800 and < 820)
            return SetStage(820);
        if (aliasId == Alias("CacheCardSwipe") && kind is "activated" or "keypad" &&
            Story.CurrentStage is >= 820 and < 1000)
            return SetStage(1000);
        // Handles dispensers from 1010 until 1100. It returns false when stage 1100 is not defined.
        return aliasId == Alias("Dispensers") && kind == "activated" && Story.CurrentStage is >= 1010 and < 1100 && SetStage(1100);
    }

    /// <summary>
    /// Fills the cache-area aliases used between stages 700 and 1000: cage, keypad, card swipe,
    /// doors, note and markers.
    /// </summary>
    private void FillGauleyCacheAliases()
    {
        foreach (string alias in new[]
        {
            "GauleyStage700Obj", "CageDoor", "CageKeypad", "Stage775Trigger",
            "CacheCardSwipe", "CardDoor", "CacheDoor", "CodeNote", "KeypadTrigger",
            "Obj700Marker", "GauleyMineRearMarker"
        }) Fill(alias);
    }

    private void ResolveRoperArrival()
    {
        // When the bound value is 0 or unbound, the Radicals are skipped and the quest moves on
        // toward 1300.
        if (ActorValue("W05_MQ_002P_Radical_RoperJackyEnabled") <= 0f)
        {
            AdvanceSoon(1300);
            return;
        }
        SetEnableGroup("RadicalsEnableMarker", true);
        FillRadicalAliases();
        Fill("RadicalExitTrigger");
        Fill("RadicalsExitMarker");
        // Reaching 1155 also makes RestoreEnableState keep the Radicals group on after the owner
        // moves.
        if (Story.DefinesStage(1155)) Story.SetStage(1155, true);
    }

    private void FillRadicalAliases()
    {
        foreach (string alias in new[]
            { "Roper", "Jacky", "Radicals", "SolKiller", "MortGuard", "DuchessGuard", "RadicalsTravelToExit" })
            Fill(alias);
    }

    private void CheckCraneItems()
    {
        // Stops once stage 700 is reached, so a later pickup cannot set 700 again.
        if (!Story.Active || Story.CurrentStage >= 700 || Story.OwnerActor == null) return;
        uint map = CreatedForm("Map"), keycard = CreatedForm("Keycard");
        // Both items need a create-object form in the plan; a 0 for either means the check cannot
        // run.
        if (map == 0 || keycard == 0) return;
        bool hasMap = Story.OwnerActor.Inventory.GetItem(map)?.Count > 0;
        bool hasKeycard = Story.OwnerActor.Inventory.GetItem(keycard)?.Count > 0;
        if (hasMap && hasKeycard) Story.SetStage(700, true);
    }

    private void GiveCreatedAliasItem(string aliasName)
    {
        uint form = CreatedForm(aliasName);
        // Gives one copy of the created item, and only when the owner holds none, so repeated
        // stages do not stack copies.
        if (form != 0 && Story.OwnerActor != null && (Story.OwnerActor.Inventory.GetItem(form)?.Count ?? 0) == 0)
            Story.World.Inventories.AddItem(Story.OwningPlayer, form, 1, unchecked(-2), true,
                ItemTransferReason.QuestGiveItemToPlayer, false, false, null, false, true);
    }

    private void FillOwner()
    {
        uint owner = Alias("owningPlayer");
        // An alias id of uint.MaxValue means the name is not in the plan; such names are skipped
        // here and in the helpers below.
        if (owner != uint.MaxValue && Story.OwnerActor != null) Story.FillAlias(owner, Story.OwnerActor.EntityId);
    }
    private void Fill(string name) { uint alias = Alias(name); if (alias != uint.MaxValue) Story.TryFillAliasFromPlan(alias); }
    private bool SetEnableGroup(string aliasName, bool enabled)
    {
        uint alias = Alias(aliasName); if (alias == uint.MaxValue || Story.OwnerActor == null) return false;
        // Prefers the alias's forced reference as the marker; otherwise it fills the alias and
        // uses the resolved entity's original form id. The group is set in the instance keyed by
        // the owner's current location. The result is false when the alias, owner or marker is
        // missing or the cell call fails.
        uint marker = Story.Plan.RefAliasDef(alias)?.ForcedReference ?? 0;
        if (marker == 0) { Story.TryFillAliasFromPlan(alias); marker = Story.ResolveEntity(Story.GetAliasEntityId(alias))?.originalFormID ?? 0; }
        return marker != 0 && Story.World.CellManager.TrySetInstancedEnableGroup(Story.OwnerActor.LocationId, marker, enabled);
    }
    private uint Alias(string name) => Story.AliasNamed(name);
    /// <summary>
    /// Returns 0 when the alias is unknown or its definition creates no object.
    /// </summary>
    private uint CreatedForm(string aliasName)
    {
        uint alias = Alias(aliasName); return alias == uint.MaxValue ? 0 : Story.Plan.RefAliasDef(alias)?.CreateObject ?? 0;
    }
    private bool SetStage(ushort stage)
    {
        // Returns whether the stage was set, so event handlers report false for stages the quest
        // lacks.
        if (!Story.DefinesStage(stage)) return false; Story.SetStage(stage, true); return true;
    }
    private void AdvanceSoon(ushort stage)
    {
        if (!Story.DefinesStage(stage)) return;
        // Sets the stage 0.25 seconds later after checking that the story is still active and
        // below it, so several callers scheduling 1300 advance it once.
        Story.World.TimerService.CreateTimer(0.25, _ =>
        {
            if (Story.Active && Story.CurrentStage < stage) Story.SetStage(stage, true);
        });
    }
    private float ActorValue(string binding)
    {
        // Reads an actor value through a form bound by name. An unbound form, a missing owner or
        // an unknown value type all read as 0, and a true bool reads as 1.
        uint form = Story.BoundForm(binding);
        return form == 0 ? 0f : Story.OwnerActor?.GetActorValue(form) switch
        {
            FloatActorValue value => value.Value,
            ShortActorValue value => value.Value,
            BoolActorValue value => value.Value ? 1f : 0f,
            _ => 0f
        };
    }

    private void GrantCompletionRewards()
    {
        // Needs the owner's session for XP and caps, and returns before marking rewards as
        // granted, so a later 9000 call can retry.
        if (rewardsGranted || Story.OwnerActor?.Session == null) return;
        // The first completion log entry of stage 9000 supplies the reward amounts.
        QuestLogEntry? entry = Story.Definition.Stages.FirstOrDefault(stage => stage.StageIndex == 9000)?
            .LogEntries.FirstOrDefault(entry => entry.StageFlags.HasFlag(QuestLogEntryFlags.Complete));
        if (entry == null) return;
        rewardsGranted = true;
        // XP is capped at 30000 and currency at 16383; currency has no literal, so without a
        // global it is 0 and nothing is paid.
        uint xp = ResolveAmount(entry.XpAmountGlobal, entry.XpAmount, 30_000);
        uint currency = entry.RewardCurrency ?? 0, currencyAmount = ResolveAmount(entry.CurrencyAmountGlobal, null, 16_383);
        var caps = new List<CurrencyItem>();
        if (xp > 0) Story.World.Progression.ApplyXP(Story.OwnerActor.Session, (int)xp, XPSource.Quest);
        if (currency != 0 && currencyAmount > 0)
        {
            // Currency 15 is paid through ModifyCaps on the owner's inventory, after making sure
            // the player's currency list has an entry for it; other currencies go through
            // AddCurrency.
            if (currency == 15)
            {
                if (!Story.World.Inventories.GetCurrencies(Story.OwningPlayer, true).ContainsKey(currency))
                    Story.World.Inventories.AddCurrency(Story.OwningPlayer, currency, 0);
                Story.OwnerActor.Inventory.ModifyCaps(Story.OwnerActor.Session, (int)currencyAmount);
            }
            else Story.World.Inventories.AddCurrency(Story.OwningPlayer, currency, currencyAmount);
            caps.Add(new CurrencyItem { currencyID = currency, currencyAmount = currencyAmount });
        }
        // Reports the paid amounts with an empty item list.
        Story.SendRewardItems(new List<RewardItem>(), caps, xp);
    }

    private uint ResolveAmount(uint? globalForm, float? literal, int maximum)
    {
        // A nonzero global's float value replaces the literal, and a missing record keeps the
        // literal. The result is rounded half to even by MathF.Round and then clamped: a literal
        // of 1234.6 gives 1235, a global of 50000 with a maximum of 30000 gives 30000, and a
        // negative value gives 0.
        float value = literal ?? 0;
        if (globalForm is { } formID && formID != 0)
            value = Story.World.DataService.Get<GLOB>(formID)?.Fltv ?? value;
        return (uint)Math.Clamp(MathF.Round(value), 0, maximum);
    }
}
