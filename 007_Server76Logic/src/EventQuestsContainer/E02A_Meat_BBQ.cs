/*
 * Runs a timed community cook event: a preparation countdown, then a cook phase in which a shared
 * percentage meter rises or falls each second and from player actions, ending in success or
 * failure. Tick turns elapsed time into whole-second steps that advance the MeatCookState, add
 * hazards, respawn critters and publish stages. HandleActivation applies player interactions to
 * the same state. InitializeSite (run once, on the first storyteller join) and BeginCook (run
 * once, when cooking begins) can come in either order, and whichever runs second spawns the
 * activity objects. Finish and Dispose both run Cleanup, which undoes world changes and removes
 * the event-only items from players.
 */
using System.Numerics;

using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using ScriptStruct = Server76.Logic.ESM.SubSignatures.VMAD.ScriptStruct;
using VmadPropertyStruct = Server76.Logic.ESM.SubSignatures.VMAD.VmadPropertyStruct;
using WorldSpaceSignature = Server76.Common.Common.WorldSpaceSignature;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer;

/// <summary>
/// E02A — Community Meat BBQ public event.  After a preparation timer the cook
/// starts; players raise the meter by using camp furniture, donating items and
/// grilling prime meat, while fires, leftovers and droppings lower it.
/// </summary>
public class E02A_Meat_BBQ : GenericPublicEventQuest
{
    private const uint Greens = 5584176, Chunks = 5581449, Grill = 5551105;
    private const uint FeedPile = 5563163, Woodpile = 5581450, SnackCart = 5581451, Cooler = 5584479, EnableParent = 5546955;

    /// <summary>
    /// Maps a collection alias id to the marker references found near the cook position; filled
    /// once in InitializeSite and read through Members.
    /// </summary>
    private readonly Dictionary<uint, List<uint>> collections = [];
    private readonly HashSet<uint> activeFires = [];
    private readonly HashSet<uint> leftovers = [];
    private readonly HashSet<uint> poo = [];
    private readonly HashSet<uint> greens = [];
    private readonly HashSet<uint> spawned = [];
    /// <summary>
    /// Entity id of each spawned critter mapped to the cook-elapsed second when it should be
    /// respawned; positive infinity means it is still alive.
    /// </summary>
    private readonly Dictionary<uint, float> critters = [];
    /// <summary>
    /// Per actor and per activated reference, the cook-elapsed second at which that actor may use
    /// that reference again.
    /// </summary>
    private readonly Dictionary<(uint Actor, uint Reference), float> cooldowns = [];
    /// <summary>
    /// How many prime meat deposits each actor has made, capped at 3 by DepositPrimeMeat.
    /// </summary>
    private readonly Dictionary<uint, int> primeContributions = [];
    /// <summary>
    /// Stage numbers already published, so each stage is sent only once even when its condition
    /// holds on many ticks.
    /// </summary>
    private readonly HashSet<ushort> stages = [];
    private MeatCookState cook;
    private QUST? personalQuest;
    private GQ_SuperMutantMerchant? merchant;
    private QuestRespawnRule? respawnRule;
    /// <summary>
    /// Holds the leftover fraction of a second between ticks, so the cook state only ever advances
    /// in one-second steps.
    /// </summary>
    private float pendingSeconds;
    private bool initialized, activityStarted, ended;

    protected override FormIndexLists.Quests GenericQuestIndex => FormIndexLists.Quests.GQ_E02A_Meat_BBQ;
    protected override uint GenericQuestFormId => 0x54B3FA;
    protected override bool ExternallyDriven => true;
    protected override IReadOnlyCollection<short> OpeningObjectives => [];

    private static readonly Vector3 GrahmCookPos = new(-117019.234f, 87489.88f, 12349.19f);
    private static readonly Vector3 ChallyCookPos = new(-117080.016f, 86118.96f, 12410.143f);

    protected override void ConfigurePublicEvent()
    {
        ApplyDefaultEventQuestRadii();
        // Prefers the raw ESM record and falls back to the data service when there is no ESM or
        // the lookup yields null.
        personalQuest = worldState.ESM?.GetRawTyped<QUST>(0x54B3FB, "QUST") ?? worldState.DataService.Get<QUST>(0x54B3FB);
        // Timings come from two global values (fallbacks 120 and 480 seconds) and the starting
        // percentage from the master script's StartPercentage property (fallback 30).
        cook = new MeatCookState(Global(0x553E07, 120), Global(0x54B3FC, 480), Number(Script("masterscript"), "StartPercentage", 30));
        currentObjective.Add(5);
        worldState.CellManager.SetWorldReferenceEnabled(EnableParent, true);
        // The merchant is only moved when its private quest is already active; it is kept so
        // Cleanup can send it back to wandering.
        if (QuestService.ActivePrivateQuests.TryGetValue(0x16AECD, out QuestBase? questBase) && questBase is GQ_SuperMutantMerchant merchant)
        {
            this.merchant = merchant;
            merchant.SendToMeatCook(GrahmCookPos, new Vector3(0, 0, -MathF.PI), ChallyCookPos, Vector3.Zero);
        }
    }

    protected override void OnPublicEventStarted()
    {
        RecordStage(100);
        SharedStory.RefreshHud(100, RemainingMs());
        SharedStory.ObjectiveBatch([4, 1], [5, 5], [1, 1], 0, true, RemainingMs(), 255, false);
    }

    protected override void OnStoryTellerJoined(StoryTeller.StoryTeller storyteller)
    {
        (uint AliasId, FormIndexLists.NPCs NpcBase)[] actors = [(138, FormIndexLists.NPCs.E02A_RRM_SuperMutantMeatCookSM), (122, FormIndexLists.NPCs.MQ102_ChallyMeatheart_SM)];
        foreach (var pair in actors)
        {
            // Takes the first living, non-deleted actor of each base type; if none exists, that
            // alias simply stays unfilled.
            Actor? actor = worldState.ActorManager.GetActors(value => value.baseNPCType == pair.NpcBase && !value.Deleted).FirstOrDefault();
            if (actor != null)
            {
                SharedStory.FillAlias(pair.AliasId, actor.EntityId);
            }
        }
        // Only aliases the storyteller's plan could fill are copied to the shared story.
        foreach (uint alias in new uint[] { 115, 126, 131 }.Where(storyteller.TryFillAliasFromPlan))
        {
            SharedStory.FillAlias(alias, storyteller.GetAliasEntityId(alias));
        }
        if (!initialized)
        {
            InitializeSite(storyteller);
        }
        // Replays objective state so a late joiner sees the same completed and current objectives
        // as the existing participants.
        foreach (short objective in completedObjective)
        {
            storyteller.SetObjectiveBatch([2], [objective], [2], 0, false);
        }
        foreach (short objective in currentObjective)
        {
            storyteller.SetObjectiveBatch([4, 1], [objective, objective], [1, 1], 0, objective == 5, RemainingMs(), Meter());
        }
        storyteller.RefreshHud(SharedStory.CurrentStage, RemainingMs());
    }

    /// <summary>
    /// Runs once per event and builds every alias collection that later logic reads through
    /// Members.
    /// </summary>
    private void InitializeSite(StoryTeller.StoryTeller storyteller)
    {
        initialized = true;
        uint location = worldState.ESM?.ResolveLocationId(0x54B402, 0) ?? 0;
        foreach (uint alias in new uint[] { 128, 130, 134, 135, 137 })
        {
            uint marker = storyteller.Plan.LocationMarkerRefTypeForAlias(alias);
            // With a resolved location only markers of that location are used; otherwise all
            // markers of the ref type are taken, and the distance filter below narrows them.
            IReadOnlyList<uint> exact = location != 0
                ? worldState.DataService.GetLocationRefTypeMarkers(location, [marker])
                : worldState.DataService.GetAllLocationRefTypeMarkers(marker);
            // Keeps each reference once and only if it lies within 4500 units of the cook; squared
            // distances are compared, so no square root is taken.
            collections[alias] = exact.Distinct()
                .Where(reference => worldState.DataService.Get<REFR>(reference)?.Position is float[] values
                    && Vector3.DistanceSquared(values.ToVector3(), GrahmCookPos) <= 4500f * 4500f)
                .ToList();
        }
        respawnRule = storyteller.Plan.RespawnRules.FirstOrDefault();
        // All fire references start disabled; AddHazards turns them on one at a time during the
        // cook.
        foreach (uint reference in Members(135)) Enable(reference, false);
        // A random 15 of the leftover markers are shown and tracked; fewer are used if the
        // collection is smaller.
        foreach (uint reference in Members(134).OrderBy(_ => Random.Shared.Next()).Take(15))
        {
            leftovers.Add(reference);
            Enable(reference, true);
        }
        foreach (uint reference in new[] { Grill, FeedPile, Woodpile, SnackCart, Cooler }.Concat(Members(128)).Concat(Members(130)))
        {
            Enable(reference, true);
        }
        // Covers the case where cooking began before any storyteller joined, because BeginCook
        // skips spawning until the site is initialized.
        if (activityStarted)
        {
            SpawnActivityObjects();
        }
    }

    public override void Tick(float deltaTime)
    {
        if (!IsRunning || ended) return;
        base.Tick(deltaTime);
        // Non-finite or non-positive deltas are dropped so the accumulator cannot become NaN or
        // run backwards.
        if (!float.IsFinite(deltaTime) || deltaTime <= 0) return;
        pendingSeconds += deltaTime;
        // Several seconds can be processed in one tick; for example three ticks of 0.4 s give 1.2,
        // one step runs and 0.2 is carried over.
        while (pendingSeconds >= 1 && !ended)
        {
            pendingSeconds -= 1;
            // Player contributions only count once the activity has started; during preparation
            // the rate passed is zero.
            cook.Advance(1, activityStarted ? ContributionRate() : 0);
            if (cook.Cooking && !activityStarted) BeginCook();
            if (activityStarted && !cook.Finished)
            {
                int elapsed = (int)cook.CookElapsed;
                // Adds hazards at cook seconds 30, 60, 90 and so on, using the truncated elapsed
                // time.
                if (elapsed > 0 && elapsed % 30 == 0) AddHazards();
                RespawnCritters();
                // At half the duration (240 s with the 480 fallback) stage 200 is published once,
                // with a scene chosen by whether the meter is at 50% or above.
                if (cook.CookElapsed >= cook.DurationSeconds / 2 && stages.Add(200)) { PublishStage(200); QueueScene(cook.Percentage >= 50 ? "GoodScene" : "BadScene"); }
                // Stage 300 fires 60 seconds before the end, for example at 420 s of a 480 s cook.
                if (cook.CookElapsed >= cook.DurationSeconds - 60 && stages.Add(300)) { PublishStage(300); QueueScene("TimeRunningOutScene"); }
            }
            UpdateMeter();
            if (cook.Finished) Finish();
        }
    }

    /// <summary>
    /// Called once, on the first step in which the cook state reports cooking; replaces the opening
    /// objective 5 with objectives 10, 30, 40 and 50.
    /// </summary>
    private void BeginCook()
    {
        activityStarted = true;
        currentObjective.Remove(5);
        completedObjective.Add(5);
        SharedStory.CompleteObjective(5);
        RecordStage(150);
        foreach (short objective in new short[] { 10, 30, 40, 50 })
        {
            currentObjective.Add(objective);
            SharedStory.ObjectiveBatch([4, 1], [objective, objective], [1, 1], 0, false);
        }
        QueueScene("StartScene");
        // When the site is not yet initialized, InitializeSite spawns these objects later instead.
        if (initialized) SpawnActivityObjects();
    }

    private void SpawnActivityObjects()
    {
        // Spawns greens at up to 10 random markers; markers without a position are skipped.
        foreach (uint reference in Members(137).OrderBy(_ => Random.Shared.Next()).Take(10))
        {
            REFR? marker = worldState.DataService.Get<REFR>(reference);
            if (marker?.Position == null) continue;
            TesObject? green = SpawnObject(Greens, marker.Position.ToVector3(), WorldSpaceSignature.MISC);
            if (green != null) greens.Add(green.EntityId);
        }
        if (respawnRule != null) SpawnCritters(respawnRule.Count);
    }

    /// <summary>
    /// Spawned critters are tracked both in spawned, for removal at cleanup, and in critters, for
    /// respawning.
    /// </summary>
    private void SpawnCritters(int count)
    {
        if (respawnRule == null || ended || count <= 0) return;
        foreach (Actor actor in StoryTeller.EncounterWaveSpawner.SpawnExplicit(
            worldState, respawnRule.ActorBases, worldState.ObjectManager[qpRoot]?.Position ?? GrahmCookPos,
            WorldStateService.Appalachia, count, respawnRule.RadiusMin, respawnRule.RadiusMax))
        {
            spawned.Add(actor.EntityId);
            critters[actor.EntityId] = float.PositiveInfinity;
            worldState.Inventories.AddItem(actor.EntityId, Chunks, 1, -2, true, ItemTransferReason.QUEST_ITEM);
            // Death schedules a respawn 15 cook seconds later; after the event ends, deaths are
            // ignored.
            actor.OnDeath += dead => { if (!ended) critters[dead.EntityId] = cook.CookElapsed + 15; };
        }
    }

    /// <summary>
    /// Counts critters whose respawn time has passed and spawns that many replacements in one
    /// batch.
    /// </summary>
    private void RespawnCritters()
    {
        int missing = 0;
        foreach (KeyValuePair<uint, float> entry in critters.ToArray())
        {
            // A critter still marked alive that has vanished or been deleted is scheduled like a
            // dead one.
            if (float.IsPositiveInfinity(entry.Value) && (!worldState.ActorManager.TryGetActor(entry.Key, out Actor? actor) || actor.Deleted))
            {
                critters[entry.Key] = cook.CookElapsed + 15;
            }
            // This compares the value read before any update above, so an entry just rescheduled
            // waits for a later pass, and infinity never passes.
            if (entry.Value <= cook.CookElapsed)
            {
                critters.Remove(entry.Key);
                missing++;
            }
        }
        SpawnCritters(missing);
    }

    /// <summary>
    /// Builds the per-second meter change from furniture use and hazards; for example all 4 members
    /// of one collection in use gives 4 × 0.08 + 0.08 = 0.4, and 3 droppings then subtract 0.06.
    /// </summary>
    private float ContributionRate()
    {
        // Collects the furniture ids currently occupied by living participants who are not in the
        // middle of leaving the furniture.
        HashSet<uint> occupied = SharedStory.ActiveParticipants.Select(value => value.OwnerActor).Where(actor => !actor.IsDead)
            .Select(actor => actor.GetComponent<ActorCoreSnapshotComponent>())
            .Where(core => core?.InteractingWithFurniture == true && !core.ExitingFurniture)
            .Select(core => core.OccupiedFurnitureId).ToHashSet();
        float rate = 0;
        foreach (uint alias in new uint[] { 128, 130 })
        {
            List<uint> members = Members(alias);
            int used = members.Count(occupied.Contains);
            ScriptStruct? script = AliasScript(getQuest, alias, "CollAliasOnFurniture");
            rate += used * Number(script, "ModPercentage", 0.08f);
            // The all-in-use bonus needs a non-empty collection, so an empty one earns nothing.
            if (members.Count > 0 && used == members.Count)
            {
                rate += Number(script, "AllBeingUsedBonus", 0.08f);
            }
        }
        rate += poo.Count * Number(AliasScript(getQuest, 124, "CollAliasTempModifier"), "ModPercentageContinuous", -0.02f);
        rate += leftovers.Count * Number(AliasScript(getQuest, 134, "CollAliasTempModifier"), "ModPercentageContinuous", -0.02f);
        rate += activeFires.Count * Number(AliasScript(getQuest, 133, "CollAliasTempModifier"), "ModPercentageContinuous", -0.02f);
        return rate;
    }

    private void AddHazards()
    {
        // When every fire is already active, FirstOrDefault yields 0, which the check below treats
        // as no fire to add.
        uint? fire = Members(135).Where(value => !activeFires.Contains(value)).OrderBy(_ => Random.Shared.Next()).FirstOrDefault();
        if (activeFires.Count < 10 && fire != 0)
        {
            activeFires.Add(fire.Value);
            Enable(fire.Value, true);
        }
        if (poo.Count < 3)
        {
            // Up to three droppings are placed in a row beside the second cook position, 70 units
            // apart along Y by the current count: at offsets 0, 70 and 140.
            TesObject? feces = SpawnObject(0x552A83, ChallyCookPos + new Vector3(-100, poo.Count * 70, 0), WorldSpaceSignature.ACTI);
            if (feces != null) poo.Add(feces.EntityId);
        }
    }

    public override void HandleActivation(TesObject target, Actor? actor = null)
    {
        // Activations count only from a player with a session who takes part in the story, while
        // the cook is running and not finished.
        if (target == null || actor?.Session == null || ended || !activityStarted || cook.Finished || SharedStory.ParticipantFor(actor.EntityId) == null) return;
        uint reference = target.EntityId;
        if (reference is SnackCart or Cooler)
        {
            uint alias = reference == SnackCart ? 126u : 131u;
            ScriptStruct? script = AliasScript(getQuest, alias, "AliasOnActivate");
            // Donation uses the item set on the alias script, falling back to chunks for the snack
            // cart and greens for the cooler.
            uint item = Form(script, "ItemToRemove", reference == SnackCart ? Chunks : Greens);
            uint count = actor.Inventory.GetItemCount(item);
            if (count == 0) { Message(actor, 0x552A88); return; }
            // The whole stack is taken; for example 3 items with the fallback ModPercentage add 3
            // × 1.6 = 4.8.
            worldState.Inventories.RemoveSome(actor.EntityId, item, count, true);
            Contribute(count * Number(script, "ModPercentage", 1.6f));
        }
        else if (activeFires.Remove(reference) || leftovers.Remove(reference)) Enable(reference, false);
        else if (poo.Remove(reference)) RemoveSpawned(reference);
        else if (reference is FeedPile or Woodpile) PersonalContribution(actor, reference);
        else if (reference == Grill) DepositPrimeMeat(actor);
        else return;
        // Reached only by handled interactions; unrelated targets return above without an
        // inventory sync or meter update.
        worldState.QueueService.Queue(actor.Session, worldState.Inventories.GetSync(actor));
        UpdateMeter();
        if (cook.Finished) Finish();
    }

    /// <summary>
    /// Feed pile and woodpile take a fixed item count, then put that actor on a cooldown for that
    /// pile measured in cook seconds.
    /// </summary>
    private void PersonalContribution(Actor actor, uint reference)
    {
        uint alias = (uint)(reference == FeedPile ? 119 : 121);
        ScriptStruct? script = AliasScript(personalQuest, alias, "PersonalActivator");
        (uint ActorId, uint AliasDataId) key = (actor.EntityId, reference);
        if (cooldowns.TryGetValue(key, out float availableAt) && cook.CookElapsed < availableAt)
        {
            Message(actor, 0x552A87); return;
        }
        uint item = Form(script, "ItemToRemove", reference == FeedPile ? 0x552758u : 0x731A3u);
        uint required = (uint)Number(script, "NumToRemove", reference == FeedPile ? 1 : 5);
        uint playerCount = actor.Inventory.GetItemCount(item);
        // Only the woodpile may also draw from the actor's stash.
        uint refugeCount = reference == Woodpile ? worldState.Inventories.GetInventory(actor.StashID, actor, true).GetItemCount(item) : 0;
        // The sum is widened to ulong so two large uint counts cannot wrap around and pass the
        // check.
        if ((ulong)playerCount + refugeCount < required) { Message(actor, 0x552A88); return; }
        // Takes from the carried inventory first and the rest from the stash; for example 5 needed
        // with 2 carried takes 2 from the actor and 3 from the stash.
        uint wallet = Math.Min(playerCount, required);
        if (wallet > 0) worldState.Inventories.RemoveSome(actor.EntityId, item, wallet, true);
        if (wallet < required)
        {
            worldState.Inventories.RemoveSome(actor.StashID, item, required - wallet);
            // The stash changed, so a separate stash sync is sent besides the one HandleActivation
            // sends.
            worldState.QueueService.Queue(actor.Session, worldState.Inventories.GetSync(actor, true));
        }
        cooldowns[key] = cook.CookElapsed + Number(script, "CooldownTime", 30);
        Contribute(Number(script, "ModPercentage", reference == FeedPile ? 2f : 0.32f));
        if (reference == FeedPile) QueueScene("ChallyFeedScene");
    }

    /// <summary>
    /// Each actor may deposit prime meat up to three times; each deposit pays a currency reward and
    /// raises a stacking spell level.
    /// </summary>
    private void DepositPrimeMeat(Actor actor)
    {
        ScriptStruct? script = AliasScript(personalQuest, 116, "MeatGrillScript");
        int previousLevel = primeContributions.GetValueOrDefault(actor.EntityId);
        if (previousLevel >= 3) { Message(actor, 0x55AEF8); return; }
        uint item = Form(script, "E02A_Meat_PrimeMeat", 0x5527C2);
        uint required = (uint)Number(script, "NumMeatPerActivate", 5);
        if (actor.Inventory.GetItemCount(item) < required) { Message(actor, 0x552A88); return; }
        worldState.Inventories.RemoveSome(actor.EntityId, item, required, true);
        int level = primeContributions[actor.EntityId] = previousLevel + 1;
        uint caps = (uint)Global(0x55AEF7, 5);
        worldState.Inventories.AddCurrency(actor.EntityId, 0x538F6D, caps);
        SharedStory.SendRewards(actor, [], [new CurrencyItem { currencyID = 0x538F6D, currencyAmount = caps }]);
        uint spell = Form(script, "MeatSweats_Lvl" + level, level == 1 ? 0x552007u : level == 2 ? 0x552008u : 0x552009u);
        // Earlier level spells are stripped before the new one is applied; for example level 3
        // removes the effects of levels 1 and 2.
        for (int previous = 1; previous < level; previous++)
        {
            uint oldSpell = Form(script, "MeatSweats_Lvl" + previous, previous == 1 ? 0x552007u : 0x552008u);
            worldState.PerkHandler.RemoveMagicEffectsFromSPEL(actor, oldSpell, false);
            foreach (var effect in actor.ActiveActorEffects.Where(value => value.Value.Snapshot?.SourceSpellID == oldSpell).ToArray())
            {
                worldState.EffectsManager.ExpireActiveEffect(actor, effect.Key);
            }
        }
        worldState.PerkHandler.ApplyMagicEffectsFromSPEL(actor, spell, null, 1, 0);
        Message(actor, level == 1 ? 0x5D2B4Eu : 0x5D2B4Fu);
        QueueScene("PrimeMeatScene");
    }

    /// <summary>
    /// The cook state applies this amount.
    /// </summary>
    private void Contribute(float amount) => cook.Contribute(amount);

    private void Message(Actor actor, uint form) => worldState.QueueService.Queue(actor.Session,
        MessageTransformer.New<RequestDisplayMessageBoxOnClient>(item =>
        {
            item.QuestFormID = questFormID;
            item.QuestInstanceID = instanceid;
            item.MessageFormID = form;
            item.TextTags = [];
            item.MessageBoxButtons = [];
            item.SubstituteArgs = [];
            item.ReplacementFormIDArgs = [];
        }));

    /// <summary>
    /// Guarded by ended so it runs once even if reached from both Tick and HandleActivation.
    /// </summary>
    private void Finish()
    {
        if (ended) return;
        ended = true;
        // Stage 400 marks a cook that ran its full duration, as opposed to one that finished
        // early.
        if (cook.CookElapsed >= cook.DurationSeconds) RecordStage(400);
        foreach (short objective in currentObjective.ToArray())
        {
            if (cook.Succeeded) SharedStory.CompleteObjective(objective);
            else SharedStory.FailObjective(objective);
        }
        QueueScene(cook.Succeeded ? "SuccessScene" : "FailScene");
        if (cook.Succeeded) GrantRewards();
        // Cleanup runs before the final stage and quest result are sent.
        Cleanup();
        RecordStage(cook.Succeeded ? (ushort)9000 : (ushort)9999);
        if (cook.Succeeded) SharedStory.CompleteQuest();
        else SharedStory.FailQuest();
        IsRunning = false;
        ReadyForCleanUp = true;
        Logging.Write(LogLevel.BOTH, "E02A_Meat_BBQ: cook ended at {0}% ({1}).", cook.Percentage,
            cook.Succeeded ? "success" : "failure");
    }

    /// <summary>
    /// Reward tier: 100% or more is full, 75% or more takes the middle list, anything lower the
    /// last list.
    /// </summary>
    private void GrantRewards()
    {
        bool full = cook.Percentage >= 100;
        uint rewardForm = full ? 0x553EDDu : cook.Percentage >= 75 ? 0x5566C9u : 0x5566CAu;
        foreach (StoryTeller.StoryTeller storyteller in SharedStory.ActiveParticipants.ToList())
        {
            Actor actor = storyteller.OwnerActor;
            // Item counts are snapshotted before granting so only the increase from the leveled
            // lists and legendary grant is reported.
            Dictionary<uint, uint> before = actor.Inventory.GetAllItems().ToDictionary(item => item.SerializeID, item => item.Count);
            foreach (uint lvlFormId in new[] { rewardForm, 0x5A544Eu })
            {
                if (worldState.DataService.Get<LVLI>(lvlFormId) is LVLI reward)
                {
                    worldState.Inventories.ProcessLeveledItemList(reward, actor.EntityId, Actor.NormalizePlayerLevel(actor.Session.PlayerSession?.Level ?? 1));
                }
            }
            if (full)
            {
                worldState.Inventories.GrantLegendaryItem(actor.EntityId, 0x5380CF, 1, Actor.NormalizePlayerLevel(actor.Session.PlayerSession?.Level ?? 1), actor);
            }
            uint xp = (uint)Global(full ? 0x55654Au : 0x556548u, full ? 500 : 300);
            uint caps = (uint)Global(full ? 0x55654Bu : 0x556549u, full ? 60 : 40);
            worldState.Progression.ApplyXP(actor.Session, (int)xp, XPSource.Quest);
            // Ensures currency 15 has an entry before caps are modified; the caps amount is
            // reported under currency 15.
            if (!worldState.Inventories.GetCurrencies(actor.EntityId).ContainsKey(15))
            {
                worldState.Inventories.AddCurrency(actor.EntityId, 15, 0);
            }
            actor.Inventory.ModifyCaps(actor.Session, (int)caps);
            List<RewardItem> granted = [.. actor.Inventory.GetAllItems().Where(item => item.Count > before.GetValueOrDefault(item.SerializeID)).Select(item => new RewardItem
            {
                itemHandle = item.SerializeID, itemID = item.ItemFormID,
                numOfRewardedItems = item.Count - before.GetValueOrDefault(item.SerializeID),
                LeveledListFormID = rewardForm
            })];
            SharedStory.SendRewards(actor, granted, [new CurrencyItem { currencyID = 15, currencyAmount = caps }], xp);
        }
    }

    /// <summary>
    /// Undoes the event's world changes and strips the event items greens and chunks from every
    /// participant.
    /// </summary>
    private void Cleanup()
    {
        foreach (uint reference in activeFires.Concat(leftovers).ToArray()) Enable(reference, false);
        // Iterates over a copy because RemoveSpawned removes entries from spawned.
        foreach (uint entity in spawned.ToArray()) RemoveSpawned(entity);
        foreach (StoryTeller.StoryTeller? storyteller in SharedStory?.ActiveParticipants ?? Enumerable.Empty<StoryTeller.StoryTeller>())
        {
            foreach (uint item in new[] { Greens, Chunks }) worldState.Inventories.Remove(storyteller.OwnerActor.EntityId, item);
        }
        activeFires.Clear();
        leftovers.Clear();
        poo.Clear();
        greens.Clear();
        critters.Clear();
        merchant?.ReturnToWandering();
        merchant = null;
    }

    public override void Dispose()
    {
        // Setting ended first stops critter death handlers and SpawnCritters from acting while
        // cleanup runs.
        ended = true;
        Cleanup();
        base.Dispose();
    }

    /// <summary>
    /// A player leaving keeps none of the event items.
    /// </summary>
    public override void ActorExitQuest(AccountSession? session)
    {
        Actor? actor = session?.ActiveActor;
        if (actor != null)
        {
            foreach (uint item in new[] { Greens, Chunks }) worldState.Inventories.Remove(actor.EntityId, item);
        }
        base.ActorExitQuest(session);
    }

    private TesObject? SpawnObject(uint form, Vector3 position, WorldSpaceSignature signature)
    {
        ObjectManager objects = worldState.ObjectManager;
        // Meshes register under the resource id looked up from the form, so the
        // form itself is not passed as the resource id.
        uint entity = PoolService.GetFreeID(PoolTypes.ENTITY);
        uint resourceId = worldState.DataService.GetResourceIDByFormID(form);

        TesObject? simulated = objects.CreateAndSpawnObject(entity, resourceId, form,
            transform: position, locationId: WorldStateService.Appalachia, formType: signature, questIndex: questIndex);
        // Tracked so Cleanup removes the object when the event ends.
        if (simulated != null) spawned.Add(simulated.EntityId);
        return simulated;
    }

    private void RemoveSpawned(uint entity)
    {
        // The world object is removed only if it still exists, but the id is always dropped from
        // the tracking set.
        if (worldState.ObjectManager.TryGet(entity, out TesObject? value)) worldState.ObjectManager.RemoveObject(entity, value.ResourceId, value.ReferenceFormID);
        spawned.Remove(entity);
    }

    /// <summary>
    /// Unknown aliases, and every alias before InitializeSite has run, yield an empty list.
    /// </summary>
    private List<uint> Members(uint alias) => collections.GetValueOrDefault(alias) ?? [];
    private void Enable(uint reference, bool enabled) => worldState.CellManager.SetWorldReferenceEnabled(reference, enabled);
    /// <summary>
    /// Maps 0–100% onto 0–255 and truncates; for example 30% gives 76.5, sent as 76.
    /// </summary>
    private byte Meter() => (byte)Math.Clamp(cook.Percentage * 255 / 100f, 0, 255);
    /// <summary>
    /// Counts down the preparation time until cooking, then the cook duration; for example 100 s
    /// left gives 100000 ms, and negative values become 0.
    /// </summary>
    private uint RemainingMs() => (uint)(Math.Max(0, cook.Cooking ? cook.DurationSeconds - cook.CookElapsed : cook.PreparationSeconds - cook.Elapsed) * 1000);
    private void UpdateMeter()
    {
        if (activityStarted) SharedStory.ObjectiveBatch([3], [10], [1], 0, false, 0, Meter());
        SharedStory.RefreshHud(SharedStory.CurrentStage, RemainingMs());
    }

    private void RecordStage(ushort stage)
    {
        if (stages.Add(stage)) PublishStage(stage);
    }

    private void PublishStage(ushort stage)
    {
        SharedStory.SetStage(stage, RemainingMs());
        if (!currentStage.Contains(stage)) currentStage.Add(stage);
    }

    /// <summary>
    /// Each participant tries the scene with alias 138, the one filled with the cook actor on join.
    /// </summary>
    private void QueueScene(string term)
    {
        foreach (StoryTeller.StoryTeller storyteller in SharedStory.ActiveParticipants)
            storyteller.TryQueueSimpleScene(term, 138);
    }

    /// <summary>
    /// Matches on a case-insensitive suffix of the script name, so any prefix is accepted.
    /// </summary>
    private ScriptStruct? Script(string suffix)
        => getQuest?.Virtualmachineadapter?.Scripts?.FirstOrDefault(value => value.Scriptname.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));

    private static ScriptStruct? AliasScript(QUST? quest, uint alias, string suffix)
        => quest?.Virtualmachineadapter?.Scripts?.FirstOrDefault(value => value.AttachedAliasId == alias
            && value.Scriptname.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));

    private static VmadPropertyStruct? Property(ScriptStruct? script, string name)
        => script?.Properties?.FirstOrDefault(value => string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Accepts float and int properties; any other type, or a missing script or property, gives the
    /// fallback.
    /// </summary>
    private static float Number(ScriptStruct? script, string name, float fallback)
    {
        VmadPropertyStruct? property = Property(script, name);
        return property?.Data == null ? fallback
            : property.Propertytype == VMADType.Float ? property.Data.FloatData
            : property.Propertytype == VMADType.Int ? property.Data.Int32Data : fallback;
    }

    private static uint Form(ScriptStruct? script, string name, uint fallback)
        => Property(script, name)?.Data?.ObjectData?.FormID ?? fallback;

    /// <summary>
    /// A global of zero or below, or one that is missing, is treated as unset and the fallback is
    /// used.
    /// </summary>
    private float Global(uint form, float fallback)
        => worldState.DataService.Get<GLOB>(form)?.Fltv is float value && value > 0 ? value : fallback;
}
