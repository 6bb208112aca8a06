/*
 * Scripts that read and advance the per-player state of the MTNL01 and MTNM01 quests. Each looks
 * up a story teller with StoryTellers.Get for a player, a caster or a mine owner, checks which
 * stages have been reached, and then either shows a message or fills an alias and sets the next
 * stage. Session and object Run overloads forward to the actor overload, passing the session's
 * active actor or the target's interacting actor. MTNL01QuestScript and MTNM01QuestScript are
 * empty. The bait mine keeps per-instance flags so that its hazard and its detonation each happen
 * only once.
 */
using System.Linq;
using System.Numerics;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public sealed class MTNL01ExamineTrapPerkScript : AuthoredTriggerScriptBase
    {
        public override void Run(Server76.Logic.NetworkHandling.AccountSession session, TesObject target) => Run(session?.ActiveActor, target);
        public override void Run(TesObject target) => Run(target?.InteractingActor, target);
        public override void Run(Actor player, TesObject target)
        {
            // Only activation choice 0 goes on; any other choice, or a missing player or target,
            // ends the call with no effect.
            if (player == null || target == null || target.LastActivationChoice != 0) return;
            var st = worldStateService.StoryTellers.Get(player.EntityId, Common.FormIDRemapper.FormIndexLists.Quests.MTNL01);
            // Requires all of the following: MTNL01 active, stage 310 reached but not 400, the
            // target being the entity in alias 29, the same location, and a distance of at most
            // 512. The distance is compared in squared form against 262144.
            if (st?.Active != true || !st.HasStage(310) || st.HasStage(400) || target.EntityId != st.GetAliasEntityId(29) ||
                player.LocationId != target.LocationId || Vector3.DistanceSquared(player.Position, target.Position) > 512f * 512f) return;
            // An Intelligence of 5 or more shows the success message; a value of 4, for example,
            // shows the fail message.
            ShowMessage(player, ActorValue(player, "Intelligence") >= 5 ? "MTNL01_TrapWarningInt_Msg" : "MTNL01_TrapWarningIntFail_Msg");
        }
        public MTNL01ExamineTrapPerkScript(VMAD data, WorldStateService world) : base(data, world) { }
    }

    /// <summary>
    /// Every Run overload is empty, so activating this script changes nothing.
    /// </summary>
    public sealed class MTNL01QuestScript : ScriptBase
    {
        public override void Run(Server76.Logic.NetworkHandling.AccountSession session, TesObject target) { }
        public override void Run(Actor actor, TesObject target) { }
        public override void Run(TesObject target) { }
        public MTNL01QuestScript(VMAD data, WorldStateService world) : base(data, world) { }
    }

    public sealed class MTNM01QuestScript : ScriptBase
    {
        public override void Run(Server76.Logic.NetworkHandling.AccountSession session, TesObject target) { }
        public override void Run(Actor actor, TesObject target) { }
        public override void Run(TesObject target) { }
        public MTNM01QuestScript(VMAD data, WorldStateService world) : base(data, world) { }
    }

    public sealed class MTNM01_BaitMineScript : ScriptBase
    {
        /// <summary>
        /// detonated makes every later Run and trigger return early once the mine has fired.
        /// scentStarted limits the scent hazard to one start per instance.
        /// </summary>
        private bool detonated, scentStarted;
        public override bool PollsOnUpdate => true;
        public override void Run(TesObject mine)
        {
            if (mine == null || mine.Deleted || mine.Disabled || detonated) return;
            // Each Run call retries the scent start, which covers the case where the owner was not
            // yet known; once scentStarted is set, repeat calls do nothing.
            OnObjectSpawn(mine);
            // Every actor in the same location within 128 of the mine (squared distance 16384) is
            // treated as entering the trigger; OnTriggerEnter applies the remaining checks.
            foreach (var creature in worldStateService.ActorManager.GetActors())
                if (creature.LocationId == mine.LocationId && Vector3.DistanceSquared(creature.Position, mine.Position) <= 128f * 128f)
                    OnTriggerEnter(creature, mine);
        }
        public override void OnObjectSpawn(TesObject mine)
        {
            // If the owning actor cannot be found, scentStarted stays false so that a later call
            // can retry.
            if (scentStarted || mine == null || worldStateService.ActorManager.GetActor(mine.InstanceOwner) == null) return;
            scentStarted = true;
            var hazard = GetObjectProperty("MTNM01_BaitMineScentAttractorMeatHazard");
            if (hazard != 0U) worldStateService.CellManager.TriggerHazard(hazard, mine.Position, mine.LocationId, mine.InstanceOwner);
        }
        public override void OnTriggerEnter(Actor creature, TesObject mine)
        {
            if (detonated || mine == null || mine.Deleted || mine.Disabled || creature == null || creature.IsDead || !creature.IsAI || creature.LocationId != mine.LocationId) return;
            var keywords = worldStateService.DataService.Get<FLST>(GetObjectProperty("MTNM01_BaitMine_ActorKeywordList"));
            // Form ids are formatted as "0x" plus eight uppercase hex digits to match HasKeyword's
            // string form; for example, 0x1A2B becomes "0x00001A2B". A missing list blocks
            // detonation.
            if (keywords == null || !keywords.Formids.Any(keyword => creature.HasKeyword("0x" + keyword.ToString("X8")))) return;
            var actor = worldStateService.ActorManager.GetActor(mine.InstanceOwner); if (actor == null) return;
            // The flag is set before the stage change and the explosion, so any later call returns
            // early.
            detonated = true;
            var st = worldStateService.StoryTellers.Get(actor.EntityId, Common.FormIDRemapper.FormIndexLists.Quests.MTNM01);
            // The creature is recorded and stage 600 is set only when stage 500 has been reached
            // and 600 has not; the explosion happens either way.
            if (st?.Active == true && st.HasStage(500) && !st.HasStage(600)) { st.FillAlias(st.AliasNamed("BaitCreature"), creature.EntityId, 0, 0); st.SetStage(600); }
            worldStateService.Projectiles.DetonateExplosion(GetObjectProperty("MTNM01_Expl_BaitMine"), mine.Position, mine.LocationId, actor, 0);
            mine.Delete(null);
        }
        public MTNM01_BaitMineScript(VMAD data, WorldStateService world) : base(data, world) { }
    }

    public sealed class MTNM01_CannibalPerkEntryScript : ScriptBase
    {
        internal static readonly uint[] CannibalPerks = { 307801, 1907298, 1907299 };
        /// <summary>
        /// Perk 307801 counts choices 1 and 2 as eating, and the other two perks count choices 0
        /// and 2. For example, perk 1907298 with choice 1 returns false, and any unlisted perk also
        /// returns false.
        /// </summary>
        internal static bool IsEatChoice(uint perk, byte choice) => perk switch { 307801 => choice is 1 or 2, 1907298 or 1907299 => choice is 0 or 2, _ => false };
        public override void Run(Server76.Logic.NetworkHandling.AccountSession session, TesObject target) => Run(session?.ActiveActor, target);
        public override void Run(Actor player, TesObject target)
        {
            var st = player == null ? null : worldStateService.StoryTellers.Get(player.EntityId, Common.FormIDRemapper.FormIndexLists.Quests.MTNM01);
            // Requires stage 900 reached with neither 901 nor 1000, a dead actor of the
            // FeralGhoulRace race, and at least one listed perk that the player owns and whose eat
            // choice matches this activation.
            if (st?.Active != true || !st.HasStage(900) || st.HasStage(901) || st.HasStage(1000) || target is not Actor dead || !dead.IsDead ||
                dead.RaceFormId != GetObjectProperty("FeralGhoulRace") ||
                !CannibalPerks.Any(perk => IsEatChoice(perk, target.LastActivationChoice) && player.ActorPerkIndexes.Contains(worldStateService.DataService.GetPERKIndex(perk, worldStateService.WorldType)))) return;
            st.FillAlias(st.AliasNamed("GhoulCorpse"), dead.EntityId, 0, 0);
            st.SetStage(901);
            // Stage 903 is set only if it has not been reached already.
            if (!st.HasStage(903)) st.SetStage(903);
        }
        public MTNM01_CannibalPerkEntryScript(VMAD data, WorldStateService world) : base(data, world) { }
    }

    public sealed class MTNM01_ChemDartEffectScript : ScriptBase
    {
        /// <summary>
        /// Robot is tested first, then human, then yao guai. For example, a robot of the human race
        /// yields 310, and any other creature yields 312.
        /// </summary>
        internal static ushort Classify(bool robot, bool human, bool yaoGuai) => robot ? (ushort)310 : human ? (ushort)315 : yaoGuai ? (ushort)313 : (ushort)312;
        public override void OnEffectStart(Actor target, TesObject host, Actor caster, float magnitude, uint duration)
        {
            var st = caster == null ? null : worldStateService.StoryTellers.Get(caster.EntityId, Common.FormIDRemapper.FormIndexLists.Quests.MTNM01);
            // The caster's story teller is used, and it needs stage 300 reached with neither 350
            // nor 400.
            if (st?.Active != true || target == null || target.IsDead || !st.HasStage(300) || st.HasStage(350) || st.HasStage(400)) return;
            st.FillAlias(st.AliasNamed("KarmaCreature"), target.EntityId, 0, 0);
            // Robot status is tested through the ActorTypeRobot keyword in hex-string form, and
            // races are compared against the race property form ids.
            st.SetStage(Classify(target.HasKeyword("0x" + GetObjectProperty("ActorTypeRobot").ToString("X8")), target.RaceFormId == GetObjectProperty("HumanRace"),
                                          target.RaceFormId == GetObjectProperty("YaoGuaiRace")));
            st.SetStage(350);
        }
        public override void OnEffectFinish(Actor target, TesObject host, Actor caster)
        {
            var st = caster == null ? null : worldStateService.StoryTellers.Get(caster.EntityId, Common.FormIDRemapper.FormIndexLists.Quests.MTNM01);
            // Only the creature held in the KarmaCreature alias counts; an effect ending on any
            // other target is ignored.
            if (st?.Active != true || target == null || !st.HasStage(350) || st.HasStage(400) || st.GetAliasEntityId(st.AliasNamed("KarmaCreature")) != target.EntityId) return;
            // Stage 351 is set if the creature is dead when the effect ends, and 352 if it is
            // still alive.
            st.SetStage(target.IsDead ? (ushort)351 : (ushort)352);
        }
        public MTNM01_ChemDartEffectScript(VMAD data, WorldStateService world) : base(data, world) { }
    }

    public sealed class MTNM01_DeathclawFriendPerkScript : ScriptBase
    {
        public override void Run(Server76.Logic.NetworkHandling.AccountSession session, TesObject target) => Run(session?.ActiveActor, target);
        public override void Run(Actor player, TesObject target)
        {
            var st = player == null ? null : worldStateService.StoryTellers.Get(player.EntityId, Common.FormIDRemapper.FormIndexLists.Quests.MTNM01);
            // Requires stage 600 reached with neither 650 nor 700, a living actor of race
            // 0x0001db4a, activation choice 0, and the player owning the MTNM01_DeathclawFriend
            // perk.
            if (st?.Active != true || !st.HasStage(600) || st.HasStage(650) || st.HasStage(700) || target is not Actor deathclaw || deathclaw.IsDead ||
                deathclaw.RaceFormId != 0x0001db4a || target.LastActivationChoice != 0 ||
                !player.ActorPerkIndexes.Contains(worldStateService.DataService.GetPERKIndex(GetObjectProperty("MTNM01_DeathclawFriend"), worldStateService.WorldType))) return;
            st.FillAlias(st.AliasNamed("Deathclaw"), deathclaw.EntityId, 0, 0);
            var value = GetObjectProperty("MTNM01_DeathclawFriendValue");
            // A zero form id from the property skips setting the actor value.
            if (value != 0U) player.SetActorValue(value, 1);
            st.SetStage(650);
        }
        public MTNM01_DeathclawFriendPerkScript(VMAD data, WorldStateService world) : base(data, world) { }
    }
}
