/*
 * Builds server-side actors and world objects and places them in the world. CreateSpawn is the
 * central path. It returns any actor already registered under the id. Otherwise it derives a level
 * from the location, settles health from the caller and the NPC record, resolves a festive
 * Scorched variant and template-actor sources, and rolls elite status. It then fills the snapshot
 * components, readies AI and dialogue, registers the actor and loads its cell when a peer is near.
 * The static helpers are pure functions, and the traits walk takes its loading and rolling as
 * delegates. The public spawn methods pick fixed records, call worldState.CreateSpawn, and then
 * add inventory, extra data, AI flags or timed furniture steps.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.AI;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System.Numerics;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.World.Helpers
{
    /// <summary>
    /// The primary constructor captures the two dependencies. Every method works through them, and
    /// the class keeps no other instance state.
    /// </summary>
    public class Spawners(Services.ServiceClasses.WorldStateService worldState, TimerManager timerService)
    {
        /// <summary>
        /// The single route to data lookups, raw ESM records, id pools and the actor, object, cell,
        /// dialogue and inventory managers.
        /// </summary>
        private readonly Services.ServiceClasses.WorldStateService worldState = worldState;
        /// <summary>
        /// Used only to delay furniture steps: sitting down after a chair or pod exists, and
        /// standing up again later.
        /// </summary>
        private readonly TimerManager timerService = timerService;

        /// <summary>
        /// Form id of the festive Scorched record. ResolveScorchedVariant stops its walk on it, and
        /// CreateSpawn makes a spawn whose resolved variant has this id a boss with its own rank
        /// roll.
        /// </summary>
        internal const uint FestiveScorched = 5_879_129;

        // Keywords whose actors can never become elites.
        private static readonly HashSet<uint> EpicDisallowedKeywords =
        [
            5_227_958,
            5_353_540,
            4_819_771,
            4_218_141,
        ];

        /// <summary>
        /// All four flags and the keyword list must pass. A non-hostile, protected,
        /// player-protected or essential actor is rejected before any keyword is checked. A null
        /// keyword list counts as empty, so the flags alone decide.
        /// </summary>
        internal static bool IsEpicEligible(
            IReadOnlyList<uint> keywords, bool hostile, bool isProtected, bool playerProtected, bool essential)
        {
            if (!hostile || isProtected || playerProtected || essential) { return false; }
            if (keywords != null)
            {
                foreach (uint keyword in keywords)
                {
                    if (EpicDisallowedKeywords.Contains(keyword)) { return false; }
                }
            }
            // Reached only when the actor is hostile, carries no protection flags and has no
            // disallowed keyword.
            return true;
        }

        // Chance grows with level, capped at 15%, scaled by the region multiplier.
        internal static float EpicChance(int level, float regionMultiplier = 1f)
        {
            // A NaN or infinite multiplier returns 0. NaN would otherwise pass through Math.Clamp
            // unchanged, and infinity would clamp to 100.
            if (!float.IsFinite(regionMultiplier)) { return 0f; }
            // The base is 3 plus half the level, capped at 15, and levels below 1 count as 1.
            // Level 10 gives 3 + 5 = 8%. Level 24 or higher hits the 15% cap. Level 0 gives 3.5%.
            // A multiplier of 2 at level 30 gives 30%. A negative multiplier clamps to 0.
            return Math.Clamp(Math.Min(15f, 3f + Math.Max(1, level) * 0.5f) * regionMultiplier,
                0f, 100f);
        }

        /// <summary>
        /// Maps a 0 to 99 roll to stars. 93 to 99 gives 3 stars, 70 to 92 gives 2, and anything
        /// lower gives 1. On a uniform roll that is 7%, 23% and 70%.
        /// </summary>
        internal static int EpicStars(int roll)
            => roll >= 93 ? 3 : roll >= 70 ? 2 : 1;

        // The stored hostility flag, or an aggression level that always attacks.
        internal static bool IsEpicHostile(bool initialHostility, AIDT_Aggression aggression)
            => initialHostility
                || aggression == AIDT_Aggression.Frenzied
                || aggression == AIDT_Aggression.VeryAggressive;

        /// <summary>
        /// Returns (isEpic, rank), with rank 0 when not epic. A null model, a failed eligibility
        /// check or any blocking ACBS flag ends the method before any random number is drawn.
        /// </summary>
        private (bool isEpic, int rank) RollEpicStatus(
            NPCBaseDataModel npcData, bool hostile, bool isProtected, bool playerProtected, bool essential, int level)
        {
            // The keywords checked here are the clone's, which CreateSpawn may already have
            // replaced with the keyword template's keywords.
            if (npcData == null || !IsEpicEligible(npcData.Keywords, hostile, isProtected, playerProtected, essential))
            {
                return (false, 0);
            }
            // Essential, protected, dead, ghost and invulnerable records never roll.
            if ((npcData.ACBS_Flags & (NPC_ACBS_Flags.Essential | NPC_ACBS_Flags.Protected | NPC_ACBS_Flags.Dead
                | NPC_ACBS_Flags.QuestItem | NPC_ACBS_Flags.Invulnerable)) != 0)
            {
                return (false, 0);
            }
            // The region multiplier is fixed at 1 here, so the chance depends only on the clamped
            // combat level.
            float eliteChance = EpicChance(level, 1f);
            // A roll at or above the chance fails. At level 10 the chance is 8, so only a roll
            // below 8 makes the actor elite.
            if (MersenneRandom.Random(0f, 100f) >= eliteChance) { return (false, 0); }
            // Star count comes from a second, independent roll, so how rare elites are and how
            // many stars they get do not affect each other.
            int rank = EpicStars(MersenneRandom.Random(0, 100));
            return (true, rank);
        }

        // Creates a new Actor from an NPC base record and spawns it into the world, copying the NPC's
        // stats, factions, AI and template sources.
        public Actor CreateSpawn(
            uint entityId,
            uint resourceId,
            bool lookupResid,
            Vector3 position,
            string name,
            NPCs npc,
            Actor targetActor = null,
            RaceList raceindex = RaceList.Human,
            bool hostilestate = true,
            NPCs baseCreature = NPCs.NPC_Player,
            uint spawnlocation = WorldStateService.Appalachia,
            Vector3 rotation = default,
            uint altBehavior = 0,
            bool skipLoadout = false,
            bool isProtected = false,
            bool playerProtected = false,
            bool essential = false,
            bool boss = false,
            NPCs animation = NPCs.NPC_Empty,
            uint uikeyword0 = 0,
            uint uikeyword1 = 0,
            uint uikeyword2 = 0,
            uint uikeyword3 = 0,
            float baseHealth = 150f,
            bool reconTargetEnabled = false,
            bool inCombat = false,
            bool keepPaused = false,
            float scale = 1f,
            ushort levelMin = 5,
            ushort levelMax = 50,
            sbyte leveloffset = 00)
        {
            Actor newActor = null;
            // If an actor with this id already exists, reuse it.
            if (worldState.ActorManager.TryGetActor(entityId, out Actor existingActor))
            {
                // An existing actor comes back unchanged. Position, health, name and every other
                // argument are ignored for it.
                return existingActor;
            }

            if (string.IsNullOrEmpty(name))
            {
                // An empty name falls back to the enum member's name, so a spawn with no name
                // shows text such as NPC_000000F9.
                name = npc.ToString();
            }

            // Use the given wire id; resolve the resource from the form id when asked to.
            if (newActor == null)
            {
                if (lookupResid)
                {
                    // With lookupResid the entity id doubles as the form id used to find the
                    // resource. ReferenceFormID is not set on this branch.
                    newActor = new Actor(entityId, worldState.DataService.GetResourceIDByFormID(entityId));
                }
                else
                {
                    // Without lookup, the given resourceId serves as both the resource and the
                    // reference form id. Callers that need a different reference id overwrite it
                    // afterwards, as SpawnAScorchbeastQueen does.
                    newActor = new Actor(entityId, resourceId);
                    newActor.ReferenceFormID = resourceId;
                }
            }

            // ReadyCombatAI and PrepareBabylonCreature later use this to find the NPC_ record for
            // racial values.
            newActor.baseNPCType = npc;

            // The signed caller offset shifts the location's spawn level before clamping. For
            // example, location 30 with offset -3 gives 27.
            int worldLevel = worldState.GetSpawnLevelForLocation(spawnlocation) + leveloffset;
            // Clamp the location's level into the caller's band; a max of 0 means unbounded.
            int callerMin = Math.Max(1, (int)levelMin);
            // With the defaults 5 and 50, location level 60 becomes 50 and level 2 becomes 5.
            // levelMax 0 lifts the cap, so 60 stays 60. levelMin 0 is raised to 1. If levelMax is
            // below levelMin, say 10 against 20, the upper bound is raised to 20 so Math.Clamp
            // does not throw, and the level becomes 20.
            newActor.CombatLevel = Math.Clamp(worldLevel, callerMin, Math.Max(callerMin, levelMax == 0 ? int.MaxValue : levelMax));

            // Base health: start from the caller-provided baseHealth; a non-default value is
            // replaced by the NPC record's own health.
            float health = baseHealth;

            // The record is keyed by npc, not baseCreature, and is null when the data service has
            // no entry for it.
            NPCBaseDataModel npcData = worldState.DataService.GetNPCBaseData(npc.GetFormID());
            if (npcData != null)
            {
                // With the default 150 the caller's value stands even if the record says 300. A
                // caller value of 1500 against a record of 400 becomes 400. A caller value equal
                // to the record's value is kept.
                if (npcData.BaseHealth != health && health != 150f)
                {
                    health = npcData.BaseHealth;
                }
                // A record health of 0 or less falls back to the caller's value when that is
                // positive, otherwise to 150.
                if (health <= 0)
                {
                    health = baseHealth > 0 ? baseHealth : 150f;
                }

                // Default outfit: if the data model didn't supply one, fall back to whatever
                // DefaultOutfit the NPC_ base record has.
                if (npcData.DefaultOutfitID == 0)
                {
                    // The fallback outfit comes from baseCreature's NPC_ record, not npc's. It is
                    // written onto npcData, which SetDefaultsForActor later reads.
                    NPC_ npcBase = worldState.DataService.Get<NPC_>(baseCreature.GetFormID());
                    if (npcBase != null)
                    {
                        npcData.DefaultOutfitID = npcBase.Defaultoutfit;
                    }
                }
            }

            // The festive Scorched variant takes its outfit from the resolved variant record.
            NPC_ scorchedVariant = ResolveScorchedVariant(npcData?.FormID ?? 0u, spawnlocation);
            // 0 marks the absence of a festive variant.
            newActor.ScorchedVariantFormId = scorchedVariant?.FormID ?? 0u;
            // A non-null variant implies npcData was non-null, because a form id of 0 makes
            // ResolveScorchedVariant return null at once, so the assignment below cannot hit a
            // null model.
            if (scorchedVariant != null)
            {
                npcData.DefaultOutfitID = scorchedVariant.Defaultoutfit;
            }

            // Clone the NPC base data model so per-spawn changes don't touch the shared cached model.
            NPCBaseDataModel cloned = npcData?.ShallowClone();
            // A record that is not found spawns from an empty model, as form id 0 does.
            npcData ??= new NPCBaseDataModel();

            // Prefer the template actor's AI data / keywords only when a template authors them;
            // otherwise keep what the clone already has.
            if (cloned != null && cloned.FormID != 0)
            {
                // The clone's AI data comes from the record that authors the UseTemplateAIData
                // slot. A chain ending in a leveled list yields baseCreature. NPC_Empty means the
                // clone's own data stands.
                NPCs aiDataSourceNpc = ResolveTemplateActorSlot(
                    cloned.FormID,
                    UseTemplateActors.UseTemplateAIData,
                    t => t.Aidata,
                    baseCreature);
                AIData aiDataSourceData =
                    aiDataSourceNpc != NPCs.NPC_Empty
                        ? worldState.DataService.GetNPCBaseData(aiDataSourceNpc.GetFormID())?.AIData
                        : null;
                // A failed lookup or null AI data on the source keeps the clone's original AI
                // data.
                cloned.AIData = aiDataSourceData ?? cloned.AIData;

                NPCs keywordSourceNpc = ResolveTemplateActorSlot(
                    cloned.FormID,
                    UseTemplateActors.UseTemplateKeywords,
                    t => t.Keywords,
                    baseCreature);
                // Swapped keywords feed the disallowed-keyword check in RollEpicStatus just below.
                if (keywordSourceNpc != NPCs.NPC_Empty)
                {
                    // A missing record or null keyword list keeps the clone's own keywords.
                    cloned.Keywords = worldState.DataService.GetNPCBaseData(keywordSourceNpc.GetFormID())?.Keywords ?? cloned.Keywords;
                }
            }

            // Elites are tiered 1/2/3 stars (bosses are always 3) and each star adds health.
            int epicRank;
            // A caller-requested boss skips every roll and gets 3 stars. The later health step
            // multiplies it by 2.5, and the name step applies the elite name.
            if (boss)
            {
                epicRank = 3;
            }
            else if (scorchedVariant is { } fistful && fistful.FormID == FestiveScorched)
            {
                // The festive Scorched is always a boss and rolls its own rank.
                boss = true;
                // The rank comes from the script's SelectRank, given a 0 to 1 roll and two global
                // values. The values 0.4 and 0.05 are used when those globals are missing. The
                // boss flag is set just above regardless of the rank.
                epicRank = Papyrus.Scripts.CreaturesFestive_LegendaryScorched.SelectRank(
                    MersenneRandom.Random(0f, 1f),
                    worldState.DataService.Get<GLOB>(5_884_676)?.Fltv ?? 0.4f,
                    worldState.DataService.Get<GLOB>(5_884_677)?.Fltv ?? 0.05f);
            }
            else
            {
                (boss, epicRank) = RollEpicStatus(cloned, IsEpicHostile(hostilestate, cloned?.AIData?.Aggression ?? default),
                    isProtected, playerProtected, essential, newActor.CombatLevel);
            }
            // For rolled spawns, boss is now the roll's isEpic, so any rolled elite becomes
            // IsEpicBoss. Hostility for that roll is the caller's flag or the clone's aggression,
            // with default aggression when the clone is null.
            newActor.IsEpicBoss = boss;
            if (epicRank > 0)
            {
                // Each star adds half the health. Rank 1 multiplies by 1.5, rank 2 by 2 and rank 3
                // by 2.5, so 150 base health at 3 stars becomes 375 before the difficulty
                // multiplier.
                health *= 1f + 0.5f * epicRank;
            }

            // Enemy health scales with the world's difficulty tier.
            health *= worldState.Difficulty.AiHealthMult;

            // Name is set before the elite name step near the end, which may rewrite it.
            newActor.Name = name;

            // Walk the template chain to find the record that authors the actor's traits.
            var traitsOwner = ResolveTraitsOwner(
                scorchedVariant?.FormID ?? npcData.FormID,
                baseCreature.GetFormID(),
                id => worldState.ESM.GetRawNpc(id) ?? worldState.DataService.Get<NPC_>(id),
                id => worldState.DataService.GetSignatureByFormID(id)?.Signature == WorldSpaceSignature.LVLN,
                listId =>
                {
                    // For the Appalachia location the actual exterior cell under the spawn
                    // position is looked up, so the leveled list is rolled for that cell rather
                    // than the worldspace id.
                    uint cellId = spawnlocation;
                    if (cellId == WorldStateService.Appalachia)
                    {
                        var cell = CellSpaceHelper.ToCell(position);
                        cellId = worldState.DataService.GetExteriorCellId(spawnlocation, cell.X, cell.Y);
                    }
                    // Raw ESM data is preferred, and the data service's copy is used when the ESM
                    // has no such list.
                    var list = worldState.ESM.GetRawLvln(listId)
                        ?? worldState.DataService.Get<LVLN>(listId);
                    // The rolled entry's form id continues the walk. A failed roll gives 0, which
                    // ends the walk in ResolveTraitsOwner.
                    return worldState.NPCDataHelper.ProcessLevelledNPCForPlacement(
                            list, entityId, cellId, new Vector2(position.X, position.Y))
                        ?.FormID ?? 0u;
                });
            // Stays NPC_Empty when the placed NPC authors its own traits or the owner has no
            // member in the NPCs enum.
            var traitsCreature = NPCs.NPC_Empty;
            if (traitsOwner != null)
            {
                // Enum members are named NPC_ followed by the form id as eight zero-padded
                // uppercase hex digits. An owner with no matching member is ignored completely,
                // including its race.
                if (Enum.TryParse($"NPC_{traitsOwner.FormID:X8}", out NPCs chosen))
                {
                    traitsCreature = chosen;
                    if (Enum.TryParse($"RACE_{traitsOwner.Race:X8}", out RaceList originRace))
                    {
                        // The traits owner's race replaces the caller's raceindex, and both
                        // SetDefaultsForActor and the ActorCore RaceIndex use it.
                        raceindex = originRace;
                    }
                }
            }

            // This receives health after elite and difficulty scaling, and the outfit possibly
            // replaced by the Scorched variant. The actor's default factions and AI come from this
            // call, before the overrides below.
            newActor.SetDefaultsForActor(
                null,
                spawnlocation,
                raceindex,
                skipLoadout,
                health,
                1,
                npc,
                npcData.DefaultOutfitID);
            // The combat style comes from npcData, not from the clone or its template sources.
            if (npcData.AIData != null && newActor.AI != null)
            {
                newActor.AI.SetCombatProperties(worldState.DataService.GetCombatStyleData(npcData.CombatStyle));
            }
            // Aggression follows the same template walk as the clone's AI data but starts from
            // npcData. It falls back to npcData's own AI data when no template source has any.
            if (newActor.AI != null && npcData.FormID != 0)
            {
                NPCs aggressionSourceNpc =
                    ResolveTemplateActorSlot(npcData.FormID, UseTemplateActors.UseTemplateAIData, t => t.Aidata, baseCreature);
                AIData aggressionSourceData =
                    aggressionSourceNpc != NPCs.NPC_Empty
                        ? worldState.DataService.GetNPCBaseData(aggressionSourceNpc.GetFormID())?.AIData
                        : null;
                AIData aggression = aggressionSourceData ?? npcData.AIData;
                if (aggression != null) { newActor.AI.SetAggressionLevel(aggression.Aggression); }
            }
            // A form id of 0, the empty model used when the record is missing, skips faction
            // templating entirely.
            if (npcData.FormID != 0)
            {
                NPCs factionSourceNpc = ResolveTemplateActorSlot(
                    npcData.FormID, UseTemplateActors.UseTemplateFactions, t => t.Factions, baseCreature);
                List<Faction> traitsFactions = factionSourceNpc != NPCs.NPC_Empty
                    ? worldState.DataService.GetNPCBaseData(factionSourceNpc.GetFormID())?.Factions
                    : null;
                if (traitsFactions is { Count: > 0 })
                {
                    // The source's factions are copied into a new list, so later changes to the
                    // actor's factions leave the record's list as it was.
                    newActor.Factions = traitsFactions.ToList();
                }
                else if (factionSourceNpc != NPCs.NPC_Empty)
                {
                    // A template source without factions leaves the factions from
                    // SetDefaultsForActor in place. The case is only logged.
                    Logging.Write(LogLevel.Debug,
                        "Factions: {0} forwards to {1} but it has none; keeping own [{2}]",
                        newActor.EntityId.ToHex(),
                        factionSourceNpc.GetFormID().ToHex(),
                        string.Join(", ", newActor.Factions.Select(f => f.FormID.ToHex())));
                }
            }

            // A record flagged Dead spawns as a corpse, and none of the Essential, QuestItem,
            // Invulnerable or health steps run.
            if ((npcData.ACBS_Flags & NPC_ACBS_Flags.Dead) != 0)
            {
                newActor.SetDead("Corpse", false, true, true, false);
            }
            else
            {
                if ((npcData.ACBS_Flags & NPC_ACBS_Flags.Essential) != 0)
                {
                    newActor.Essential = true;
                }
                if ((npcData.ACBS_Flags & NPC_ACBS_Flags.QuestItem) != 0)
                {
                    // The QuestItem ACBS flag is mapped to IsGhost.
                    newActor.IsGhost = true;
                }
                if ((npcData.ACBS_Flags & NPC_ACBS_Flags.Invulnerable) != 0)
                {
                    newActor.SetInvunerable();
                }
                // Health is applied last, after the protection flags, and only for living actors.
                newActor.SetHealth(health, "Spawn");
            }

            // Clears every synced state, variable and broadcast counter of the script object
            // component before the actor is registered.
            newActor.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
                {
                    item.DefaultData = false;
                    item.CurrentSyncedStates = [];
                    item.CurrentSyncedStatesCount = 0;
                    item.ResetCounter = 0;
                    item.NumTotalBroadcasts = 0;
                    item.NextClientBroadcastIndex = 0;
                    // Ten zeroed broadcast slots are allocated rather than an empty array.
                    item.ClientBroadcasts = new uint[10];
                    item.VariableCount = 0;
                    item.Variables = [];
                },
                false);

            // Zero or negative scale is treated as 1.
            if (scale <= 0) scale = 1f;
            newActor.Scale = scale;
            // The REFR core component is enabled and filled only for non-unit scale. BaseObjectID
            // takes the numeric value of the npc enum member.
            if (scale != 1f)
            {
                newActor.EnableComponent<TESObjectREFRCoreSnapshotComponent>();
                newActor.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
                {
                    item.BaseObjectID = (uint)npc;
                    item.Count = 1;
                    item.Scale = scale;
                });
            }

            newActor.UpdateComponent<ActorCoreSnapshotComponent>(item =>
                {
                    item.DisableFade = false;
                    item.DeathFade = false;
                    item.Name = name;
                    item.RaceIndex = raceindex;
                    item.Disabled = 0;
                    // The four caller-supplied UI keyword values are stored in argument order.
                    item.UiKeyWordFlags = [uikeyword0, uikeyword1, uikeyword2, uikeyword3];
                    item.ProcessMe = true;
                    // These store the raw caller band and offset, not the clamped CombatLevel
                    // worked out above.
                    item.NormalizedLevelOffset = leveloffset;
                    item.NormalizedMinLevel = levelMin;
                    item.NormalizedMaxLevel = levelMax;
                    item.Invulnerable = false;
                    item.IgnoreCombat = false;
                    item.IsProtected = isProtected;
                    item.IsEssential = essential;
                    item.IsPlayerProtected = playerProtected;
                    // Hostility is recorded only toward a session-bound target's peer. Without
                    // such a target, no hostile state is written.
                    if (targetActor?.IsSessionBound == true)
                    {
                        item.SetHostileState(targetActor.Session.PeerIndex, hostilestate);
                    }

                    if (reconTargetEnabled)
                    {
                        item.SetReconScopeTargetState(targetActor.Session.PeerIndex, reconTargetEnabled);
                    }
                    // IsEpicBoss and the rank as settled above. The rank ranges from 0 to 3, so
                    // the byte cast keeps it intact.
                    item.Boss = newActor.IsEpicBoss;
                    item.EpicRank = (byte)epicRank;

                    NPCs traitsCreatureId = traitsCreature;
                    NPCs statsCreature; NPCs factionCreature; NPCs spellListCreature;
                    NPCs aiDataCreature; NPCs aiPackageCreature; NPCs animationCreature;
                    NPCs baseDataCreature; NPCs inventoryCreature; NPCs scriptCreature;
                    NPCs defPackListCreature; NPCs attackDataCreature; NPCs keywordsCreature;
                    NPCs objectTemplateCreature;
                    // SetTraits fills the thirteen category sources from npcData's chain, and sets
                    // HasExtraData_LeveledCreature when any source or the traits creature is
                    // non-empty.
                    SetTraits(baseCreature, item, npcData, traitsCreatureId,
                        out statsCreature, out factionCreature, out spellListCreature, out aiDataCreature,
                        out aiPackageCreature, out animationCreature, out baseDataCreature, out inventoryCreature,
                        out scriptCreature, out defPackListCreature, out attackDataCreature, out keywordsCreature,
                        out objectTemplateCreature);
                    // A festive variant takes the inventory slot, stands in as the traits creature
                    // when none was found, and forces the leveled-creature block on. Enum.Parse
                    // throws when the variant's id has no NPCs member.
                    if (scorchedVariant != null)
                    {
                        var snapshotVariant = Enum.Parse<NPCs>($"NPC_{scorchedVariant.FormID:X8}");
                        inventoryCreature = snapshotVariant;
                        if (traitsCreatureId == NPCs.NPC_Empty) { traitsCreatureId = snapshotVariant; }
                        // The spell list is re-resolved from the variant's own chain, and
                        // NPC_Empty falls back to the variant itself.
                        spellListCreature = ResolveTemplateActorSlot(
                            scorchedVariant.FormID, UseTemplateActors.UseTemplateActorSpellList, t => t.Spelllist, baseCreature);
                        if (spellListCreature == NPCs.NPC_Empty) { spellListCreature = snapshotVariant; }
                        item.HasExtraData_LeveledCreature = true;
                    }
                    // Set either by SetTraits or by the variant branch. Otherwise the extra data
                    // is left null.
                    if (item.HasExtraData_LeveledCreature)
                    {
                        item.ExtraData_LeveledCreatures = new ExtraDataLeveledCreature
                        {
                            BaseCreature = npc,
                            TraitsCreature = traitsCreatureId,
                            StatsCreature = statsCreature,
                            FactionCreature = factionCreature,
                            SpellListCreature = spellListCreature,
                            AIDataCreature = aiDataCreature,
                            AIPackageCreature = aiPackageCreature,
                            AnimationCreature = animationCreature,
                            BaseDataCreature = baseDataCreature,
                            InventoryCreature = inventoryCreature,
                            ScriptCreature = scriptCreature,
                            DefPackListCreature = defPackListCreature,
                            AttackDataCreature = attackDataCreature,
                            KeywordsCreature = keywordsCreature,
                            ObjectTemplateCreature = objectTemplateCreature
                        };
                    }
                    else
                    {
                        item.ExtraData_LeveledCreatures = null;
                    }
                    Logging.Write(LogLevel.Debug, "Setting flags [{0}] on entity {1}",
                        npcData.templateFlags, newActor.EntityId.ToHex());
                });

            // skipUpdateComponent is passed for every spawn. The initial placement is recorded below
            // only for a non-zero position.
            newActor.SetPosition(position, rotation, spawnlocation, skipUpdateComponent: true);
            // A zero position records no initial placement. Only the Z component of rotation is
            // kept as the initial rotation.
            if (position != Vector3.Zero)
            {
                newActor.InitialPosition = position;
                newActor.InitialLocationId = spawnlocation;
                newActor.InitialRotation = rotation.Z;
            }

            newActor.UpdateComponent<RemoteServerActorBehaviorComponent>(item =>
            {
                item.BehaviorComponent.LookingAction_EntityId = uint.MaxValue;
                item.BehaviorComponent.LookingAction_WeaponServerId = uint.MaxValue;
                // Only the combat flag comes from the caller. The look-at ids and the animation
                // event id are fixed values.
                item.BehaviorComponent.LookingAction_InCombatAttack = inCombat;
                item.BehaviorComponent.NetAction_AnimEventId = 1023;
            });

            // An actor without a session has no client loading to wait for, so it is marked
            // finished and in-game-ready at once.
            if (!newActor.IsSessionBound)
            {
                newActor.LoadingScreenWaitState = LoadingScreenWaitStates.LoadingFinished;
                newActor.TransportState = ClientStates.InGameReady;
            }

            if (newActor.IsAI)
            {
                if (targetActor != null)
                {
                    // Only AI actors follow; a target given for a non-AI actor is used only for
                    // the hostility and recon flags.
                    newActor.AI.Follow(targetActor);
                }

                if (!keepPaused)
                {
                    // keepPaused leaves component throttling as it was. Otherwise throttling is
                    // turned off so the actor updates right away.
                    newActor.ThrottleComponents(false);
                }

                // Order matters here. A fresh dialog store is created, initialised from
                // AINodeActions, and only then wired into the dialogue manager.
                newActor.Dialogs = new();
                newActor.InitDialogs(typeof(AINodeActions));
                worldState.DialogueManager.WireActorDialogue(newActor);
            }

            // Set again after the AI steps, with the same value as before.
            newActor.IsEpicBoss = boss;
            newActor.FormType = WorldSpaceSignature.NPC_;
            if (epicRank > 0)
            {
                // Any elite rank, including the fixed 3 for caller bosses such as vendor bots,
                // passes through the elite naming script.
                Papyrus.Scripts.EpicCreaturesScript.ApplyName(newActor, worldState, epicRank);
            }

            // Registration comes after every component is filled. The reuse check at the top of
            // this method finds actors through this same manager.
            worldState.ActorManager.AddActor(newActor);

            // exterior is true for any location other than Appalachia. For those the cell load
            // uses CellGrid.zero, while Appalachia spawns load their current cell.
            bool exterior = newActor.LocationId != WorldStateService.Appalachia;
            // Session-bound actors always trigger the load. Others trigger it only when a peer is
            // within 2 cells.
            if (newActor.IsSessionBound || worldState.CellManager.IsPeerNear(exterior, newActor.LocationId, newActor.CurrentCell, 2))
            {
                worldState.CellManager.LoadCell(exterior, newActor.LocationId, exterior ? CellGrid.zero : newActor.CurrentCell, false);
            }

            return newActor;
        }

        /// <summary>
        /// Every category is resolved from npcData's form id, with baseCreature as the result for
        /// chains that end in a leveled list. The method only ever sets the leveled-creature flag
        /// and never clears it.
        /// </summary>
        private void SetTraits(
            NPCs baseCreature,
            ActorCoreSnapshotComponent item,
            NPCBaseDataModel npcData,
            NPCs TraitsCreature,
            out NPCs StatsCreature,
            out NPCs FactionCreature,
            out NPCs SpellListCreature,
            out NPCs AIDataCreature,
            out NPCs AIPackageCreature,
            out NPCs AnimationCreature,
            out NPCs BaseDataCreature,
            out NPCs InventoryCreature,
            out NPCs ScriptCreature,
            out NPCs DefPackListCreature,
            out NPCs AttackDataCreature,
            out NPCs KeywordsCreature,
            out NPCs ObjectTemplateCreature)
        {
            // Each template category resolves to the NPC that authors it, or Empty for the base's own data.
            var baseFormId = npcData.FormID;
            // Each call walks the chain independently, so different categories can land on
            // different template records.
            StatsCreature = ResolveTemplateActorSlot(baseFormId, UseTemplateActors.UseTemplateStats, t => t.Stats, baseCreature);
            FactionCreature = ResolveTemplateActorSlot(baseFormId, UseTemplateActors.UseTemplateFactions, t => t.Factions, baseCreature);
            SpellListCreature = ResolveTemplateActorSlot(baseFormId, UseTemplateActors.UseTemplateActorSpellList, t => t.Spelllist, baseCreature);
            AIDataCreature = ResolveTemplateActorSlot(baseFormId, UseTemplateActors.UseTemplateAIData, t => t.Aidata, baseCreature);
            AIPackageCreature = ResolveTemplateActorSlot(baseFormId, UseTemplateActors.UseTemplateAIPackages, t => t.Aipackages, baseCreature);
            AnimationCreature = ResolveTemplateActorSlot(baseFormId, UseTemplateActors.UseModelAnimation, t => t.Modelanimation, baseCreature);
            BaseDataCreature = ResolveTemplateActorSlot(baseFormId, UseTemplateActors.UseTemplateData, t => t.Basedata, baseCreature);
            InventoryCreature = ResolveTemplateActorSlot(baseFormId, UseTemplateActors.UseTemplateInventory, t => t.Inventory, baseCreature);
            ScriptCreature = ResolveTemplateActorSlot(baseFormId, UseTemplateActors.UseTemplateScript, t => t.Script, baseCreature);
            DefPackListCreature = ResolveTemplateActorSlot(baseFormId, UseTemplateActors.UseTemplateDefaultPKG, t => t.Defpacklist, baseCreature);
            AttackDataCreature = ResolveTemplateActorSlot(baseFormId, UseTemplateActors.UseTemplateAttackData, t => t.Attackdata, baseCreature);
            KeywordsCreature = ResolveTemplateActorSlot(baseFormId, UseTemplateActors.UseTemplateKeywords, t => t.Keywords, baseCreature);
            ObjectTemplateCreature = ResolveTemplateActorSlot(baseFormId, UseTemplateActors.UseTemplateTemplate, t => t.Objecttemplate, baseCreature);

            // A traits creature or any one resolved category is enough to send the full
            // leveled-creature block.
            if (TraitsCreature != NPCs.NPC_Empty ||
                StatsCreature != NPCs.NPC_Empty ||
                FactionCreature != NPCs.NPC_Empty ||
                SpellListCreature != NPCs.NPC_Empty ||
                AIDataCreature != NPCs.NPC_Empty ||
                AIPackageCreature != NPCs.NPC_Empty ||
                AnimationCreature != NPCs.NPC_Empty ||
                BaseDataCreature != NPCs.NPC_Empty ||
                InventoryCreature != NPCs.NPC_Empty ||
                ScriptCreature != NPCs.NPC_Empty ||
                DefPackListCreature != NPCs.NPC_Empty ||
                AttackDataCreature != NPCs.NPC_Empty ||
                KeywordsCreature != NPCs.NPC_Empty ||
                ObjectTemplateCreature != NPCs.NPC_Empty)
            {
                item.HasExtraData_LeveledCreature = true;
            }
        }

        /// <summary>
        /// Follows the traits template chain from the placed NPC and returns the record that authors
        /// the traits, or null when the placed NPC itself does.
        /// </summary>
        /// <param name="placed">The placed NPC; 0 when the chain begins with a pool.</param>
        /// <param name="encounter">The encounter's pool, used once in place of a default list template.</param>
        /// <param name="load">Loads an NPC_ record by form id.</param>
        /// <param name="isList">Whether a form id is a leveled NPC list.</param>
        /// <param name="roll">Rolls a leveled NPC list to a concrete form id.</param>
        internal static NPC_ ResolveTraitsOwner(
            uint placed,
            uint encounter,
            Func<uint, NPC_> load,
            Func<uint, bool> isList,
            Func<uint, uint> roll)
        {
            // Both visited NPCs and visited template lists go into this set, so any cycle ends the
            // walk.
            var seen = new HashSet<uint>();
            uint id = placed;
            // The walk stops at a 0 id, a revisited id, or one of the returns inside.
            while (id != 0 && seen.Add(id))
            {
                NPC_ record = load(id);
                if (record == null)
                {
                    break; // unresolved reference: nobody authored Traits
                }
                // A record without the UseTraits flag, or with no configuration, authors its own
                // traits. For example, placed A uses traits and points to B, which does not. The
                // result is B. If A itself does not use traits, the result is null.
                if ((int)(record.Configuration?.Usetemplateactors ?? 0)
                    is { } flags && (flags & (int)UseTemplateActors.UseTraits) == 0)
                {
                    return id == placed ? null : record;
                }
                // The explicit Traits slot is preferred, and the default template applies when it
                // is missing or 0.
                uint template = record.Templateactors?.Traits is { } t && t != 0
                    ? t
                    : record.Defaulttemplate;
                // When the next link is a leveled list, the encounter pool replaces it only if the
                // link came from the default template and the pool is unvisited. Otherwise the
                // list is rolled.
                if (template != 0 && isList(template))
                {
                    if (!seen.Add(template))
                    {
                        break; // self-referential template list
                    }
                    // The substituted or rolled id is added to seen at the top of the next
                    // iteration. A roll returning 0 ends the loop.
                    id = template == record.Defaulttemplate && encounter != 0 && !seen.Contains(encounter)
                        ? encounter
                        : roll(template);
                    // The encounter can stand in at most once, so later lists are always rolled.
                    encounter = 0;
                }
                else
                {
                    // Following an explicit Traits slot uses up the encounter. Following the
                    // default template keeps it for a list further down.
                    if (template != record.Defaulttemplate)
                    {
                        encounter = 0;
                    }
                    id = template;
                }
            }
            // Reached when the chain ended at 0, looped, hit an unresolved id or a repeated list,
            // without finding a record that stops using traits.
            return null;
        }

        /// <summary>
        /// Resolves a template actor slot by walking the chain while each NPC opts into the category.
        /// Returns NPCs.NPC_Empty when the NPC's own data stands, the rolled bottom when the chain
        /// reaches a leveled list or an id the NPCs enumeration doesn't list.
        /// </summary>
        private NPCs ResolveTemplateActorSlot(uint npcFormId, UseTemplateActors category,
            Func<NPC_.TemplateactorsStruct, uint> slotOf, NPCs rolledBottom)
        {
            // Cycles end the loop through this set. For example, in A → B → A the walk stops with
            // id back at A.
            var seen = new HashSet<uint>();
            uint id = npcFormId;
            while (id != 0 && seen.Add(id))
            {
                var data = worldState.DataService.Get<NPC_>(id);
                if (data == null)
                {
                    break; // unresolved base reference: nobody on the chain authored the slot
                }

                // A missing configuration counts as no flags, so the NPC keeps its own data for
                // this category.
                var flags = (UseTemplateActors)(data.Configuration?.Usetemplateactors ?? 0);
                if (!flags.HasFlag(category))
                {
                    break; // category not opted in; the NPC's own base default stands
                }
                // The category's own slot is preferred, and the default template is used when the
                // slot is missing or 0.
                uint template = data.Templateactors != null ? slotOf(data.Templateactors) : 0;
                if (template == 0)
                {
                    template = data.Defaulttemplate;
                }
                if (template == 0)
                {
                    break; // chain ran out: nobody authors this category
                }
                // A leveled list is not rolled here. The caller's baseCreature is returned
                // directly.
                if (worldState.DataService.GetSignatureByFormID(template)?.Signature == WorldSpaceSignature.LVLN)
                {
                    return rolledBottom;
                }
                id = template;
            }

            // id equals the start when the first record breaks out or a cycle returns to it. If A
            // opts in with no template, the result is Empty. If A opts in, points to B, and B does
            // not opt in, the result is B.
            if (id == 0 || id == npcFormId)
            {
                return NPCs.NPC_Empty; // use NPC's base data instead
            }

            // Even an id whose record was missing is looked up by name, so an unloaded but
            // enumerated template still counts as the source.
            if (Enum.TryParse($"NPC_{id.ToHex()}", out NPCs source))
            {
                return source;
            }

            Logging.Write(LogLevel.Warning, "ResolveTemplateActorSlot: {0} source 0x{1} for {2} not in NPCs enum; falling back to rolled bottom {3}",
                category, id.ToHex(), npcFormId.ToHex(), rolledBottom);
            // The same fallback as a leveled list, so callers cannot tell an unknown id from a
            // rolled bottom.
            return rolledBottom;
        }

        /// <summary>
        /// The entity id comes from the entity pool, the form id serves as both base object and
        /// resource, and scale is fixed at 1.
        /// </summary>
        public void SpawnObject(uint objectFormID, Vector3 position, Vector3 rotation, uint location)
        {
            var targetID = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);
            worldState.ObjectManager.CreateAndSpawnObject(
                targetID,
                objectFormID,
                objectFormID,
                1f,
                rotation,
                position,
                location);

            // Argument 5, the pooled id, prints next to the form id ahead of the coordinates.
            Logging.Write(LogLevel.Debug, "Spawning object {0}-{5} at {1}/{2}/{3} - Location: {4}",
                objectFormID.ToString(), position.X, position.Y, position.Z, location.ToString(), targetID.ToString());
        }

        public void ActorUseFurniture(Actor actor, uint furnID)
        {
            // Toggles the actor between using the given furniture and leaving it.
            actor.UpdateComponent<ActorCoreSnapshotComponent>(item =>
            {
                // Entering sets both the occupied and the desired furniture. Leaving only sets the
                // exit flag and leaves both ids in place.
                if (!item.InteractingWithFurniture)
                {
                    item.InteractingWithFurniture = true;
                    item.OccupiedFurnitureId = furnID;
                    item.DesiredFurnitureId = furnID;
                }
                else
                {
                    item.InteractingWithFurniture = false;
                    item.ExitingFurniture = true;
                }
            });
        }

        public void SpawnAScorchedAtActor(AccountSession session, Vector3 position = default)
        {
            var info = session.GetCurrentLocationInfo();

            // The spawn point is 10 units along X from the given position, or from the player's
            // position when none is given.
            Vector3 pos = position == Vector3.Zero
                ? new Vector3(session.ActiveActor.Position.X + 10, session.ActiveActor.Position.Y, session.ActiveActor.Position.Z)
                : new Vector3(position.X + 10, position.Y, position.Z);

            uint spawnFurn = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);

            List<uint> furniture = [1181388, 1181391, 1181394, 1181397, 18902360];
            // Picks one of the five furniture records, and the index stays below the list count.
            int furnitureIndex = MersenneRandom.Random(0, furniture.Count);

            // The chair always goes into Appalachia with zero rotation, whatever location the
            // player is in.
            worldState.ObjectManager.CreateAndSpawnObject(
                spawnFurn,
                furniture[furnitureIndex],
                furniture[furnitureIndex],
                1f,
                new Vector3(0, 0, 0),
                pos,
                WorldStateService.Appalachia
            );

            // The Scorched is created after a delay of 10, so the chair object exists when its
            // transform is read. Location and rotation are re-read when the timer fires.
            timerService.CreateTimer(10, id =>
            {
                // Spawn the Scorched on the chair once it exists.
                var (curLocId, _, curRot) = session.GetCurrentLocationInfo();
                // Despite its name, this value chooses the base creature record, each option with
                // roughly even odds.
                NPCs aggression = MersenneRandom.Random(0, 100) > 50 ? NPCs.NPC_LvlScorched : NPCs.NPC_Plan_Scorched;
                // Reading the chair's transform fails if the chair object was never created.
                var chair = worldState.ObjectManager[spawnFurn].GetComponent<TESObjectREFRTransformSnapshotComponent>();
                // The Scorched is placed exactly on the chair's transform. Its resource id is
                // given directly, so ReferenceFormID takes the same value.
                var scorched = worldState.CreateSpawn(
                    worldState.PoolService.GetFreeID(PoolTypes.NPC),
                    3997795,
                    false,
                    chair.Transform,
                    "Scorched",
                    NPCs.NPC_Plan_Scorched,
                    null,
                    RaceList.REF_Scorchbeast,
                    true,
                    aggression,
                    curLocId,
                    curRot);

                // It sits in the chair as soon as it exists, and the nested timer makes it stand
                // up one more delay later.
                scorched.UpdateComponent<ActorCoreSnapshotComponent>(item =>
                    {
                        item.InteractingWithFurniture = true;
                        item.OccupiedFurnitureId = spawnFurn;
                        item.DesiredFurnitureId = spawnFurn;
                    });

                timerService.CreateTimer(10, a => scorched.UpdateComponent<ActorCoreSnapshotComponent>(item =>
                    {
                        item.InteractingWithFurniture = false;
                        item.ExitingFurniture = true;
                    }));
            });
        }

        /// <summary>
        /// The only at-actor spawn that readies combat AI. Item1 and Item3 of the location info are
        /// the location id and rotation.
        /// </summary>
        public void SpawnAGhoulAtActor(AccountSession session)
        {
            var info = session.GetCurrentLocationInfo();

            ReadyCombatAI(worldState.CreateSpawn(
                worldState.PoolService.GetFreeID(PoolTypes.NPC),
                167892,
                false,
                session.ActiveActor.Position + new Vector3(10, 0, 0),
                "ghoul-race",
                NPCs.NPC_A_Ghoul,
                null,
                RaceList.HalfGhoul,
                true,
                NPCs.NPC_A_Ghoul,
                info.Item1,
                info.Item3));
        }

        /// <summary>
        /// Returns the actor without readying its AI. SpawnRandomEnemy does that for the results it
        /// picks.
        /// </summary>
        public Actor SpawnAGhoul(Vector3 position, Vector3 rotation, string id, uint locationId)
        {
            return worldState.CreateSpawn(
                worldState.PoolService.GetFreeID(PoolTypes.NPC),
                167892,
                false,
                position,
                id,
                NPCs.NPC_A_Ghoul,
                null,
                RaceList.HalfGhoul,
                true,
                NPCs.NPC_A_Ghoul,
                locationId,
                rotation);
        }

        /// <summary>
        /// Same chair-then-Scorched setup as the at-actor version, but without a timer between the
        /// two. The chair goes into Appalachia while the Scorched goes to locationId.
        /// </summary>
        public Actor SpawnAScorched(Vector3 spawnposition, Vector3 rotation, string id, uint locationId)
        {
            var spawnFurn = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);
            List<uint> furniture = [1181388, 1181391, 1181394, 1181397, 18902360];
            int furnitureIndex = MersenneRandom.Random(0, furniture.Count);

            worldState.ObjectManager.CreateAndSpawnObject(
                spawnFurn,
                furniture[furnitureIndex],
                furniture[furnitureIndex],
                1f,
                new Vector3(0, 0, 0),
                spawnposition,
                WorldStateService.Appalachia);

            // The base creature is chosen as in SpawnAScorchedAtActor, and there is no delay, so
            // the chair already exists.
            var aggression = MersenneRandom.Random(0, 100) > 50 ? NPCs.NPC_LvlScorched : NPCs.NPC_Plan_Scorched;
            var chair = worldState.ObjectManager[spawnFurn].GetComponent<TESObjectREFRTransformSnapshotComponent>();
            var npc = worldState.CreateSpawn(
                worldState.PoolService.GetFreeID(PoolTypes.NPC),
                3997795,
                false,
                chair.Transform,
                "Scorched",
                NPCs.NPC_Plan_Scorched,
                null,
                RaceList.REF_Scorchbeast,
                true,
                aggression,
                locationId,
                rotation);

            npc.UpdateComponent<ActorCoreSnapshotComponent>(item =>
            {
                item.InteractingWithFurniture = true;
                item.OccupiedFurnitureId = spawnFurn;
                item.DesiredFurnitureId = spawnFurn;
            });

            // A single timer is used, so the Scorched stands up one delay after spawning.
            timerService.CreateTimer(10, a => npc.UpdateComponent<ActorCoreSnapshotComponent>(item =>
            {
                item.InteractingWithFurniture = false;
                item.ExitingFurniture = true;
            }));
            return npc;
        }

        public void SpawnABloatedGlowingOneAtActor(AccountSession session)
        {
            var info = session.GetCurrentLocationInfo();

            worldState.CreateSpawn(
                worldState.PoolService.GetFreeID(PoolTypes.NPC),
                659182,
                false,
                new Vector3(session.ActiveActor.Position.X + 10, session.ActiveActor.Position.Y, session.ActiveActor.Position.Z),
                "glowing bloated",
                NPCs.NPC_FFGlowingOne_Bloated,
                null,
                RaceList.AliveGlowOne_Bloated,
                true,
                NPCs.NPC_FFGlowingOne_Bloated,
                info.Item1,
                info.Item3);
        }

        public void SpawnAFeralGhoulAtActor(AccountSession session)
        {
            var info = session.GetCurrentLocationInfo();

            worldState.CreateSpawn(
                worldState.PoolService.GetFreeID(PoolTypes.NPC),
                7,
                false,
                session.ActiveActor.Position + new Vector3(10, 0, 0),
                "Ghoul",
                NPCs.NPC_A_FeralGhoul_Short,
                null,
                RaceList.FeralGhoul,
                true,
                NPCs.NPC_A_FeralGhoul_Short,
                info.Item1,
                info.Item3);
        }

        public Actor SpawnAFeralGhoul(Vector3 position, Vector3 rotation, string id, uint locationId)
        {
            return worldState.CreateSpawn(
                worldState.PoolService.GetFreeID(PoolTypes.NPC),
                167892,
                false,
                position,
                id,
                NPCs.NPC_A_FeralGhoul_Short,
                null,
                RaceList.FeralGhoul,
                true,
                NPCs.NPC_A_FeralGhoul_Short,
                locationId,
                rotation);
        }

        /// <summary>
        /// A zero position spawns nothing and returns null. Six outcomes are equally likely, and
        /// the last arm covers value 5.
        /// </summary>
        public Actor SpawnRandomEnemy(Vector3 position, Vector3 rotation, uint locationId, string id)
        {
            if (position == Vector3.Zero) { return null; }
            Actor actor = MersenneRandom.Random(0, 6) switch
            {
                0 => SpawnAGhoul(position, rotation, id, locationId),
                1 => SpawnAFeralGhoul(position, rotation, id, locationId),
                2 => SpawnAScorched(position, rotation, id, locationId),
                3 => worldState.CreateSpawn(
                    worldState.PoolService.GetFreeID(PoolTypes.NPC),
                    659182,
                    false,
                    position,
                    id,
                    NPCs.NPC_FFGlowingOne_Bloated,
                    null,
                    RaceList.AliveGlowOne_Bloated,
                    true,
                    NPCs.NPC_FFGlowingOne_Bloated,
                    locationId,
                    rotation),
                4 => worldState.CreateSpawn(
                    worldState.PoolService.GetFreeID(PoolTypes.NPC),
                    480055,
                    false,
                    position,
                    id,
                    NPCs.NPC_A_FeralGhoul_Renewer,
                    null,
                    RaceList.FeralGhoul,
                    true,
                    NPCs.NPC_A_FeralGhoul_Renewer,
                    locationId,
                    rotation),
                _ => worldState.CreateSpawn(
                    worldState.PoolService.GetFreeID(PoolTypes.NPC),
                    1116743,
                    false,
                    position,
                    id,
                    NPCs.NPC_A_FrankTheWolf,
                    null,
                    RaceList.FrankTheWolf,
                    true,
                    NPCs.NPC_A_FrankTheWolf,
                    locationId,
                    rotation),
            };
            // Make the server-side AI hostile so the spawned enemy engages players.
            ReadyCombatAI(actor);
            return actor;
        }

        /// <summary>
        /// Returns early for a null AI or a dead actor. Racial defaults come first, race-specific
        /// values overlay them when the race resolves, and SetReady is called last, after
        /// aggression is set.
        /// </summary>
        private void ReadyCombatAI(Actor actor, bool aggressive = true)
        {
            if (actor?.AI == null || actor.IsDead) { return; }
            actor.AI.ApplyRacialDefaultValues();
            // The race record is found by mapping the actor's race enum to a form id through the
            // data service.
            var race = worldState.DataService.Get<RACE>(worldState.DataService.GetRACEForm((uint)actor.Race));
            if (race != null)
            {
                actor.AI.ApplyRacialValues(race, true,
                    worldState.DataService.Get<NPC_>(actor.baseNPCType.GetFormID()));
            }
            actor.AI.SetAggression(aggressive);
            actor.AI.SetReady();
        }

        public void SpawnAMothmanAtActor(AccountSession session)
        {
            var info = session.GetCurrentLocationInfo();

            worldState.CreateSpawn(
                worldState.PoolService.GetFreeID(PoolTypes.NPC),
                563996803,
                false,
                new Vector3(session.ActiveActor.Position.X + 10, session.ActiveActor.Position.Y, session.ActiveActor.Position.Z),
                "Wise Mothman",
                NPCs.NPC_A_Mothman_Wise,
                null,
                RaceList.Mothman,
                false,
                NPCs.NPC_A_Mothman_Wise,
                info.Item1,
                info.Item3);
        }

        public Actor SpawnMysteriousStranger(AccountSession session, Vector3 position = default, Actor target = null)
        {
            // A missing session or active actor returns null before anything is spawned.
            if (session?.ActiveActor == null) { return null; }

            (uint destination, Vector3 origin, Vector3 angle) = session.GetCurrentLocationInfo();
            // A default position, which is the zero vector, is replaced by a point 96 units along
            // Y from the session's origin.
            if (position == default) { position = origin + new Vector3(0f, 96f, 0f); }
            Actor stranger = worldState.NPCDataHelper.BuildNPC(
                0u,
                1_608_359,
                0,
                "Mysterious Stranger",
                NPCs.NPC_Finch_Man_Bentfingr,
                RaceList.HumansRace,
                NPCs.NPC_Finch_Man_Bentfingr,
                destination,
                null,
                position,
                angle,
                null,
                true);
            if (stranger == null) { return null; }

            // The stranger takes a copy of the player's factions, so later faction changes on
            // either side do not affect the other.
            stranger.Factions = session.ActiveActor.Factions.ToList();
            stranger.AI?.SetCanFlee(false);
            stranger.AI?.SetCanRoam(true);
            stranger.AI?.SetAlwaysActive(true);
            stranger.AI?.SetAggression(true);
            if (target != null && !target.IsDead)
            {
                // The threat is the target's current health or 100, whichever is larger, and it is
                // registered before the combat target is set.
                stranger.AI?.Combat?.RegisterThreat(target, MathF.Max(100f, target.GetCurrentHP()));
                stranger.AI?.SetCombatTarget(target);
            }

            return stranger;
        }

        public void SpawnASheepsquatchAtActor(AccountSession session)
        {
            var info = session.GetCurrentLocationInfo();

            worldState.CreateSpawn(
                worldState.PoolService.GetFreeID(PoolTypes.NPC),
                4693326,
                false,
                new Vector3(session.ActiveActor.Position.X + 10, session.ActiveActor.Position.Y, session.ActiveActor.Position.Z),
                "Toxic Sheepsquach",
                NPCs.NPC_A_SheepSquach,
                null,
                RaceList.GiantSheepsquatch,
                true,
                NPCs.NPC_A_SheepSquach,
                info.Item1,
                info.Item3);
        }

        public void SpawnAGraftonMonster(AccountSession session)
        {
            var info = session.GetCurrentLocationInfo();

            // Unlike the other at-actor spawns, this one uses the player's exact position with no
            // offset.
            worldState.CreateSpawn(
                worldState.PoolService.GetFreeID(PoolTypes.NPC),
                1153510,
                false,
                new Vector3(session.ActiveActor.Position.X, session.ActiveActor.Position.Y, session.ActiveActor.Position.Z),
                "Grafton Monster",
                NPCs.NPC_Grafton_Monster,
                null,
                RaceList.Wendigo,
                true,
                NPCs.NPC_A_Grafton,
                info.Item1,
                info.Item3);
        }

        public Actor SpawnAScorchbeastQueen(AccountSession session, Vector3 position = default, bool startAirborne = true)
        {
            // The queen's resource comes from its form id, and an unresolved resource throws
            // before anything is spawned.
            uint resourceId = worldState.DataService.GetResourceIDByFormID(277615);
            if (resourceId == 0) { throw new InvalidOperationException("Scorchbeast Queen model resource could not be resolved."); }

            Actor queen = worldState.CreateSpawn(
                worldState.PoolService.GetFreeID(PoolTypes.NPC),
                resourceId,
                false,
                position,
                "Scorchbeast Queen",
                NPCs.NPC_ETB__ScorchedQuen,
                null,
                RaceList.A_Scorchbeast,
                true,
                NPCs.NPC_ETB__ScorchedQuen,
                WorldStateService.Appalachia,
                Vector3.Zero);
            // CreateSpawn set ReferenceFormID to the resource id, so the form id is written back
            // here.
            queen.ReferenceFormID = 277615;

            // Airborne setup is on by default for this spawn, while PrepareScorchbeastQueen used
            // alone defaults to grounded.
            PrepareScorchbeastQueen(queen, startAirborne);

            worldState.Inventories.AddItem(queen.EntityId, 5435128, 1, 2, false, default, true, true, null, true);
            worldState.Inventories.AddItem(queen.EntityId, 5435130, 9999, -2, false, default, true, true, null, true, true);

            return queen;
        }

        /// <summary>
        /// Does nothing for null. Roaming is given a range of 4096, and flying is enabled, but the
        /// actor is only put in the air when startAirborne is set.
        /// </summary>
        public void PrepareScorchbeastQueen(Actor sbq, bool startAirborne = false)
        {
            if (sbq == null) { return; }
            sbq.SetActorKeyWord(1, true);
            sbq.AI?.SetCanFlee(false);
            sbq.AI?.SetCanUseCover(false);
            sbq.AI?.SetCanRoam(true);
            sbq.AI?.SetRoamRange(4096f);
            sbq.AI?.SetAggression(true);
            sbq.AI?.SetAlwaysActive(true);
            sbq.AI?.SetCanFly(true);
            if (startAirborne)
            {
                sbq.AI?.SetIsFlying(true);
                sbq.AI?.SetFlyState(FlyState.Until_Suspend);
            }
        }

        /// <summary>
        /// Does nothing for null. The furniture exit comes first, then the AI is woken and allowed
        /// to roam.
        /// </summary>
        public void ReleaseQueenFromFurniture(Actor queen)
        {
            if (queen == null) { return; }
            queen.ExitFurniture(4f);
            queen.AI?.SetSleeping(false);
            queen.AI?.SetInFurniture(false);
            queen.AI?.SetCanRoam(true);
        }

        public Actor SpawnWendigoColossus(AccountSession session, Vector3 position = default)
        {
            (uint destination, _, Vector3 angle) = session.GetCurrentLocationInfo();
            // A default position is used as is, so the colossus appears at the zero vector, with
            // the session's location and rotation.
            Actor colossus = worldState.CreateSpawn(
                worldState.PoolService.GetFreeID(PoolTypes.NPC),
                5744228,
                false,
                new Vector3(position.X, position.Y, position.Z),
                "Wendigo Colossus",
                NPCs.NPC_Wendigo_Queen,
                null,
                RaceList.GiantWendigo,
                true,
                NPCs.NPC_Wendigo,
                destination,
                angle);

            colossus.SetActorKeyWord(1, true);
            worldState.Inventories.AddItem(colossus.EntityId, 5604109, 1, 2, false, default, true, true, null, true);
            worldState.Inventories.AddItem(colossus.EntityId, 5604085, 9999, -2, false, default, true, true, null, true, true);
            colossus.AI?.SetAlwaysActive(true);
            colossus.AI?.SetAggression(true);
            colossus.AI?.SetCanFlee(false);
            colossus.AI?.SetCanUseCover(false);
            colossus.AI?.SetCanRoam(true);
            colossus.AI?.SetRoamRange(4096f);
            return colossus;
        }

        public Actor SpawnAnExtraCrispyScorchbeast(Actor startingTarget, Vector3 position = default)
        {
            // Health 1500 is passed as the base, but the record, elite rank and difficulty can
            // still change it inside CreateSpawn.
            Actor beast = worldState.CreateSpawn(
                worldState.PoolService.GetFreeID(PoolTypes.NPC),
                619708,
                false,
                position,
                "Extra Crispy",
                NPCs.NPC_D_Scorchbeast,
                null,
                RaceList.A_Scorchbeast,
                true,
                NPCs.NPC_D_Scorchbeast,
                WorldStateService.Appalachia,
                Vector3.Zero,
                baseHealth: 1500f);

            beast.SetActorKeyWord(1, true);
            // This call pins health at exactly 1500 after those adjustments.
            beast.SetHealth(1500f, "DefaultCrispy");

            beast.AI.SetCanFlee(false);
            beast.AI.SetCanUseCover(false);
            beast.AI.SetCanRoam(true);
            beast.AI.SetRoamRange(4096f);
            beast.AI.SetAggression(true);
            beast.AI.SetAlwaysActive(true);
            beast.AI.SetCanRaidStructures(false);
            beast.AI.SetStreamsOwnCells(true);
            beast.AI.ApplyRacialDefaultValues();
            // The race is queried by form id, and the NPC_ record passed with it is null.
            var extraCrispyRace = worldState.DataService.QueryOne<RACE>(r => r.FormID == 105877u);
            beast.AI.ApplyRacialValues(extraCrispyRace, true, null);
            beast.AI.SetCanFly(true);
            beast.AI.SetIsFlying(false);
            beast.AI.SetFlyState(FlyState.Off);

            // Stop the combat music for the killer when the beast dies.
            beast.AI.AddTrigger(AINodeActions.Died, (id, node, target) =>
            {
                if (target.IsSessionBound)
                {
                    target.Session.ActiveActor.TryRemoveMusicType(MusicTypes.CombatMissileSilo);
                }
            });

            worldState.Inventories.AddItem(beast.EntityId, 7073, 1, 2, false, default, true, true, null, true);
            worldState.Inventories.AddItem(beast.EntityId, 7076, 9999, -2, false, default, true, true, null, true, true);

            if (startingTarget != null)
            {
                worldState.MusicManager.ApplyMusicOnPlayer(startingTarget, MusicTypes.CombatMissileSilo);
            }

            worldState.Inventories.AddItem(beast.EntityId, 1100958, 1, 2, false, default, true, true, null, true);
            worldState.Inventories.AddItem(beast.EntityId, 1146041, 9999, -2, false, default, true, true, null, true, true);
            // SetReady comes before PrepareBabylonCreature, so that method skips racial
            // re-application and only applies its behaviour settings.
            beast.AI.SetReady();
            PrepareBabylonCreature(beast);
            if (startingTarget != null)
            {
                // The target is set last, after every AI flag is configured.
                beast.AI.SetCombatTarget(startingTarget);
            }
            return beast;
        }

        public void SpawnASuperMutantGhoulAtActor(AccountSession session)
        {
            var info = session.GetCurrentLocationInfo();
            worldState.CreateSpawn(
                worldState.PoolService.GetFreeID(PoolTypes.NPC),
                480055,
                false,
                new Vector3(session.ActiveActor.Position.X + 10, session.ActiveActor.Position.Y, session.ActiveActor.Position.Z),
                "ghoulmutant",
                NPCs.NPC_A_FeralGhoul_Renewer,
                null,
                RaceList.FeralGhoul,
                true,
                NPCs.NPC_A_FeralGhoul_Renewer,
                info.Item1,
                info.Item3);
        }

        public void SpawnAChickenAtActor(AccountSession session)
        {
            var infoo = session.GetCurrentLocationInfo();

            worldState.CreateSpawn(
                worldState.PoolService.GetFreeID(PoolTypes.NPC),
                4084512,
                false,
                new Vector3(session.ActiveActor.Position.X + 10, session.ActiveActor.Position.Y, session.ActiveActor.Position.Z),
                "Colonel Sanders",
                NPCs.NPC_A_Chicken,
                null,
                RaceList.Chicken,
                true,
                NPCs.NPC_BG_FSOUskeleton,
                infoo.Item1,
                infoo.Item3,
                reconTargetEnabled: false,
                uikeyword0: 0x8000_0000u,
                baseHealth: 150);
        }

        public void SpawnEyebotAtActor(AccountSession session)
        {
            var info = session.GetCurrentLocationInfo();

            NPCs npc = NPCs.NPC_Eyebot;

            // The eyebot spawns 300 units above and 10 along X from the player, follows them, and
            // then has an instant effect cast on itself.
            var eyebot = worldState.CreateSpawn(
                worldState.PoolService.GetFreeID(PoolTypes.NPC),
                5636263,
                false,
                new Vector3(session.ActiveActor.Position.X + 10, session.ActiveActor.Position.Y, session.ActiveActor.Position.Z + 300),
                "eyebot",
                npc,
                null,
                RaceList.Mechanist,
                true,
                NPCs.NPC_A_EyebotGS,
                info.Item1,
                info.Item3,
                uikeyword0: 0x90000000u,
                baseHealth: 150);

            eyebot.AI.Follow(session.ActiveActor);
            worldState.ActiveEffect(1189412, 1191531, eyebot.EntityId, eyebot.EntityId, 0, uint.MaxValue, CastingSource.Instant);
        }

        public void SpawnATurretAtActor(AccountSession session)
        {
            var info = session.GetCurrentLocationInfo();

            // The empty name makes CreateSpawn fall back to the enum member's name.
            var turret = worldState.CreateSpawn(
                worldState.PoolService.GetFreeID(PoolTypes.NPC),
                733238,
                false,
                new Vector3(session.ActiveActor.Position.X + 10, session.ActiveActor.Position.Y, session.ActiveActor.Position.Z),
                "",
                NPCs.NPC_000000F9,
                null,
                RaceList.Turret,
                true,
                NPCs.NPC_000000F9,
                info.Item1,
                info.Item3);

            // Link the turret to its owner and clear its faction rank.
            turret.UpdateComponent<ExtraDataCoreSnapshotComponent>(item =>
            {
                // Adds a transient linked reference from the turret to the player's entity, and a
                // faction change with rank -1 at faction index 0.
                item.AddExtraDatas([
                    new ExtraDataLinkedRef
                    {
                        ExtraDataType = ExtraData.DataLinkedRef,
                        linkCount = 1,
                        bTransientRef = true,
                        refDatas =
                        [
                            new() { KeywordIndex = 625, RefID = session.ActiveActor.EntityId }
                        ]
                    },
                    new ExtraDataFactionChanges
                    {
                        ExtraDataType = ExtraData.FactionChanges,
                        FactionChangeList = [new() { FactionIndex = 0, Rank = -1 }]
                    }]);
            });

            worldState.Inventories.AddItem(turret.EntityId, 3961227, 1, 2, false, default, true, true, null, true);
            worldState.Inventories.AddItem(turret.EntityId, 127608, 9999, -2, false, default, true, true, null, true, true);
            // The turret is held in place and owned by the player after its weapon and ammunition
            // are added.
            turret.AI.SetFixedPosition(true);
            turret.SetOwner(session.ActiveActor);
        }

        public void SpawnAWolf(AccountSession session, Vector3 position = default)
        {
            var info = session.GetCurrentLocationInfo();

            worldState.CreateSpawn(
                worldState.PoolService.GetFreeID(PoolTypes.NPC),
                1116743,
                false,
                position,
                "wolf",
                NPCs.NPC_A_FrankTheWolf,
                null,
                RaceList.FrankTheWolf,
                true,
                NPCs.NPC_A_FrankTheWolf,
                info.Item1,
                info.Item3);
        }

        public void SpawnImposterSheepsquatch(AccountSession session, Vector3 position)
        {
            var info = session.GetCurrentLocationInfo();

            // Two of these mods also force an inventory item onto the imposter.
            List<oMod> oMods =
            [
                new oMod { oModId = 890675, oModData = new ExtraDataObjectInstance.ItemMods() },
                new oMod { oModId = 820776, oModData = new ExtraDataObjectInstance.ItemMods() },
                new oMod { oModId = 820777, oModData = new ExtraDataObjectInstance.ItemMods() },
                new oMod { oModId = 800368, oModData = new ExtraDataObjectInstance.ItemMods() },
                new oMod { oModId = 909324, oModData = new ExtraDataObjectInstance.ItemMods() },
                new oMod { oModId = 909325, oModData = new ExtraDataObjectInstance.ItemMods() },
                new oMod { oModId = 909327, oModData = new ExtraDataObjectInstance.ItemMods() },
                new oMod { oModId = 909326, oModData = new ExtraDataObjectInstance.ItemMods() },
                new oMod { oModId = 909328, oModData = new ExtraDataObjectInstance.ItemMods() },
                new oMod { oModId = 909329, oModData = new ExtraDataObjectInstance.ItemMods() },
                new oMod { oModId = 909330, oModData = new ExtraDataObjectInstance.ItemMods() },
                new oMod { oModId = 909433, oModData = new ExtraDataObjectInstance.ItemMods() },
                new oMod { oModId = 909434, oModData = new ExtraDataObjectInstance.ItemMods() },
                new oMod { oModId = 820780, oModData = new ExtraDataObjectInstance.ItemMods() },
                new oMod { oModId = 820778, oModData = new ExtraDataObjectInstance.ItemMods(), forcedInventoryItems = [914010] },
                new oMod { oModId = 820779, oModData = new ExtraDataObjectInstance.ItemMods(), forcedInventoryItems = [914009] },
                new oMod { oModId = 2381517, oModData = new ExtraDataObjectInstance.ItemMods() },
                new oMod { oModId = 4180829, oModData = new ExtraDataObjectInstance.ItemMods() }
            ];

            NPCDefinition npcDefinition = new()
            {
                achrID = 0,
                npc = NPCs.NPC_Imposter_Sheepsquatch_Summons1,
                npcID = 4695726,
                spawnlocationCell = session.ActiveActor.LocationId,
                position = position,
                race = RaceList.Imposter_Sheepsquatch_Summons,
                oMods = oMods,
                Name = "Imposter Sheepsquatch",
                dialog = [],
                templateNPC = NPCs.NPC_I_N_Sheepquatch
            };

            // The imposter is built from the definition, at the given position in the player's
            // current location.
            Actor imposter = worldState.NPCDataHelper.BuildNPC(
                npcDefinition,
                false,
                false);

            worldState.Inventories.AddItem(imposter.EntityId, 906417, 1, -2, false, default, true, true, null, true);
            worldState.Inventories.AddItem(imposter.EntityId, 906423, 9999, -2, false, default, true, true, null, true);

            // Every time the Walking action fires, the weapon-drawn flag is cleared again.
            imposter.AI.AddTrigger(AINodeActions.Walking, (id, node, target) =>
                imposter.UpdateComponent<RemoteServerActorBehaviorComponent>(item =>
                    item.BehaviorComponent.WeaponDrawn = false));
        }

        public void SpawnAHandyAtActor(AccountSession session, string AIName = "Mr. Handy", Vector3 position = default)
        {
            var info = session.GetCurrentLocationInfo();

            // A zero position, including the default, means 10 units along X from the player.
            Vector3 pos = position;
            if (position == Vector3.Zero)
            {
                pos = new Vector3(session.ActiveActor.Position.X + 10, session.ActiveActor.Position.Y, session.ActiveActor.Position.Z);
            }

            worldState.CreateSpawn(
                worldState.PoolService.GetFreeID(PoolTypes.NPC),
                7,
                false,
                pos,
                AIName,
                NPCs.NPC_A_Assaultron_RWG_PPA_Center,
                null,
                RaceList.Taskforce_Burns_Assaultron,
                false,
                NPCs.NPC_A_MrHandy,
                info.Item1,
                info.Item3)
            .UpdateComponent<ExtraDataCoreSnapshotComponent>(item =>
            {
                // ModCount 16 matches the sixteen entries in the list, some of which repeat an
                // index with different data indices.
                item.AddExtraDatas([
                    new ExtraDataObjectInstance()
                    {
                        ExtraDataType = ExtraData.ObjectInstance,
                        ItemIndex = 0,
                        ItemInstanceLevel = 0,
                        DurabilityRoll = 1f,
                        ModCount = 16,
                        ModList =
                        [
                            new(){ index = 7602, ModData_Index = 2, ModData_Disabled = false },
                            new(){ index = 7601, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 7600, ModData_Index = 1, ModData_Disabled = false },
                            new(){ index = 7784, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 7783, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 7775, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 7781, ModData_Index = 2, ModData_Disabled = false },
                            new(){ index = 7781, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 7781, ModData_Index = 1, ModData_Disabled = false },
                            new(){ index = 7780, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 7761, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 7721, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 7720, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 7774, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 7774, ModData_Index = 1, ModData_Disabled = false },
                            new(){ index = 7774, ModData_Index = 2, ModData_Disabled = false },
                        ]
                    },
                    new ExtraDataLinkedRef()
                    {
                        ExtraDataType = ExtraData.DataLinkedRef,
                        linkCount = 1,
                        bTransientRef = true,
                        refDatas =
                        [
                            new() { KeywordIndex = 711, RefID = 3857969 }
                        ]
                    }
                ]);
            });
        }

        public void ForceIdleAnimation(Actor actor, uint actionFormID, uint idleFormID)
        {
            actor.UpdateComponent<RemoteServerActorBehaviorComponent>(item =>
            {
                // Action and behaviour timestamps both take the current world timestamp, and the
                // sequence id is always 1.
                item.BehaviorComponent.NetAction_ActionId = actionFormID;
                item.BehaviorComponent.NetAction_IdleFormID = idleFormID;
                item.BehaviorComponent.NetAction_ActionTimeStamp = worldState.Timestamp;
                item.BehaviorComponent.NetAction_SequenceId = 1;
                item.BehaviorComponent.TimeStamp = worldState.Timestamp;
            });
        }

        public void ToggleDrawWeapon(Actor actor)
        {
            actor.UpdateComponent<RemoteServerActorBehaviorComponent>(item =>
            {
                // The culled flag is always set to the opposite of the drawn flag.
                if (item.BehaviorComponent.WeaponDrawn)
                {
                    item.BehaviorComponent.WeaponDrawn = false;
                    item.BehaviorComponent.WeaponIsCulled = true;
                }
                else
                {
                    item.BehaviorComponent.WeaponIsCulled = false;
                    item.BehaviorComponent.WeaponDrawn = true;
                }
            });
        }

        public void ASettlementNeedsOurHelp(AccountSession session, Vector3 position = default)
        {
            // A null session returns before the nuke-zone call and the spawn.
            if (session == null) { return; }

            var info = session.GetCurrentLocationInfo();
            worldState.NukeZones.MysteriousStranger(session);

            Vector3 pos = new Vector3(session.ActiveActor.Position.X + 10, session.ActiveActor.Position.Y, session.ActiveActor.Position.Z);
            Actor preston = worldState.CreateSpawn(
                worldState.PoolService.GetFreeID(PoolTypes.NPC),
                1923035,
                false,
                pos,
                "Preston Garvey",
                NPCs.NPC_PrestonGarvey,
                null,
                RaceList.HumansRace,
                true,
                NPCs.NPC_PrestonGarvey,
                info.Item1,
                info.Item3);

            // Each weapon is added twice: first with an object-instance mod entry, then again with
            // the Equip transfer reason, before Equip is called.
            worldState.Inventories.AddItem(preston.EntityId, 1129928, 1, -2, true, default, false, true,
                [
                    new ExtraDataObjectInstance
                    {
                        ExtraDataType = ExtraData.ObjectInstance,
                        DurabilityRoll = 1f,
                        ModCount = 1,
                        ItemIndex = 0,
                        ItemInstanceLevel = 0,
                        ModList = [new() { index = 3498 }]
                    }
                ], true, true);
            worldState.Inventories.AddItem(preston.EntityId, 1129928, 1, -2, true, ItemTransferReason.Equip, false, false, null, false, true);
            worldState.Inventories.Equip(preston.EntityId, true, 1129928, false, false);

            worldState.Inventories.AddItem(preston.EntityId, 732557, 1, -2, true, default, false, true,
                [
                    new ExtraDataObjectInstance
                    {
                        ExtraDataType = ExtraData.ObjectInstance,
                        DurabilityRoll = 1f,
                        ModCount = 1,
                        ItemIndex = 0,
                        ItemInstanceLevel = 0,
                        ModList = [new() { index = 3498 }]
                    }
                ], true, true);
            worldState.Inventories.AddItem(preston.EntityId, 732557, 1, -2, true, ItemTransferReason.Equip, false, false, null, false, true);
            worldState.Inventories.Equip(preston.EntityId, true, 732557, false, false);
        }

        public void SpawnProtectron(AccountSession session)
        {
            // The pod's id comes from the entity pool, and the pod is placed in Appalachia at the
            // player's position with zero rotation.
            var spawnFurn = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);
            var pod = worldState.ObjectManager.CreateAndSpawnObject(
                spawnFurn,
                1051861,
                1051861,
                1f,
                new Vector3(0, 0, 0),
                session.ActiveActor.Position,
                WorldStateService.Appalachia);

            // The protectron spawns at the pod's position one delay after the pod, using the
            // location and rotation current when the timer fires.
            timerService.CreateTimer(10, id =>
            {
                // Spawn the protectron in its pod once the pod exists.
                var (curLocId, _, curRot) = session.GetCurrentLocationInfo();
                var protectron = worldState.CreateSpawn(
                    worldState.PoolService.GetFreeID(PoolTypes.NPC),
                    1075975,
                    false,
                    pod.Position,
                    "protectron",
                    NPCs.NPC_A_Protectron,
                    null,
                    RaceList.Protectron,
                    true,
                    NPCs.NPC_A_Protectron,
                    curLocId,
                    curRot);

                protectron.UpdateComponent<ActorCoreSnapshotComponent>(item =>
                {
                    item.InteractingWithFurniture = true;
                    item.OccupiedFurnitureId = spawnFurn;
                    item.DesiredFurnitureId = spawnFurn;
                });

                // Step out of the pod and follow the player.
                timerService.CreateTimer(10, a =>
                {
                    // Stepping out keeps the pod as the desired furniture, and following the
                    // player starts on the same tick.
                    protectron.UpdateComponent<ActorCoreSnapshotComponent>(item =>
                    {
                        item.InteractingWithFurniture = false;
                        item.ExitingFurniture = true;
                        item.DesiredFurnitureId = spawnFurn;
                    });
                    protectron.AI.Follow(session.ActiveActor);
                });

                // An empty, non-transient linked-reference block is sent with the mods.
                var idlemarkerdata = new ExtraDataLinkedRef
                {
                    ExtraDataType = ExtraData.DataLinkedRef,
                    linkCount = 0,
                    bTransientRef = false,
                    refDatas = []
                };

                protectron.UpdateComponent<ExtraDataCoreSnapshotComponent>(item =>
                {
                    item.AddExtraDatas([
                        new ExtraDataObjectInstance()
                        {
                            ExtraDataType = ExtraData.ObjectInstance,
                            ItemIndex = 0,
                            ItemInstanceLevel = 0,
                            DurabilityRoll = 1f,
                            ModList =
                            [
                                new(){ index = 7693, ModData_Index = 0, ModData_Disabled = false },
                                new(){ index = 7722, ModData_Index = 0, ModData_Disabled = false },
                                new(){ index = 7701, ModData_Index = 0, ModData_Disabled = false },
                                new(){ index = 7700, ModData_Index = 0, ModData_Disabled = false },
                                new(){ index = 7699, ModData_Index = 0, ModData_Disabled = false },
                                new(){ index = 7698, ModData_Index = 0, ModData_Disabled = false },
                                new(){ index = 7697, ModData_Index = 0, ModData_Disabled = false },
                                new(){ index = 7703, ModData_Index = 0, ModData_Disabled = false },
                                new(){ index = 7702, ModData_Index = 0, ModData_Disabled = false },
                                new(){ index = 6882, ModData_Index = 0, ModData_Disabled = false },
                                new(){ index = 6883, ModData_Index = 0, ModData_Disabled = false },
                                new(){ index = 7696, ModData_Index = 0, ModData_Disabled = false },
                                new(){ index = 7068, ModData_Index = 0, ModData_Disabled = false },
                                new(){ index = 7067, ModData_Index = 0, ModData_Disabled = false },
                                new(){ index = 7587, ModData_Index = 1, ModData_Disabled = false },
                                new(){ index = 7586, ModData_Index = 0, ModData_Disabled = false },
                                new(){ index = 7065, ModData_Index = 0, ModData_Disabled = false },
                                new(){ index = 7066, ModData_Index = 0, ModData_Disabled = false },
                            ]
                        },
                        idlemarkerdata,
                        new ExtraDataFactionChanges
                        {
                            ExtraDataType = ExtraData.FactionChanges,
                            FactionIndex = 0,
                            FactionChangeList = [new() { Rank = 0, FactionIndex = 65 }]
                        }
                    ]);
                });
            });
        }

        public Actor SpawnAVendorBot(Vector3 position, Vector3 angle, NPCs baseNPC, uint npcID, uint npcResource, uint idlemarker, uint faction)
        {
            // With lookupResid the resource comes from npcID, so npcResource is not used for the
            // actor. Passing boss means 3 stars, 2.5 times health and the elite name.
            Actor vendor = worldState.CreateSpawn(
                npcID,
                npcResource,
                true,
                position,
                "VendorBot",
                NPCs.NPC_VendorBot,
                null,
                RaceList.Protectron,
                false,
                baseNPC,
                WorldStateService.Appalachia,
                angle,
                isProtected: true,
                playerProtected: true,
                boss: true,
                uikeyword1: 262144);

            // Link the idle marker when there is one, otherwise send an empty link.
            ExtraDataLinkedRef idlemarkerdata;
            // An idle marker of 0 sends an empty, non-transient link in place of one with one
            // reference.
            if (idlemarker != 0)
            {
                idlemarkerdata = new ExtraDataLinkedRef
                {
                    ExtraDataType = ExtraData.DataLinkedRef,
                    linkCount = 1,
                    bTransientRef = true,
                    refDatas = [new() { KeywordIndex = 0, RefID = idlemarker }]
                };
            }
            else
            {
                idlemarkerdata = new ExtraDataLinkedRef
                {
                    ExtraDataType = ExtraData.DataLinkedRef,
                    linkCount = 0,
                    bTransientRef = false,
                    refDatas = []
                };
            }

            vendor.UpdateComponent<ExtraDataCoreSnapshotComponent>(item =>
            {
                // Faction changes use the caller's faction index at rank 0.
                item.AddExtraDatas([
                    new ExtraDataObjectInstance()
                    {
                        ExtraDataType = ExtraData.ObjectInstance,
                        ItemIndex = 0,
                        ItemInstanceLevel = 0,
                        DurabilityRoll = 1f,
                        ModCount = 18,
                        ModList =
                        [
                            new(){ index = 7693, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 7722, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 7701, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 7700, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 7699, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 7698, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 7697, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 7703, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 7702, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 6882, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 6883, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 7696, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 7068, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 7067, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 7587, ModData_Index = 1, ModData_Disabled = false },
                            new(){ index = 7586, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 7065, ModData_Index = 0, ModData_Disabled = false },
                            new(){ index = 7066, ModData_Index = 0, ModData_Disabled = false },
                        ]
                    },
                    idlemarkerdata,
                    new ExtraDataFactionChanges
                    {
                        ExtraDataType = ExtraData.FactionChanges,
                        FactionIndex = 0,
                        FactionChangeList = [new() { Rank = 0, FactionIndex = faction }]
                    }
                ]);
            });
            return vendor;
        }

        public void NPCDialogHandler(AccountSession session, uint npc)
        {
            // A scene started by the dialogue manager takes priority. The switch below runs only
            // when the actor is unknown or no scene starts.
            if (worldState.ActorManager.TryGetActor(npc, out Actor npcActor)
                && worldState.DialogueManager.StartDialogueSceneForActor(session, npcActor, null, true))
            {
                return;
            }

            // Hardcoded greetings for actors whose scenes aren't linked.
            switch (npc)
            {
                case 0x00498886:
                    worldState.DialogueManager.PlayDialog(
                        4123308,
                        npc,
                        session.ActiveActor);
                    // This case plays one shared line, then a second line chosen by the player's
                    // character gender.
                    if (session.ActiveActor.CharGen.IsFemale)
                    {
                        worldState.DialogueManager.PlayDialog(
                            4129488,
                            npc,
                            session.ActiveActor);
                    }
                    else
                    {
                        worldState.DialogueManager.PlayDialog(
                            4129487,
                            npc,
                            session.ActiveActor);
                    }
                    break;
                case 0x0044D49E:
                    // This case queues a radio sound message to the session instead of playing a
                    // dialogue line. Ids not listed do nothing.
                    var radioCueData = MessageTransformer.New<PlayQuestRadioSound>(item =>
                    {
                        item.SoundID = 5600965;
                        item.ElapsedTime = 0;
                    });
                    worldState.QueueService.Queue(session, radioCueData);
                    break;
                case 0xDF000001:
                    worldState.DialogueManager.PlayDialog(
                        4572276,
                        npc,
                        session.ActiveActor);
                    break;
                case 0x005C54DE:
                    worldState.DialogueManager.PlayDialog(
                        3957527,
                        npc,
                        session.ActiveActor);
                    break;
            }
        }

        public void SpawnASuicider(AccountSession session)
        {
            // An NPC-pool id is used for both the placeholder object at the origin and the NPC
            // built at the player's position.
            var spawnId = worldState.PoolService.GetFreeID(PoolTypes.NPC);
            worldState.ObjectManager.CreateAndSpawnObject(
                spawnId,
                1355352,
                1355352,
                1f,
                new Vector3(0f, 0f, 0f),
                new Vector3(0f, 0f, 0f),
                WorldStateService.Appalachia);

            var npc = worldState.NPCDataHelper.BuildNPC(
                spawnId,
                1355352,
                0,
                "Supermutant Suicider",
                NPCs.NPC_0000021F,
                RaceList.SuperMutantRace,
                NPCs.NPC_000000D7_Protectron_Garvey,
                WorldStateService.Appalachia,
                null,
                session.ActiveActor.Position,
                new Vector3(0f, 0f, 0f),
                null,
                true);

            // Roaming is switched off before the two items are added with the Equip transfer
            // reason.
            npc.AI.SetCanRoam(false);
            worldState.Inventories.AddItem(npc.EntityId, 1320029, 1, -2, true, ItemTransferReason.Equip, false, false, null, false, true);
            worldState.Inventories.AddItem(npc.EntityId, 6186849, 1, -2, true, ItemTransferReason.Equip, false, false, null, false, true);
        }

        public Actor CreateBot(Vector3 position, uint location = WorldStateService.Appalachia)
        {
            var type = MersenneRandom.Random(0, 13);
            Actor bot = null;

            List<NPCs> randomVaultDwellers = [NPCs.NPC_BP__Russet, NPCs.NPC_C_VaultDweller_Male01, NPCs.NPC_RS__Herbert, NPCs.NPC_RS__Kah, NPCs.NPC_CDF__Rico, NPCs.NPC_RS__Ramon, NPCs.NPC_RS__Michael, NPCs.NPC_RS__Cindy, NPCs.NPC_RS__Elizabeth, NPCs.NPC_G11__Anthony, NPCs.NPC_RS__Gertrude, NPCs.NPC_CDF__Smitty, NPCs.NPC_RS__Charles, NPCs.NPC_RS__Finn];

            // The entity id comes from the entity pool rather than the NPC pool. The same random
            // dweller is both npc and base creature.
            bot = worldState.CreateSpawn(
                worldState.PoolService.GetFreeID(PoolTypes.ENTITY),
                7,
                false,
                position,
                "Vault 51 Dweller",
                randomVaultDwellers[type],
                null,
                RaceList.HumansRace,
                true,
                randomVaultDwellers[type],
                location,
                Vector3.Zero);

            // Give the bot a modded weapon and ammo.
            worldState.Inventories.AddItem(bot.EntityId, 585967, 1, 2, false, default, true, true,
                [GetExtraData([4671948, 4671950, 4671949], 4), new ExtraDataAmmo { ExtraDataType = ExtraData.Ammo, AmmoCount = 1 }], true);
            worldState.Inventories.AddItem(bot.EntityId, 1897085, 9999, -2, false, default, true, true, null, true, true);
            return bot;
        }

        // Builds a single ExtraDataObjectInstance from a list of oMod IDs and a template index.
        public ExtraDataObjectInstance GetExtraData(List<uint> modIDs, byte templateIndex = 0)
        {
            var extraData = new ExtraDataObjectInstance();
            var converted = new List<ExtraDataObjectInstance.ItemMods>();
            // Each oMod form id is converted to its index through the data service, keeping list
            // order. An empty list gives a mod count of 0.
            foreach (var mod in modIDs)
            {
                converted.Add(new ExtraDataObjectInstance.ItemMods
                {
                    index = worldState.DataService.GetIndexOfoMod(mod),
                    ModData_Index = 0,
                    ModData_Disabled = false
                });
            }

            extraData.ExtraDataType = ExtraData.ObjectInstance;
            extraData.DurabilityRoll = 1f;
            // The count is cast to a byte, so a list of 256 mods would wrap to 0.
            extraData.ModCount = (byte)converted.Count;
            extraData.ItemIndex = templateIndex;
            extraData.ItemInstanceLevel = 50;
            extraData.ModList = converted;

            return extraData;
        }

        // Spawns one of ten random creatures and readies it as an aggressive roamer.
        public Actor BabylonRandomAI(Vector3 position)
        {
            // Values 1 to 10 pick one of ten creatures. An actor left null would pass the null
            // check in PrepareBabylonCreature.
            var type = MersenneRandom.Random(1, 11);
            Actor actor = null;

            switch (type)
            {
                case 1:
                    actor = worldState.CreateSpawn(
                        worldState.PoolService.GetFreeID(PoolTypes.NPC),
                        1153510,
                        false,
                        position,
                        "Grafton Monster",
                        NPCs.NPC_Grafton_Monster,
                        null,
                        RaceList.Wendigo,
                        true,
                        NPCs.NPC_A_Grafton,
                        WorldStateService.Appalachia,
                        new Vector3(0f, 0f, 0f));
                    // Only the Grafton and Wendigo cases receive inventory items.
                    worldState.Inventories.AddItem(actor.EntityId, 104785, 1, 2, false, default, true, true, null, true);
                    worldState.Inventories.AddItem(actor.EntityId, 104752, 9999, -2, false, default, true, true, null, true, true);
                    break;
                case 2:
                    actor = worldState.CreateSpawn(
                        worldState.PoolService.GetFreeID(PoolTypes.NPC),
                        4143278,
                        false,
                        position,
                        "Mutant Hound",
                        NPCs.NPC_A_Werewing,
                        null,
                        RaceList.MutantHound,
                        true,
                        NPCs.NPC_AssaultronPetRemix,
                        WorldStateService.Appalachia,
                        new Vector3(0f, 0f, 0f));
                    break;
                case 3:
                    actor = worldState.CreateSpawn(
                        worldState.PoolService.GetFreeID(PoolTypes.NPC),
                        5744228,
                        false,
                        position,
                        "Wendigo Colossus",
                        NPCs.NPC_Wendigo_Queen,
                        null,
                        RaceList.GiantWendigo,
                        true,
                        NPCs.NPC_Wendigo,
                        WorldStateService.Appalachia,
                        new Vector3(0f, 0f, 0f));
                    worldState.Inventories.AddItem(actor.EntityId, 5604109, 1, 2, false, default, true, true, null, true);
                    worldState.Inventories.AddItem(actor.EntityId, 5604085, 9999, -2, false, default, true, true, null, true, true);
                    break;
                case 4:
                    actor = worldState.CreateSpawn(
                        worldState.PoolService.GetFreeID(PoolTypes.NPC),
                        4268197,
                        false,
                        position,
                        "Toxic Sheepsquatch",
                        NPCs.NPC_A_SheepSquach,
                        null,
                        RaceList.GiantSheepsquatch,
                        true,
                        NPCs.NPC_LvlSheepSquach,
                        WorldStateService.Appalachia,
                        new Vector3(0f, 0f, 0f));
                    break;
                case 5:
                    actor = worldState.CreateSpawn(
                        worldState.PoolService.GetFreeID(PoolTypes.NPC),
                        1254616,
                        false,
                        position,
                        "Mongrel",
                        NPCs.NPC_A_RabidFox,
                        null,
                        RaceList.Mongrel,
                        true,
                        NPCs.NPC_L__SuperMutant,
                        WorldStateService.Appalachia,
                        new Vector3(0f, 0f, 0f));
                    break;
                case 6:
                    actor = worldState.CreateSpawn(
                        worldState.PoolService.GetFreeID(PoolTypes.NPC),
                        4786032,
                        false,
                        position,
                        "Mothman",
                        NPCs.NPC_A_Mothman,
                        null,
                        RaceList.Mothman,
                        true,
                        NPCs.NPC_A_Mothman,
                        WorldStateService.Appalachia,
                        new Vector3(0f, 0f, 0f));
                    break;
                case 7:
                    actor = worldState.CreateSpawn(
                        worldState.PoolService.GetFreeID(PoolTypes.NPC),
                        4144967,
                        false,
                        position,
                        "Mirelurk",
                        NPCs.NPC_A_Mirelurk,
                        null,
                        RaceList.Mirelurk,
                        true,
                        NPCs.NPC_A_Macnuckle,
                        WorldStateService.Appalachia,
                        new Vector3(0f, 0f, 0f));
                    break;
                case 8:
                    actor = worldState.CreateSpawn(
                        worldState.PoolService.GetFreeID(PoolTypes.NPC),
                        4141749,
                        false,
                        position,
                        "Angler",
                        NPCs.NPC_A_Angler,
                        null,
                        RaceList.Angler,
                        true,
                        NPCs.NPC_A_AnglerRemix,
                        WorldStateService.Appalachia,
                        new Vector3(0f, 0f, 0f));
                    break;
                case 9:
                    actor = worldState.CreateSpawn(
                        worldState.PoolService.GetFreeID(PoolTypes.NPC),
                        5675648,
                        false,
                        position,
                        "Rad Scorpion",
                        NPCs.NPC_A_RadScorpion,
                        null,
                        RaceList.RadScorpion,
                        true,
                        NPCs.NPC_LvlRadScorpion,
                        WorldStateService.Appalachia,
                        new Vector3(0f, 0f, 0f));
                    break;
                case 10:
                    actor = worldState.CreateSpawn(
                        worldState.PoolService.GetFreeID(PoolTypes.NPC),
                        5393517,
                        false,
                        position,
                        "Flatwoods Monster",
                        NPCs.NPC_A_Flatwoods,
                        null,
                        RaceList.Flatwoods,
                        true,
                        NPCs.NPC_A_DiscoPig,
                        WorldStateService.Appalachia,
                        new Vector3(0f, 0f, 0f));
                    break;
            }
            PrepareBabylonCreature(actor);
            return actor;
        }

        internal void PrepareBabylonCreature(Actor actor)
        {
            // Does nothing for a null AI. Racial values are applied only when the AI is not yet
            // Ready, so readied actors keep their settings.
            if (actor?.AI == null) { return; }

            if (!actor.AI.Ready)
            {
                actor.AI.ApplyRacialDefaultValues();
                // The race here comes from the actor's race form id directly, not through the race
                // enum mapping used by ReadyCombatAI.
                RACE race = worldState.DataService.Get<RACE>(actor.RaceFormId);
                if (race != null)
                {
                    actor.AI.ApplyRacialValues(race, true, worldState.DataService.Get<NPC_>(actor.baseNPCType.GetFormID()));
                }
            }

            // Marks the actor as nuclear winter, then sets it to fearless, roaming within 4096,
            // very aggressive, always active and ready.
            actor.IsNuclearWinter = true;
            actor.AI.SetCanFlee(false);
            actor.AI.SetCanRoam(true);
            actor.AI.SetRoamRange(4096f);
            actor.AI.SetAggressionLevel(AIDT_Aggression.VeryAggressive);
            actor.AI.SetAlwaysActive(true);
            actor.AI.SetReady();
        }

        public Actor CreateFakePlayer(bool isFemale, string playerName, Vector3 position, uint locationId)
        {
            NPCs playerToSpawn = NPCs.NPC_Empty;
            Actor fake = null;
            int randomPos = 0;
            var lobbyService = Services.ServiceHost.GetService<Services.ServiceClasses.LobbyService>();
            var malePlayers = new List<uint>
            {
                4022654,
                4022655,
                4022662,
                4022663,
                4022721
            };

            var maleDwellers = new List<NPCs>
            {
                NPCs.NPC_C_VaultDweller_Male01,
                NPCs.NPC_RS__Finn,
                NPCs.NPC_RS__Gertrude,
                NPCs.NPC_RS__Herbert,
                NPCs.NPC_CDF__Rico
            };

            var femalePlayers = new List<uint>
            {
                4022653,
                4022656,
                4022658,
                4022659,
                4022660,
                4022661,
                4022664,
                4022665
            };

            var femaleDwellers = new List<NPCs>
            {
                NPCs.NPC_RS__Kah,
                NPCs.NPC_G11__Anthony,
                NPCs.NPC_RS__Cindy,
                NPCs.NPC_CDF__Smitty,
                NPCs.NPC_RS__Charles,
                NPCs.NPC_RS__Ramon,
                NPCs.NPC_RS__Michael,
                NPCs.NPC_BP__Russet
            };

            var socialAvatars = new List<uint>
            {
                4_176_675,
                4_176_678,
                4_176_680,
                4_176_684,
                4_176_685,
                4_176_686,
                4_176_687,
                4_176_739,
                4_176_740,
                4_176_741,
                4_285_998,
                4_285_999,
                4_286_000,
                4_286_001,
                4_286_002,
            };

            // A random value passed to SimulateSocialData along with the name, a new GUID and a
            // random avatar.
            ulong dalaposition = (ulong)MersenneRandom.Random(0, 9999999);

            if (isFemale)
            {
                // The index is drawn over the player-id list's length, which equals the dweller
                // list's length: 8 for female, 5 for male.
                randomPos = MersenneRandom.Random(0, femalePlayers.Count);
                playerToSpawn = femaleDwellers[randomPos];
            }
            else
            {
                randomPos = MersenneRandom.Random(0, malePlayers.Count);
                playerToSpawn = maleDwellers[randomPos];
            }

            // Fake players are humans from the entity pool, with resource 7 and zero rotation.
            fake = worldState.CreateSpawn(
                worldState.PoolService.GetFreeID(PoolTypes.ENTITY),
                7,
                false,
                position,
                playerName,
                playerToSpawn,
                null,
                RaceList.HumansRace,
                true,
                playerToSpawn,
                locationId,
                Vector3.Zero);

            fake.Female = isFemale;
            lobbyService.SimulateSocialData(fake, dalaposition, playerName, Guid.NewGuid(), socialAvatars[MersenneRandom.Random(0, socialAvatars.Count)]);
            return fake;
        }

        // Follows the NPC's default templates to find the festive Scorched variant, rolling the
        // conditioned leveled list when it reaches one that contains it.
        private NPC_ ResolveScorchedVariant(uint npcId, uint locationId)
        {
            // Follows default templates through raw ESM records only. The walk ends at an unknown
            // record, a repeat, the festive id, or the first leveled list.
            var seen = new HashSet<uint>();
            while (npcId != 0 && seen.Add(npcId))
            {
                var npc = worldState.ESM.GetRawNpc(npcId);
                if (npc == null)
                {
                    return null;
                }
                // The check comes after the load, so a festive id whose record is missing still
                // returns null.
                if (npcId == FestiveScorched)
                {
                    return npc;
                }

                var list = worldState.ESM.GetRawLvln(npc.Defaulttemplate);
                if (list != null)
                {
                    // Only the first leveled list decides. A list that does not contain the
                    // festive Scorched ends the search with null.
                    if (!list.Levelednpclistentries.Any(entry => EntryReference(entry) == FestiveScorched))
                    {
                        return null;
                    }
                    // Entries with no conditions always pass. The others are checked against the
                    // spawn location through the story manager.
                    uint selected = SelectScorchedVariant(list, entry => entry.Conditions.Count == 0 ||
                        worldState.StoryManager.CheckConditions(entry.Conditions,
                            new StoryManagerEventData { locationId = locationId }, out _));
                    return worldState.ESM.GetRawNpc(selected);
                }
                npcId = npc.Defaulttemplate;
            }
            return null;
        }

        /// <summary>
        /// Uses the entry's direct reference, or the base data's reference when the direct one is
        /// 0.
        /// </summary>
        private static uint EntryReference(LVLN.LevelednpclistentriesStruct entry)
            => entry.Reference == 0 ? entry.Basedata.Reference : entry.Reference;

        // Returns the first entry whose conditions pass; 0 when none does.
        internal static uint SelectScorchedVariant(
            LVLN list, Func<LVLN.LevelednpclistentriesStruct, bool> passes)
        {
            // List order decides. For entries [X whose conditions fail, Y with none], the result
            // is Y. A list where nothing passes yields 0.
            foreach (var entry in list.Levelednpclistentries)
            {
                if (passes(entry))
                {
                    return EntryReference(entry);
                }
            }
            return 0u;
        }
    }
}
