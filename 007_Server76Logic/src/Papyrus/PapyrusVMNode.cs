/*
 * Answers numbered script condition queries about one world object on the server. It reads the
 * object's transform, snapshot components, AI state, inventory and quest lists, static records
 * from ESMDataService, and live world data such as weather, regions, globals and managers from
 * WorldStateService. Each public query method carries a PexIndex number. GetFunctionByID finds the
 * method with a given number by reflection and returns a delegate that trims extra arguments,
 * converts the rest to the parameter types and invokes the method on this node. Both services are
 * fetched once in the constructor and shared by every query, and queries cache nothing between
 * calls.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.AI;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Attributes;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using System.Reflection;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus
{
    /// <summary>
    /// A node holds only readonly references. Any number of queries can be run on it in any order,
    /// with no setup call beyond constructing it for the object to inspect.
    /// </summary>
    public class PapyrusVMNode
    {
        /// <summary>
        /// The reference every query is about. Most queries cast it with as Actor, which yields
        /// null for non-actors. Queries that then dereference the result without a check require an
        /// Actor and throw NullReferenceException for any other object.
        /// </summary>
        private readonly TesObject rootObject;
        /// <summary>
        /// Static record source for CELL, RACE, FURN, ARMO, LCTN and GLOB lookups and for index
        /// conversions such as GetPERKIndex, GetGLOBIndex and GetExteriorCellId.
        /// </summary>
        private readonly ESMDataService esmDataService;
        /// <summary>
        /// Live world source for the weather manager, global values, object and actor managers,
        /// nuke zones, world type, workshop settings and the data service used to turn quest form
        /// ids into quest indexes.
        /// </summary>
        private readonly WorldStateService worldStateService;

        /// <summary>
        /// Shared by IsRaining and IsCloudy. The region is chosen from the root object's position,
        /// never from a script argument. With no region at that point the result is the empty
        /// string, so every substring test on it gives false.
        /// </summary>
        private string CurrentWeatherName()
        {
            var region = worldStateService.WeatherManager.RegionAt(rootObject.Position);
            return region is null ? string.Empty : worldStateService.WeatherManager.CurrentWeather(region.Value).ToString();
        }

        /// <summary>
        /// Form id that IsStealthed compares against the source spell of each active effect on the
        /// actor.
        /// </summary>
        const uint StealthBoySpellFormID = 0x3DDF34;

        /// <summary>
        /// Keyword ids that GetIsCreature looks for in the actor's race keyword list; a race that
        /// has either one counts as a creature.
        /// </summary>
        private const uint ActorTypeCreature = 79765;
        private const uint ActorTypeCreatureNoPrey = 5463335;

        /// <summary>
        /// Brings a radian angle into the range -π to π by adding or removing whole turns, and
        /// keeps values already on a bound as they are. Example: 4.0 becomes 4.0 - 6.283 = -2.283,
        /// and -7.0 becomes -7.0 + 6.283 = -0.717. Each pass of a loop moves the value by one turn,
        /// so inputs many turns away take several passes.
        /// </summary>
        private static float WrapAngle(float a)
        {
            while (a > MathF.PI) a -= 2f * MathF.PI;
            while (a < -MathF.PI) a += 2f * MathF.PI;
            return a;
        }

        /// <summary>
        /// The services are looked up once here and held for the node's whole life; no query looks
        /// them up again.
        /// </summary>
        public PapyrusVMNode(TesObject tesObj)
        {
            rootObject = tesObj;
            esmDataService = ServiceHost.GetService<ESMDataService>();
            worldStateService = ServiceHost.GetService<WorldStateService>();
        }


        /// <summary>
        /// boolean WantBlocking()
        /// </summary>
        [PexIndex(0)]
        public bool GetWantBlocking()
        {
            // Gives false for every object; no state is read.
            return false;
        }
        /// <summary>
        /// float GetDistance(ObjectReference obj)
        /// </summary>
        [PexIndex(1)]
        public float GetDistance(TesObject obj)
        {
            // Straight-line distance between the two positions in all three axes. Example: (0,0,0)
            // and (3,4,0) give 5. obj must not be null, because its Position is read directly.
            return Vector3.Distance(rootObject.Position, obj.Position);
        }
        /// <summary>
        /// bool GetLocked()
        /// </summary>
        [PexIndex(5)]
        public bool GetLocked()
        {
            // Actors are always reported unlocked and their components are not read, because &&
            // stops early. For any other object the reference snapshot component is read directly,
            // so that component must be present.
            return !rootObject.IsActor && rootObject.GetComponent<TESObjectREFRCoreSnapshotComponent>().Locked;
        }
        /// <summary>
        /// float GetPos(string axis)
        /// </summary>
        [PexIndex(6)]
        public float GetPos(int x, int y, int z)
        {
            // The three integers act as axis flags, and the first positive one wins in the order
            // X, Y, Z. Example: (1,1,0) returns X, (0,5,0) returns Y, and (0,0,0) or any flags
            // that are all zero or negative return Z.
            if (x > 0)
            {
                return rootObject.Position.X;
            }
            if (y > 0)
            {
                return rootObject.Position.Y;
            }
            return rootObject.Position.Z;
        }
        /// <summary>
        /// float GetAngle(string axis)
        /// </summary>
        [PexIndex(8)]
        public float GetAngle(int x, int y, int z)
        {
            // Uses the same flag order as GetPos. The Rotation components come back exactly as
            // stored, with no unit conversion or wrapping here.
            if (x > 0)
            {
                return rootObject.Rotation.X;
            }
            if (y > 0)
            {
                return rootObject.Rotation.Y;
            }
            return rootObject.Rotation.Z;
        }
        /// <summary>
        /// float GetStartingPos(string axis)
        /// </summary>
        [PexIndex(10)]
        public float GetStartingPos(int x, int y, int z)
        {
            // Reads InitialPosition instead of Position, so a moved object still reports where it
            // started. The flags resolve as in GetPos, and non-positive flags fall through to Z.
            if (x > 0)
            {
                return rootObject.InitialPosition.X;
            }
            if (y > 0)
            {
                return rootObject.InitialPosition.Y;
            }
            return rootObject.InitialPosition.Z;
        }
        /// <summary>
        /// float GetStartingAngle()
        /// </summary>
        [PexIndex(11)]
        public float GetStartingAngle()
        {
            // Returns one stored float; unlike GetAngle there is no axis choice.
            return rootObject.InitialRotation;
        }
        /// <summary>
        /// int GetSecondsPassed()
        /// </summary>
        [PexIndex(12)]
        public int GetSecondsPassed()
        {
            // Requires an Actor. CreationTime is divided by 1000 and rounded with MathF.Round's
            // default midpoint rule, which rounds to even. Example: 12600 gives 13 and 12500 gives
            // 12.
            return (int)MathF.Round((rootObject as Actor).CreationTime / 1000f);
        }
        /// <summary>
        /// float GetValue(ActorValue akValueValue)
        /// </summary>
        [PexIndex(14)]
        public float GetValue(uint AvifId)
        {
            // Requires an Actor. The stored value is chosen by its runtime type: float values pass
            // through, short values widen to float, and bool values become 1 or 0. A null result
            // or any other value type gives 0. Example: a ShortActorValue of 25 returns 25f.
            var actorValue = (rootObject as Actor).GetActorValue(AvifId);
            return actorValue is FloatActorValue flt ? flt.Value :
                   actorValue is ShortActorValue shr ? shr.Value :
                   actorValue is BoolActorValue bol ? (bol.Value ? 1 : 0) : 0f;
        }
        /// <summary>
        /// uint GetCurrentTime()
        /// </summary>
        [PexIndex(18)]
        public uint GetCurrentTime()
        {
            // Returns the world state's Timestamp unchanged; GetSecondsSinceLastAttack subtracts
            // its values from this same clock.
            return rootObject.worldState.Timestamp;
        }
        /// <summary>
        /// float GetScale()
        /// </summary>
        [PexIndex(24)]
        public float GetScale()
        {
            // Returns the stored Scale without any conversion.
            return rootObject.Scale;
        }
        /// <summary>
        /// bool IsMoving()
        /// </summary>
        [PexIndex(25)]
        public bool IsMoving()
        {
            // A non-actor fails the type pattern and gives false without touching AI. For an
            // actor, AI is dereferenced directly.
            return rootObject is Actor actor && actor.AI.IsWalking;
        }
        /// <summary>
        /// bool IsTurning()
        /// </summary>
        [PexIndex(26)]
        public bool IsTurning()
        {
            // Any nonzero RotateTowards vector counts as turning, and its length is not
            // considered. Requires an Actor.
            return (rootObject as Actor).RotateTowards != Vector3.Zero;
        }
        /// <summary>
        /// bool GetLineOfSight(ObjectReference obj)
        /// </summary>
        [PexIndex(27)]
        public bool GetLineOfSight(TesObject obj)
        {
            // Asks whether the root actor's own detector currently lists obj among its visible
            // actors, matched by EntityId. A missing AI, detector or list gives false, but the
            // root must be an Actor, since actor itself is not null-checked.
            var actor = rootObject as Actor;
            return actor.AI != null
                && actor.AI.Detector != null
                && actor.AI.Detector.VisibleActors != null
                && actor.AI.Detector.VisibleActors.Any(item => item.EntityId == obj.EntityId);
        }
        /// <summary>
        /// bool GetInSameCell(ObjectReference obj)
        /// </summary>
        [PexIndex(32)]
        public bool GetInSameCell(TesObject obj)
        {
            // Only the cell coordinate part of each CellSpaceHelper result is compared. Two
            // positions in the same grid square match whatever their offsets inside the square.
            var currentCell = CellSpaceHelper.ToCellSpace(rootObject.Position).cell;
            var objectCell = CellSpaceHelper.ToCellSpace(obj.Position).cell;
            return currentCell == objectCell;
        }
        /// <summary>
        /// bool GetDisabled()
        /// </summary>
        [PexIndex(35)]
        public bool GetDisabled()
        {
            // A placed reference keeps Disabled false and carries its disabled state in its
            // reference snapshot (CellManager.SetObjectEnabled); actors carry it in Disabled.
            return rootObject.Disabled || rootObject.GetComponent<TESObjectREFRCoreSnapshotComponent>()?.Disabled == true;
        }
        /// <summary>
        /// bool MenuPaused()
        /// </summary>
        [PexIndex(36)]
        public bool MenuPaused()
        {
            // Gives false for every call.
            return false;
        }
        /// <summary>
        /// void GetDisease()
        /// </summary>
        [PexIndex(39)]
        public void GetDisease()
        {

        }
        /// <summary>
        /// void GetClothingValue()
        /// </summary>
        [PexIndex(41)]
        public void GetClothingValue()
        {

        }
        /// <summary>
        /// bool SameFaction(Actor obj)
        /// </summary>
        [PexIndex(42)]
        public bool SameFaction(Actor obj)
        {
            // True as soon as any faction of the root actor shares a FormID with any faction of
            // obj; ranks are ignored. An empty faction list on either side gives false. The nested
            // Any compares every pair in the worst case. Requires an Actor root and a non-null
            // obj.
            return (rootObject as Actor).Factions.Any(item =>
            {
                return obj.Factions.Any(itemx =>
                {
                    return itemx.FormID == item.FormID;
                });
            });
        }
        /// <summary>
        /// bool SameRace(Actor obj)
        /// </summary>
        [PexIndex(43)]
        public bool SameRace(Actor obj)
        {
            // Compares the Race enum values of both actors directly. Requires an Actor root and a
            // non-null obj.
            return (rootObject as Actor).Race == obj.Race;
        }
        /// <summary>
        /// bool SameSex(Actor obj)
        /// </summary>
        [PexIndex(44)]
        public bool SameSex(Actor obj)
        {
            // True when both Female flags agree, so two male actors also match.
            return (rootObject as Actor).Female == obj.Female;
        }
        /// <summary>
        /// bool GetDetected(Actor obj)
        /// </summary>
        [PexIndex(45)]
        public bool GetDetected(Actor obj)
        {
            // The reverse direction of GetLineOfSight: it checks whether obj's detector sees the
            // root object, using the root's EntityId. The root itself may be any object. A missing
            // AI, detector or list on obj gives false.
            return obj.AI != null && obj.AI.Detector != null &&
                obj.AI.Detector.VisibleActors != null && obj.AI.Detector.VisibleActors.Any(item => item.EntityId == rootObject.EntityId);
        }
        /// <summary>
        /// bool GetDead()
        /// </summary>
        [PexIndex(46)]
        public bool GetDead()
        {
            // Requires an Actor; reads IsDead directly.
            return (rootObject as Actor).IsDead;
        }
        /// <summary>
        /// int GetItemCount(ObjectReference obj)
        /// </summary>
        [PexIndex(47)]
        public int GetItemCount(TesObject obj)
        {
            // The inventory is searched with obj's EntityId, so the count belongs to that exact
            // entity. A missing entry gives 0, and the stored Count is cast to int.
            var item = (rootObject as Actor).Inventory.GetItem(obj.EntityId);
            return item == null ? 0 : (int)item.Count;
        }
        /// <summary>
        /// int GetGold()
        /// </summary>
        [PexIndex(48)]
        public int GetGold()
        {
            // Reads the currency entry stored under key 15u. The root must be an Actor, and the
            // dictionary indexer throws KeyNotFoundException if that key is absent.
            return (int)(rootObject as Actor).Inventory.Currencies[15u];
        }
        /// <summary>
        /// bool GetSleeping()
        /// </summary>
        [PexIndex(49)]
        public bool GetSleeping()
        {
            // Requires an Actor; reads the Sleeping flag.
            return (rootObject as Actor).Sleeping;
        }
        /// <summary>
        /// bool GetTalkedToPC()
        /// </summary>
        [PexIndex(50)]
        public bool GetTalkedToPC()
        {
            // Non-actors give false instead of throwing, thanks to the null-conditional access.
            return (rootObject as Actor)?.HasTalkedToPC ?? false;
        }
        /// <summary>
        /// bool GetQuestRunning(Quest questRef)
        /// </summary>
        [PexIndex(56)]
        public bool GetQuestRunning(uint questId)
        {
            // Turns the quest form id into the index used by the actor's quest list. An index of 0
            // is taken to mean the quest is unknown and gives false before the list is searched.
            var isAssignedToQuest = worldStateService.DataService.GetIndexByFormID(questId);
            if (isAssignedToQuest == 0) return false;

            // Only quests in inProgressQuestIndexes count. A non-actor root gives false.
            return (rootObject as Actor)?.inProgressQuestIndexes.Contains(isAssignedToQuest) ?? false;
        }
        /// <summary>
        /// void GetStageCurrentInstance()
        /// </summary>
        [PexIndex(58)]
        public void GetStageCurrentInstance() { }
        /// <summary>
        /// void GetStageDoneCurrentInstance()
        /// </summary>
        [PexIndex(59)]
        public void GetStageDoneCurrentInstance() { }
        /// <summary>
        /// int GetFactionRankDifference(Faction faction, Actor obj)
        /// </summary>
        [PexIndex(60)]
        public int GetFactionRankDifference(uint factionId, Actor obj)
        {
            // Either side not being an actor gives 0, the same value as two actors holding equal
            // ranks.
            var actor = rootObject as Actor;
            if (actor == null || obj == null) return 0;

            // A missing membership counts as rank 0. Example: root rank 3 and obj not in the
            // faction give 3 - 0 = 3; root absent and obj rank 2 give -2.
            var rootRank = actor.Factions.FirstOrDefault(f => f.FormID == factionId)?.Rank ?? 0;
            var otherRank = obj.Factions.FirstOrDefault(f => f.FormID == factionId)?.Rank ?? 0;

            return rootRank - otherRank;
        }
        /// <summary>
        /// bool GetAlarmed()
        /// </summary>
        [PexIndex(61)]
        public bool GetAlarmed()
        {
            // A non-actor or an actor without AI is never alarmed.
            var ai = (rootObject as Actor)?.AI;
            if (ai == null) return false;

            // Having a combat target is enough on its own, whatever the suspicion level.
            if (ai.Combat?.HasTarget ?? false)
                return true;

            // Otherwise any positive suspicion counts; a missing detector is treated as suspicion
            // 0.
            return (ai.Detector?.Suspicion ?? 0f) > 0f;
        }
        /// <summary>
        /// bool IsRaining(Region targetRegion)
        /// </summary>
        [PexIndex(62)]
        public bool IsRaining(uint regionOptId)
        {
            // The region argument is converted but never read. Any current weather whose name
            // contains "rain" in any letter case counts, and no region under the object gives
            // false.
            return CurrentWeatherName().Contains("Rain", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// bool GetAttacked()
        /// </summary>
        [PexIndex(63)]
        public bool GetAttacked()
        {
            // True once any LastAttacker is recorded, however long ago. Non-actors give false.
            return (rootObject as Actor)?.LastAttacker != null;
        }
        /// <summary>
        /// bool GetIsCreature()
        /// </summary>
        [PexIndex(64)]
        public bool GetIsCreature()
        {
            // Non-actors are never creatures.
            if (rootObject is not Actor actor) return false;

            // The race enum is turned into a form id, and its RACE record supplies the keyword
            // list. A missing record, keyword list or keywords all lead to false below.
            var keywords = esmDataService.Get<RACE>(actor.Race.GetFormID<FormIndexLists.RaceList>())?.Keywordslist?.Keywords;
            if (keywords == null) return false;

            // One keyword from either constant is enough.
            return keywords.Contains(ActorTypeCreature) || keywords.Contains(ActorTypeCreatureNoPrey);
        }
        /// <summary>
        /// LockLevel GetLockLevel()
        /// </summary>
        [PexIndex(65)]
        public LockLevel GetLockLevel()
        {
            // Returns the LockLevel stored on the object itself, with no snapshot lookup.
            return rootObject.LockLevel;
        }
        /// <summary>
        /// bool GetShouldAttack(Actor obj)
        /// </summary>
        [PexIndex(66)]
        public bool GetShouldAttack(Actor obj)
        {
            // Either side not being an actor gives false.
            var actor = rootObject as Actor;
            if (actor == null || obj == null) return false;

            // Only faction hostility is checked here; IsHostileToActor also accepts individual
            // aggression.
            return actor.IsFactionHostileTo(obj);
        }
        /// <summary>
        /// void GetInCell(Cell cell)
        /// </summary>
        [PexIndex(67)]
        public void GetInCell(CellGrid cell)
        {

        }
        /// <summary>
        /// bool GetIsClass(Class obj)
        /// </summary>
        [PexIndex(68)]
        public bool GetIsClass(object obj)
        {
            // Gives false for every argument.
            return false;
        }
        /// <summary>
        /// bool GetIsRace(Race race)
        /// </summary>
        [PexIndex(69)]
        public bool GetIsRace(uint raceId)
        {
            var actor = rootObject as Actor;
            // The race form id is formatted as eight upper-case hex digits after RACE_, then
            // parsed as a RaceList member name. Example: 0x13746 becomes RACE_00013746. An id with
            // no such member fails TryParse and gives false, as does a non-actor root.
            return actor != null && Enum.TryParse($"RACE_{raceId:X8}", out FormIndexLists.RaceList race) && actor.Race == race;
        }
        /// <summary>
        /// bool GetIsSex(Sex ActorSex)
        /// </summary>
        [PexIndex(70)]
        public bool GetIsSex(Enums.Sex ActorSex)
        {
            // Convert.ToBoolean goes through the enum's underlying value, so a nonzero Sex is
            // checked as female and zero as male.
            bool checkFemale = Convert.ToBoolean(ActorSex);

            // Uses the object's IsActor flag, not the ActorManager lookup that IsActor() performs.
            // A non-actor gives false for both sexes.
            if (rootObject.IsActor)
            {
                if ((rootObject as Actor).Female == checkFemale)
                {
                    return true;
                }

                return false;
            }

            return false;
        }
        /// <summary>
        /// bool GetInFaction(Faction faction)
        /// </summary>
        [PexIndex(71)]
        public bool GetInFaction(uint factionId)
        {
            // Membership only, matched by faction FormID; rank does not matter.
            var actor = rootObject as Actor;
            return actor != null && actor.Factions.Any(f => f.FormID == factionId);
        }
        /// <summary>
        /// bool GetIsID(ObjectReference actorref)
        /// </summary>
        [PexIndex(72)]
        public bool GetIsID(uint formID)
        {
            // Compares the runtime EntityId with the argument, not ReferenceFormID, so the caller
            // must pass an entity id.
            if (rootObject.EntityId == formID)
            {
                return true;
            }
            return false;

        }
        /// <summary>
        /// int GetFactionRank(Faction faction)
        /// </summary>
        [PexIndex(73)]
        public int GetFactionRank(uint factionId)
        {
            // Non-members and non-actors both give 0, so a rank-0 member cannot be told apart from
            // a non-member.
            return (rootObject as Actor)?.Factions.FirstOrDefault(f => f.FormID == factionId)?.Rank ?? 0;
        }
        /// <summary>
        /// float GetGlobalValue(GlobalVariable globalRef)
        /// </summary>
        [PexIndex(74)]
        public float GetGlobalValue(uint globalId)
        {
            // The GLOB record is used only as an existence check; an unknown id gives 0 without
            // touching the world values.
            var gLOB = esmDataService.Get<GLOB>(globalId);
            if (gLOB == null) return 0f;

            // The form id becomes a Globals enum through its GLOB index, and the live value comes
            // from the world state, not from the record.
            return worldStateService.GlobalValues.GetValue(
                (FormIndexLists.Globals)esmDataService.GetGLOBIndex(globalId));
        }
        /// <summary>
        /// bool IsSnowing(Region targetRegion)
        /// </summary>
        [PexIndex(75)]
        public bool IsSnowing(uint regionOptId)
        {
            // Gives false for every region id.
            return false;
        }
        /// <summary>
        /// int GetRandomPercent()
        /// </summary>
        [PexIndex(77)]
        public int GetRandomPercent()
        {
            // A fresh draw on each call from MersenneRandom with bounds 0 and 100, so two
            // conditions on the same node see independent values.
            return MersenneRandom.Random(0, 100);
        }
        /// <summary>
        /// bool WouldBeStealing(ObjectReference akTarget)
        /// </summary>
        [PexIndex(79)]
        public bool WouldBeStealing(TesObject obj)
        {
            // Gives false for every target.
            return false;
        }
        /// <summary>
        /// int GetLevel()
        /// </summary>
        [PexIndex(80)]
        public int GetLevel()
        {
            // Reads the actor value with id 812u. A short value is returned as is, a float is
            // truncated toward zero (12.9 gives 12), and a non-actor or other value type gives 0.
            var lvl = (rootObject as Actor)?.GetActorValue(812u);
            return lvl is ShortActorValue shr ? shr.Value :
                   lvl is FloatActorValue flt ? (int)flt.Value : 0;
        }
        /// <summary>
        /// A separate index from IsTurning; this one gives false whatever RotateTowards holds.
        /// </summary>
        [PexIndex(81)]
        public bool IsRotating()
        {
            return false;
        }
        /// <summary>
        /// Gives 0 for every actor argument.
        /// </summary>
        [PexIndex(84)]
        public int GetDeadCount(Actor actor)
        {
            return 0;
        }
        /// <summary>
        /// bool GetIsAlerted()
        /// </summary>
        [PexIndex(91)]
        public bool GetIsAlerted()
        {
            // Gives false for every call.
            return false;
        }
        /// <summary>
        /// Declared void, so the delegate from GetFunctionByID returns null for this index. All
        /// three integers must still be supplied, because the argument count is checked before the
        /// call.
        /// </summary>
        [PexIndex(98)]
        public void GetPlayerControlsDisabled(int value1, int value2, int value3)
        {
        }
        /// <summary>
        /// float GetHeadingAngle(ObjectReference akTarget)
        /// </summary>
        [PexIndex(99)]
        public float GetHeadingAngle(TesObject obj)
        {
            // A null target gives 0, which reads as dead ahead.
            if (obj == null) return 0f;

            // Uses the Z component of the vector returned by LookAt as the bearing toward obj and
            // compares it with the object's own Z rotation.
            Vector3 toTarget = rootObject.Position.LookAt(obj.Position);
            // The difference can fall outside -π to π when the two angles sit on opposite sides of
            // the seam, so it is wrapped before conversion.
            float dz = toTarget.Z - rootObject.Rotation.Z;
            float wrapped = WrapAngle(dz);
            // Converts radians to degrees. Example: dz = 3.5 wraps to 3.5 - 6.283 = -2.783, which
            // gives about -159.5 degrees, so the target lies behind and to the negative side.
            return wrapped * (180f / MathF.PI);
        }
        /// <summary>
        /// Gives false for every object, like the hand, shield and torch queries that follow.
        /// </summary>
        [PexIndex(101)]
        public bool IsWeaponMagicOut()
        {
            return false;
        }
        [PexIndex(102)]
        public bool IsTorchOut()
        {
            return false;
        }
        [PexIndex(103)]
        public bool IsShieldOut()
        {
            return false;
        }
        /// <summary>
        /// Gives false for every target reference.
        /// </summary>
        [PexIndex(105)]
        public bool IsActionRef(TesObject obj)
        {
            return false;
        }
        [PexIndex(106)]
        public bool IsFacingUp()
        {
            return false;
        }
        /// <summary>
        /// Declared void; the invoker receives null.
        /// </summary>
        [PexIndex(107)]
        public void GetKnockedState()
        {

        }
        [PexIndex(108)]
        public void GetWeaponAnimType()
        {
        }
        /// <summary>
        /// The ActorValue argument must convert to the parameter type, but it is never read and the
        /// result is always false.
        /// </summary>
        [PexIndex(109)]
        public bool IsWeaponSkillType(ActorValue obj)
        {
            return false;
        }
        [PexIndex(110)]
        public void GetCurrentAIPackage()
        {
        }
        [PexIndex(111)]
        public bool IsWaiting()
        {
            return false;
        }
        [PexIndex(112)]
        public bool IsIdlePlaying()
        {
            return false;
        }
        [PexIndex(116)]
        public bool IsIntimidatedbyPlayer()
        {
            return false;
        }
        /// <summary>
        /// Despite the name, the cell is found from the root object's own location and current cell
        /// coordinates, not from any player record.
        /// </summary>
        [PexIndex(117)]
        public bool IsPlayerInRegion(uint regionId)
        {
            bool playerinregion = false;
            // A result of 0 means there is no exterior cell for that location and grid square, for
            // instance inside an interior, and the region check is skipped.
            uint cellId = esmDataService.GetExteriorCellId(rootObject.LocationId, rootObject.CurrentCell.X, rootObject.CurrentCell.Y);

            if (cellId != 0)
            {
                CELL cell = esmDataService.Get<CELL>(cellId);

                // True only when the CELL record exists and lists the region id; a missing record
                // leaves the result false.
                if (cell != null && cell.Regions.Contains(regionId))
                {
                    playerinregion = true;
                }
            }

            return playerinregion;
        }

        [PexIndex(118)]
        public void GetActorAggroRadiusViolated()
        {
        }
        /// <summary>
        /// Declared void; both arguments must be present and convertible even though neither is
        /// read, and the invoker receives null.
        /// </summary>
        [PexIndex(122)]
        public void GetCrime(Actor obj, uint crimeId)
        {
        }
        [PexIndex(123)]
        public bool IsGreetingPlayer()
        {
            return false;
        }
        /// <summary>
        /// Gives false for every actor.
        /// </summary>
        [PexIndex(125)]
        public bool IsGuard()
        {
            return false;
        }
        [PexIndex(127)]
        public bool HasBeenEaten()
        {
            return false;
        }
        [PexIndex(128)]
        public void GetStaminaPercentage()
        {
        }
        [PexIndex(129)]
        public bool HasBeenRead()
        {
            return false;
        }
        [PexIndex(130)]
        public void GetDying()
        {
        }
        /// <summary>
        /// Declared void with two parameters; a call with fewer than two arguments fails the count
        /// check before reaching it.
        /// </summary>
        [PexIndex(131)]
        public void GetSceneActionPercent(uint sceneId, int value)
        {
        }
        [PexIndex(132)]
        public bool WouldRefuseCommand(TesObject obj)
        {
            return false;
        }
        /// <summary>
        /// Gives false for every pair of actors, as do the PC comparison queries below it.
        /// </summary>
        [PexIndex(133)]
        public bool SameFactionAsPC()
        {
            return false;
        }
        [PexIndex(134)]
        public bool SameRaceAsPC()
        {
            return false;
        }
        [PexIndex(135)]
        public bool SameSexAsPC()
        {
            return false;
        }
        /// <summary>
        /// Gives false for every argument.
        /// </summary>
        [PexIndex(136)]
        public bool GetIsReference(TesObject obj)
        {
            return false;
        }
        [PexIndex(141)]
        public bool IsTalking()
        {
            return false;
        }
        /// <summary>
        /// Gives 0 for every argument.
        /// </summary>
        [PexIndex(142)]
        public int GetComponentCount(object obj)
        {
            return 0;
        }
        [PexIndex(143)]
        public void GetCurrentAIProcedure()
        {

        }
        [PexIndex(144)]
        public void GetTrespassWarningLevel()
        {

        }
        [PexIndex(145)]
        public bool IsTrespassing()
        {
            return false;
        }
        [PexIndex(146)]
        public bool IsInMyOwnedCell()
        {
            return false;
        }
        [PexIndex(147)]
        public void GetWindSpeed()
        {
        }
        /// <summary>
        /// Declared void; the region argument is converted and discarded, and the invoker receives
        /// null.
        /// </summary>
        [PexIndex(148)]
        public void GetCurrentWeatherPercent(uint regionOptId)
        {

        }
        /// <summary>
        /// bool GetIsCurrentWeather(Weather weatherRef)
        /// </summary>
        [PexIndex(149)]
        public bool GetIsCurrentWeather(uint weatherId, uint regionOptId)
        {
            // The region comes from the root object's position, and regionOptId is not read. The
            // current weather enum value is cast to uint and compared with weatherId, so the enum
            // values must match the weather form ids. No region gives false.
            var region = worldStateService.WeatherManager.RegionAt(rootObject.Position);
            return region != null && (uint)worldStateService.WeatherManager.CurrentWeather(region.Value) == weatherId;
        }
        /// <summary>
        /// bool IsContinuingPackagePCNear()
        /// </summary>
        [PexIndex(150)]
        public bool IsContinuingPackagePCNear()
        {
            return false;
        }

        /// <summary>
        /// bool GetIsCrimeFaction(Faction faction)
        /// </summary>
        [PexIndex(152)]
        public bool GetIsCrimeFaction(uint factionId)
        {
            // Gives false for every faction id.
            return false;
        }
        /// <summary>
        /// bool CanHaveFlames()
        /// </summary>
        [PexIndex(153)]
        public bool CanHaveFlames()
        {
            return false;
        }
        /// <summary>
        /// bool HasFlames()
        /// </summary>
        [PexIndex(154)]
        public bool HasFlames()
        {
            return false;
        }
        /// <summary>
        /// bool GetOpenState()
        /// </summary>
        [PexIndex(157)]
        public bool GetOpenState()
        {
            // Reads Open from the reference snapshot, which must be present on the object; actors
            // are not special-cased as they are in GetLocked.
            return rootObject.GetComponent<TESObjectREFRCoreSnapshotComponent>().Open;
        }
        [PexIndex(159)]
        public bool GetSitting()
        {
            // Requires an Actor whose core snapshot component exists, since neither is
            // null-checked.
            var isSitting = false;
            var actor = rootObject as Actor;
            var actCore = actor.GetComponent<ActorCoreSnapshotComponent>();
            // An OccupiedFurnitureId of 0 means no furniture, and the actor is reported as not
            // sitting.
            if (actCore.OccupiedFurnitureId != 0)
            {
                var occupiedobj = worldStateService.ObjectManager[actCore.OccupiedFurnitureId];
                // The furniture object may no longer exist in the ObjectManager; a null entry
                // gives false.
                if (occupiedobj != null)
                {
                    // The base record is found from the furniture reference's ReferenceFormID, and
                    // a non-FURN base gives false.
                    var furn = esmDataService.Get<FURN>(occupiedobj.ReferenceFormID);
                    if (furn != null)
                    {
                        // Sitting only counts when the furniture's keyword list holds 199602u;
                        // occupying other furniture reports false.
                        if (furn.Keywordslist.Keywords.Contains(199602u))
                        {
                            isSitting = true;
                        }
                    }
                }
            }
            return isSitting;
        }
        [PexIndex(161)]
        public bool GetIsCurrentPackage(uint packageId)
        {
            return false;
        }
        [PexIndex(162)]
        public bool IsCurrentFurnitureRef(TesObject obj)
        {
            return false;
        }
        [PexIndex(163)]
        public bool IsCurrentFurnitureObj(uint furnitureId)
        {
            return false;
        }
        [PexIndex(170)]
        public void GetDayOfWeek()
        {
        }
        [PexIndex(172)]
        public void GetTalkedToPCParam(Actor obj)
        {

        }
        /// <summary>
        /// bool IsPCSleeping()
        /// </summary>
        [PexIndex(175)]
        public bool IsPCSleeping()
        {
            return false;
        }
        /// <summary>
        /// bool IsPCAMurderer()
        /// </summary>
        [PexIndex(176)]
        public bool IsPCAMurderer()
        {
            return false;
        }
        /// <summary>
        /// bool HasSameEditorLocationAsRef(ObjectReference akRef, Keyword apLocationKeyword)
        /// </summary>
        [PexIndex(180)]
        public bool HasSameEditorLocationAsRef(TesObject obj, uint keywordId)
        {
            return false;
        }
        /// <summary>
        /// bool HasSameEditorLocationAsRefAlias(ReferenceAlias apRefAlias, Keyword apLocationKeyword)
        /// </summary>
        [PexIndex(181)]
        public bool HasSameEditorLocationAsRefAlias(uint aliasId, uint keywordId)
        {
            return false;
        }
        [PexIndex(182)]
        public bool GetEquipped(TesObject obj)
        {
            // Requires an Actor. The equipped check is keyed by obj's EntityId, the same key
            // GetItemCount uses.
            return (rootObject as Actor).Inventory.IsItemEquipped(obj.EntityId);
        }
        /// <summary>
        /// bool IsSwimming()
        /// </summary>
        [PexIndex(185)]
        public bool IsSwimming()
        {
            // Reads MovementState from the remote motion component, which must be present; no
            // actor check is made. IsUnderWater reuses this result.
            if (rootObject.GetComponent<RemoteServerActorMotionComponent>().MotionComponent.MovementState == MovementState.Swimming)
            {
                return true;
            }

            return false;
        }
        [PexIndex(190)]
        public void GetAmountSoldStolen()
        {
        }
        [PexIndex(192)]
        public void GetIgnoreCrime()
        {
        }
        [PexIndex(193)]
        public void GetPCExpelled(uint factionId)
        {
        }
        [PexIndex(195)]
        public void GetPCFactionMurder(uint factionId)
        {
        }
        [PexIndex(197)]
        public void GetPCEnemyofFaction(uint factionId)
        {
        }
        [PexIndex(199)]
        public void GetPCFactionAttack(uint factionId)
        {
        }
        [PexIndex(203)]
        public void GetDestroyed()
        {
        }
        /// <summary>
        /// Gives false for every effect id.
        /// </summary>
        [PexIndex(214)]
        public bool HasMagicEffect(uint magicEffectId)
        {
            return false;
        }
        [PexIndex(215)]
        public void GetDefaultOpen()
        {
        }
        [PexIndex(223)]
        public bool IsSpellTarget(uint magicItemId)
        {
            return false;
        }
        [PexIndex(224)]
        public void GetVATSMode()
        {
        }
        [PexIndex(225)]
        public void GetPersuasionNumber()
        {

        }
        [PexIndex(226)]
        public void GetVampireFeed()
        {
        }
        [PexIndex(227)]
        public void GetCannibal()
        {
        }
        /// <summary>
        /// bool GetIsClassDefault(Class obj)
        /// </summary>
        [PexIndex(228)]
        public bool GetIsClassDefault(object obj)
        {
            // Gives false for every class argument.
            return false;
        }
        [PexIndex(229)]
        public void GetClassDefaultMatch()
        {
        }
        /// <summary>
        /// Declared void; both arguments are required by the count check and then ignored.
        /// </summary>
        [PexIndex(230)]
        public void GetInCellParam(CellGrid cell, TesObject obj)
        {
        }

        [PexIndex(231)]
        public void GetPlayerDialogueInput()
        {
        }
        [PexIndex(235)]
        public void GetVatsTargetHeight()
        {
        }
        /// <summary>
        /// bool GetIsGhost()
        /// </summary>
        [PexIndex(237)]
        public bool GetIsGhost()
        {
            // Reads Ghost from the actor core snapshot, which must be present on the object.
            return rootObject.GetComponent<ActorCoreSnapshotComponent>().Ghost;
        }
        [PexIndex(242)]
        public void GetUnconscious()
        {

        }
        [PexIndex(244)]
        public void GetRestrained()
        {

        }

        /// <summary>
        /// bool GetIsUsedItem(Form kItem)
        /// </summary>
        [PexIndex(246)]
        public bool GetIsUsedItem(object obj)
        {
            // Gives false for every item.
            return false;
        }

        /// <summary>
        /// bool GetIsUsedItemType(FormType kFormType)
        /// </summary>
        [PexIndex(247)]
        public bool GetIsUsedItemType(uint formTypeId)
        {
            return false;
        }

        /// <summary>
        /// bool IsScenePlaying(int aiFormID)
        /// </summary>
        [PexIndex(248)]
        public bool IsScenePlaying(uint sceneId)
        {
            // Gives false for every scene id.
            return false;
        }

        /// <summary>
        /// bool IsInDialogueWithPlayer()
        /// </summary>
        [PexIndex(249)]
        public bool IsInDialogueWithPlayer()
        {
            return false;
        }
        [PexIndex(250)]
        public void GetLocationCleared(uint locationId)
        {

        }
        /// <summary>
        /// bool GetIsPlayableRace()
        /// </summary>
        [PexIndex(254)]
        public bool GetIsPlayableRace()
        {
            // Gives false for every actor.
            return false;
        }
        [PexIndex(255)]
        public void GetOffersServicesNow()
        {

        }
        /// <summary>
        /// bool HasAssociationType(Actor akOther, AssociationType apAssociation)
        /// </summary>
        [PexIndex(258)]
        public bool HasAssociationType(Actor obj, uint associationTypeId)
        {
            // Gives false for every actor and association type, as do the relationship queries
            // below.
            return false;
        }
        /// <summary>
        /// bool HasFamilyRelationship(Actor akOther)
        /// </summary>
        [PexIndex(259)]
        public bool HasFamilyRelationship(Actor obj)
        {
            return false;
        }
        /// <summary>
        /// bool HasParentRelationship(Actor akOther)
        /// </summary>
        [PexIndex(261)]
        public bool HasParentRelationship(Actor obj)
        {
            return false;
        }
        /// <summary>
        /// bool IsWarningAbout(FormList apFormList)
        /// </summary>
        [PexIndex(262)]
        public bool IsWarningAbout(uint formListId)
        {
            return false;
        }
        /// <summary>
        /// bool IsWeaponOut()
        /// </summary>
        [PexIndex(263)]
        public bool IsWeaponOut()
        {
            // Reads WeaponDrawn from the remote behavior component, which must exist on the
            // object.
            return rootObject.GetComponent<RemoteServerActorBehaviorComponent>().BehaviorComponent.WeaponDrawn;
        }
        /// <summary>
        /// bool HasSpell(MagicItem apMagicItem)
        /// </summary>
        [PexIndex(264)]
        public bool HasSpell(uint magicItemId)
        {
            // Gives false for every spell id.
            return false;
        }
        /// <summary>
        /// bool IsTimePassing()
        /// </summary>
        [PexIndex(265)]
        public bool IsTimePassing()
        {
            return false;
        }
        /// <summary>
        /// bool IsPleasant(Region targetRegion)
        /// </summary>
        [PexIndex(266)]
        public bool IsPleasant(uint regionOptId)
        {
            // Pleasant means the current weather is not foul according to
            // WeatherManager.IsFoulWeather. With no region under the object the result is false,
            // so it is neither pleasant nor foul there.
            var region = worldStateService.WeatherManager.RegionAt(rootObject.Position);
            return region != null && !WeatherManager.IsFoulWeather(worldStateService.WeatherManager.CurrentWeather(region.Value));
        }

        /// <summary>
        /// bool IsCloudy(Region targetRegion)
        /// </summary>
        [PexIndex(267)]
        public bool IsCloudy(uint regionOptId)
        {
            // Any weather whose name contains Overcast, Foggy or Misty in any letter case counts
            // as cloudy; an empty name from CurrentWeatherName matches none.
            var weatherName = CurrentWeatherName();
            return weatherName.Contains("Overcast", StringComparison.OrdinalIgnoreCase)
                || weatherName.Contains("Foggy", StringComparison.OrdinalIgnoreCase)
                || weatherName.Contains("Misty", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// bool IsSmallBump()
        /// </summary>
        [PexIndex(274)]
        public bool IsSmallBump()
        {
            return false;
        }
        /// <summary>
        /// bool IsInInteriorAcousticSpace()
        /// </summary>
        [PexIndex(276)]
        public bool IsInInteriorAcousticSpace()
        {
            return false;
        }

        /// <summary>
        /// float GetBaseValue(ActorValue obj)
        /// </summary>
        [PexIndex(277)]
        public void GetBaseValue(ActorValue obj)
        {
        }
        [PexIndex(278)]
        public bool IsOwner(uint ownerId)
        {
            // Gives false for every owner id.
            return false;
        }
        [PexIndex(280)]
        public bool IsCellOwner(CellGrid cell, uint ownerId)
        {
            return false;
        }
        [PexIndex(282)]
        public bool IsHorseStolen()
        {
            return false;
        }
        [PexIndex(285)]
        public bool IsLeftUp()
        {
            return false;
        }
        /// <summary>
        /// bool IsSneaking()
        /// </summary>
        [PexIndex(286)]
        public bool IsSneaking()
        {
            // Reads Sneaking from the remote behavior component. IsStealthed calls this first.
            return rootObject.GetComponent<RemoteServerActorBehaviorComponent>().BehaviorComponent.Sneaking;
        }
        /// <summary>
        /// bool IsRunning()
        /// </summary>
        [PexIndex(287)]
        public bool IsRunning()
        {
            // Reports the motion component's CanRun flag as the answer.
            if (rootObject.GetComponent<RemoteServerActorMotionComponent>().MotionComponent.CanRun)
            {
                return true;
            }

            return false;
        }
        [PexIndex(288)]
        public void GetFriendHit()
        {

        }
        /// <summary>
        /// bool IsInCombat()
        /// </summary>
        [PexIndex(289)]
        public bool IsInCombat()
        {
            // Reads the LookingAction_InCombatAttack flag; GetCombatState reads a different flag
            // from the core snapshot.
            return rootObject.GetComponent<RemoteServerActorBehaviorComponent>().BehaviorComponent.LookingAction_InCombatAttack;
        }

        /// <summary>
        /// bool IsInInterior()
        /// </summary>
        [PexIndex(300)]
        public bool IsInInterior()
        {
            // LocationId is looked up as a CELL. When it names something else, such as a
            // worldspace, the lookup returns null and the object is treated as exterior.
            var isInterior = false;
            var esmCell = esmDataService.Get<CELL>(rootObject.LocationId);
            if (esmCell != null)
            {
                var cellFlag = esmCell.Flags;
                // Interior status comes only from the IsInterior flag on the cell record.
                if (cellFlag.HasFlag(CellFlags.IsInterior))
                {
                    isInterior = true;
                }
            }

            return isInterior;
        }
        /// <summary>
        /// bool IsWaterObject()
        /// </summary>
        [PexIndex(304)]
        public bool IsWaterObject()
        {
            // Either test is enough: a base form id of 0x19 or a form type of WATR.
            if (rootObject.ReferenceFormID == 0x19 || rootObject.FormType == WorldSpaceSignature.WATR)
            {
                return true;
            }

            return false;
        }
        [PexIndex(305)]
        public void GetPlayerAction()
        {

        }
        [PexIndex(306)]
        public bool IsActorUsingATorch()
        {
            // Requires an Actor with a player core snapshot; the answer is its PipboyLightOn flag.
            return (rootObject as Actor).GetComponent<PlayerCoreSnapshotComponent>().PipboyLightOn;
        }
        [PexIndex(309)]
        public bool IsXBox()
        {
            // Gives false on every server.
            return false;
        }
        /// <summary>
        /// bool GetInWorldspace(WorldSpace apWorldSpace)
        /// </summary>
        [PexIndex(310)]
        public bool GetInWorldspace(uint worldSpaceId)
        {
            // A plain equality test on LocationId, the same one GetInCurrentLocation performs. An
            // object inside an interior cell has that cell's id here, not the worldspace id.
            return rootObject.LocationId == worldSpaceId;
        }
        /// <summary>
        /// int GetPCMiscStat(Forms.BOSS_ misc stat)
        /// </summary>
        [PexIndex(312)]
        public void GetPCMiscStat(uint miscStatId)
        {
        }
        [PexIndex(313)]
        public void GetPairedAnimation()
        {
        }
        /// <summary>
        /// bool IsActorAVictim()
        /// </summary>
        [PexIndex(314)]
        public bool IsActorAVictim()
        {
            return false;
        }
        [PexIndex(315)]
        public void GetTotalPersuasionNumber()
        {
        }
        [PexIndex(318)]
        public void GetIdleDoneOnce()
        {
        }
        [PexIndex(320)]
        public void GetNoRumors()
        {
        }
        /// <summary>
        /// bool GetCombatState()
        /// </summary>
        [PexIndex(323)]
        public bool GetCombatState()
        {
            // Requires an Actor; reads InCombat from its core snapshot component.
            return (rootObject as Actor).GetComponent<ActorCoreSnapshotComponent>().InCombat;
        }
        [PexIndex(325)]
        public void GetWithinPackageLocation(uint packDataId)
        {

        }
        /// <summary>
        /// bool IsRidingMount()
        /// </summary>
        [PexIndex(327)]
        public bool IsRidingMount()
        {
            // Gives false for every actor.
            return false;
        }
        [PexIndex(329)]
        public bool IsFleeing()
        {
            return false;
        }
        [PexIndex(332)]
        public bool IsInDangerousWater()
        {
            return false;
        }
        [PexIndex(338)]
        public void GetIgnoreFriendlyHits()
        {
        }
        /// <summary>
        /// bool IsPlayersLastRiddenMount()
        /// </summary>
        [PexIndex(339)]
        public bool IsPlayersLastRiddenMount()
        {
            return false;
        }
        /// <summary>
        /// bool IsActor()
        /// </summary>
        [PexIndex(353)]
        public bool IsActor()
        {
            // Asks the ActorManager whether the entity id is registered, rather than reading the
            // object's own IsActor flag used by GetLocked and GetIsSex.
            if (worldStateService.ActorManager.HasActor(rootObject.EntityId))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// bool IsEssential()
        /// </summary>
        [PexIndex(354)]
        public bool IsEssential()
        {
            // Reads IsEssential from the actor core snapshot, which must be present on the object.
            if (rootObject.GetComponent<ActorCoreSnapshotComponent>().IsEssential)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// bool IsPlayerMovingIntoNewSpace()
        /// </summary>
        [PexIndex(358)]
        public bool IsPlayerMovingIntoNewSpace()
        {
            return false;
        }
        /// <summary>
        /// bool GetInCurrentLocation(Location loc)
        /// </summary>
        [PexIndex(359)]
        public bool GetInCurrentLocation(uint locationId)
        {
            // Equality on LocationId only, so a location id that contains the object's cell does
            // not match unless it is that same id.
            return rootObject.LocationId == locationId;
        }
        [PexIndex(360)]
        public void GetInCurrentLocationAlias(uint aliasId)
        {
        }
        [PexIndex(361)]
        public void GetTimeDead()
        {
        }
        [PexIndex(362)]
        public bool HasLinkedRef(uint keywordId)
        {
            // Gives false for every keyword.
            return false;
        }
        [PexIndex(365)]
        public bool IsChild()
        {
            return false;
        }
        [PexIndex(366)]
        public void GetStolenItemValueNoCrime(uint factionId)
        {

        }
        [PexIndex(367)]
        public void GetLastPlayerAction()
        {

        }
        [PexIndex(368)]
        public bool IsPlayerActionActive(int value)
        {
            return false;
        }
        [PexIndex(370)]
        public bool IsTalkingActivatorActor(Actor obj)
        {
            return false;
        }
        [PexIndex(371)]
        public bool IsOnChems()
        {
            return false;
        }
        [PexIndex(372)]
        public bool IsInList(uint formListId)
        {
            return false;
        }
        [PexIndex(373)]
        public void GetStolenItemValue(uint factionId)
        {
        }
        [PexIndex(375)]
        public void GetCrimeGoldViolent(uint factionId)
        {

        }
        [PexIndex(376)]
        public void GetCrimeGoldNonviolent(uint factionId)
        {

        }
        [PexIndex(378)]
        public bool IsOwnedBy(Actor obj)
        {
            // Ownership is decided by the builder: true when the reference's BuiltByID equals
            // obj's EntityId. obj must not be null.
            if (rootObject.GetComponent<TESObjectREFRCoreSnapshotComponent>().BuiltByID == obj.EntityId)
            {
                return true;
            }

            return false;

        }
        [PexIndex(380)]
        public void GetCommandDistance()
        {

        }
        [PexIndex(381)]
        public void GetCommandLocationDistance()
        {

        }
        [PexIndex(390)]
        public void GetHitLocation()
        {
        }
        [PexIndex(391)]
        public bool IsPC1stPerson()
        {
            return false;
        }
        [PexIndex(396)]
        public void GetCauseofDeath()
        {
        }
        [PexIndex(397)]
        public bool IsLimbGone(int value)
        {
            // Gives false for every limb value.
            return false;
        }
        [PexIndex(398)]
        public bool IsWeaponInList(uint formListId)
        {
            return false;
        }
        [PexIndex(402)]
        public bool IsBribedbyPlayer()
        {
            return false;
        }
        [PexIndex(403)]
        public void GetRelationshipRank(Actor obj)
        {

        }
        [PexIndex(407)]
        public void GetVATSValue(int value1, int value2)
        {
        }
        [PexIndex(408)]
        public bool IsKiller(Actor obj)
        {
            return false;
        }
        [PexIndex(409)]
        public bool IsKillerObject(uint formListId)
        {
            return false;
        }
        [PexIndex(410)]
        public void GetFactionCombatReaction(uint factionId1, uint factionId2)
        {
        }
        /// <summary>
        /// bool Exists(ObjectReference akObject)
        /// </summary>
        [PexIndex(414)]
        public void Exists(TesObject obj)
        {
        }
        [PexIndex(415)]
        public int GetGroupMemberCount()
        {
            // Gives 0 for every call.
            return 0;
        }
        /// <summary>
        /// int GetGroupTargetCount()
        /// </summary>
        [PexIndex(416)]
        public int GetGroupTargetCount()
        {
            return 0;
        }
        /// <summary>
        /// bool GetIsVoiceType(VoiceType apVoiceType)
        /// </summary>
        [PexIndex(426)]
        public bool GetIsVoiceType(uint voiceTypeId)
        {
            // Gives false for every voice type id.
            return false;
        }
        [PexIndex(427)]
        public void GetPlantedExplosive()
        {
        }
        /// <summary>
        /// bool IsScenePackageRunning()
        /// </summary>
        [PexIndex(429)]
        public bool IsScenePackageRunning()
        {
            return false;
        }
        /// <summary>
        /// float GetHealthPercentage()
        /// </summary>
        [PexIndex(430)]
        public float GetHealthPercentage()
        {
            // Non-actors give 0 instead of throwing.
            if (rootObject is not Actor actor) return 0f;

            var core = actor.GetComponent<ActorCoreSnapshotComponent>();
            // A missing core snapshot or a zero base health also gives 0, which avoids a float
            // division by zero producing infinity or NaN.
            if (core == null || core.BaseHealth == 0f) return 0f;

            // The result is a fraction from 0 to 1, not a 0 to 100 percentage. Example: HP 75 with
            // base 100 gives 0.75; HP 150 is clamped to 1.
            return Math.Clamp(actor.GetCurrentHP() / core.BaseHealth, 0f, 1f);
        }
        /// <summary>
        /// bool GetIsObjectType(FormType formType)
        /// </summary>
        [PexIndex(432)]
        public bool GetIsObjectType(WorldSpaceSignature formType)
        {
            // Compares the object's own FormType signature with the argument; the argument must
            // convert to WorldSpaceSignature.
            if (rootObject.FormType == formType)
            {
                return true;
            }

            return false;
        }
        [PexIndex(434)]
        public void PlayerVisualDetection()
        {
        }
        [PexIndex(435)]
        public void PlayerAudioDetection()
        {
        }
        /// <summary>
        /// bool GetIsCreatureType(CreatureType value)
        /// </summary>
        [PexIndex(437)]
        public bool GetIsCreatureType(int value)
        {
            return false;
        }
        [PexIndex(438)]
        public bool HasKey(TesObject obj)
        {
            // Only KEYM objects can count as keys; for them the root must be an Actor whose
            // inventory holds that entity id. For other form types && stops early and the root is
            // never cast.
            return obj.FormType == WorldSpaceSignature.KEYM && (rootObject as Actor).Inventory.HasItem(obj.EntityId);
        }
        [PexIndex(439)]
        public bool IsFurnitureEntryType(uint furnitureEntryId)
        {
            return false;
        }
        [PexIndex(444)]
        public void GetInCurrentLocationFormList(uint formListId)
        {
        }
        [PexIndex(445)]
        public void GetInZone(uint encounterZoneId)
        {
        }
        /// <summary>
        /// float GetVelocity(Axis axis)
        /// </summary>
        [PexIndex(446)]
        public void GetVelocity(Vector3 axis)
        {
        }
        [PexIndex(447)]
        public void GetGraphVariableFloat(string strValue)
        {
        }
        [PexIndex(448)]
        public bool HasPerk(uint perkId)
        {
            // Non-actors give false.
            var actor = rootObject as Actor;
            if (actor == null) return false;

            // Perks are matched by index, not form id, and the index depends on the current
            // WorldType, so the same perk form id can map to different indexes in different world
            // types.
            uint perkIdx = esmDataService.GetPERKIndex(perkId, worldStateService.WorldType);

            // True when the actor's perk index list contains that index.
            return actor.ActorPerkIndexes.Contains(perkIdx);
        }
        [PexIndex(449)]
        public void GetFactionRelation(Actor obj)
        {

        }
        /// <summary>
        /// float GetLastIdlePlayed()
        /// </summary>
        [PexIndex(450)]
        public bool IsLastIdlePlayed(uint idleuint)
        {
            // Gives false for every idle id.
            return false;
        }
        [PexIndex(453)]
        public void GetPlayerTeammate()
        {
        }
        [PexIndex(454)]
        public int GetPlayerTeammateCount()
        {
            // Gives 0 for every call.
            return 0;
        }
        [PexIndex(458)]
        public void GetActorCrimePlayerEnemy()
        {

        }
        [PexIndex(459)]
        public void GetCrimeGold(uint factionId)
        {
        }

        /// <summary>
        /// bool IsPlayerGrabbedRef(ObjectReference akRef)
        /// </summary>
        [PexIndex(463)]
        public bool IsPlayerGrabbedRef(TesObject obj)
        {
            // Gives false for every reference.
            return false;
        }
        /// <summary>
        /// int GetKeywordItemCount(Keyword apKeyword)
        /// </summary>
        [PexIndex(465)]
        public int GetKeywordItemCount(uint keywordId)
        {
            // Gives 0 for every keyword.
            return 0;
        }
        /// <summary>
        /// void GetDestructionStage()
        /// </summary>
        [PexIndex(470)]
        public void GetDestructionStage()
        {
        }
        /// <summary>
        /// bool GetIsAlignment(Alignment aAlignment)
        /// </summary>
        [PexIndex(473)]
        public bool GetIsAlignment(uint aligntmentId)
        {
            return false;
        }
        /// <summary>
        /// bool IsProtected()
        /// </summary>
        [PexIndex(476)]
        public bool IsProtected()
        {
            // Reads IsProtected from the actor core snapshot, which must be present on the object.
            return rootObject.GetComponent<ActorCoreSnapshotComponent>().IsProtected;
        }
        [PexIndex(477)]
        public void GetThreatRatio(Actor obj)
        {
        }
        [PexIndex(479)]
        public bool GetIsUsedItemEquipType(uint equipTypeId)
        {
            return false;
        }
        [PexIndex(483)]
        public void GetPlayerActivated()
        {
        }
        /// <summary>
        /// int GetFullyEnabledActorsInHigh()
        /// </summary>
        [PexIndex(485)]
        public void GetFullyEnabledActorsInHigh()
        {
        }
        [PexIndex(487)]
        public bool IsCarryable()
        {
            // Gives false for every object.
            return false;
        }
        [PexIndex(488)]
        public void GetConcussed()
        {
        }
        [PexIndex(491)]
        public void GetMapMarkerVisible()
        {
        }
        [PexIndex(493)]
        public void PlayerKnows(object obj)
        {
        }
        [PexIndex(494)]
        public void GetPermanentValue(ActorValue obj)
        {
        }
        [PexIndex(495)]
        public void GetKillingBlowLimb()
        {
        }
        [PexIndex(497)]
        public bool CanPayCrimeGold(uint factionId)
        {
            // Gives false for every faction id.
            return false;
        }
        [PexIndex(499)]
        public void GetDaysInJail()
        {

        }
        [PexIndex(500)]
        public void EPAlchemyGetMakingPoison()
        {

        }
        [PexIndex(501)]
        public void EPAlchemyEffectHasKeyword(uint keywordId)
        {
        }
        [PexIndex(503)]
        public void GetAllowWorldInteractions()
        {
        }
        [PexIndex(506)]
        public void DialogueGetAv(ActorValue obj)
        {
        }
        [PexIndex(507)]
        public void DialogueHasPerk(uint perkId)
        {
        }
        [PexIndex(508)]
        public void GetLastHitCritical()
        {
        }
        [PexIndex(510)]
        public int DialogueGetItemCount(object obj)
        {
            // Gives 0 for every argument.
            return 0;
        }
        [PexIndex(511)]
        public void LastCrippledCondition(ActorValue obj)
        {
        }
        /// <summary>
        /// bool HasSharedPowerGrid(ObjectReference akOther = None)
        /// </summary>
        [PexIndex(512)]
        public bool HasSharedPowerGrid(TesObject obj)
        {
            // Gives false for every reference.
            return false;
        }
        /// <summary>
        /// bool IsCombatTarget(Actor target)
        /// </summary>
        [PexIndex(513)]
        public bool IsCombatTarget(Actor obj)
        {
            // A null argument gives false before the root is examined.
            if (obj == null) return false;
            // Any missing link in the chain, including a non-actor root, leaves myTargetId null.
            uint? myTargetId = (rootObject as Actor)?.AI?.Combat?.Target?.EntityId;
            uint otherId = obj.EntityId;
            // A lifted comparison: a null myTargetId never equals a uint, so having no target
            // gives false.
            return myTargetId == otherId;
        }
        [PexIndex(515)]
        public void GetVATSRightAreaFree(TesObject obj)
        {
        }
        [PexIndex(516)]
        public void GetVATSLeftAreaFree(TesObject obj)
        {
        }
        [PexIndex(517)]
        public void GetVATSBackAreaFree(TesObject obj)
        {
        }
        [PexIndex(518)]
        public void GetVATSFrontAreaFree(TesObject obj)
        {
        }
        [PexIndex(519)]
        public bool GetIsLockBroken()
        {
            return false;
        }
        [PexIndex(520)]
        public bool IsPS3()
        {
            return false;
        }
        [PexIndex(521)]
        public bool IsWindowsPC()
        {
            // Gives false on every platform, as do the other platform queries.
            return false;
        }
        [PexIndex(522)]
        public void GetVATSRightTargetVisible(TesObject obj)
        {
        }
        [PexIndex(523)]
        public void GetVATSLeftTargetVisible(TesObject obj)
        {
        }
        [PexIndex(524)]
        public void GetVATSBackTargetVisible(TesObject obj)
        {
        }
        [PexIndex(525)]
        public void GetVATSFrontTargetVisible(TesObject obj)
        {
        }
        [PexIndex(528)]
        public bool IsInCriticalStage(uint critStageId)
        {
            // Gives false for every stage id.
            return false;
        }
        /// <summary>
        /// float GetXPForNextLevel()
        /// </summary>
        [PexIndex(530)]
        public void GetXPForNextLevel()
        {
        }

        [PexIndex(533)]
        public void GetInfamy(uint factionId)
        {
        }
        [PexIndex(534)]
        public void GetInfamyViolent(uint factionId)
        {
        }
        [PexIndex(535)]
        public void GetInfamyNonViolent(uint factionId)
        {
        }
        [PexIndex(536)]
        public void GetTypeCommandPerforming()
        {
        }
        [PexIndex(543)]
        public void GetQuestCompleted(uint questId)
        {
        }
        [PexIndex(544)]
        public void GetSpeechChallengeSuccessLevel()
        {
        }
        [PexIndex(547)]
        public bool IsGoreDisabled()
        {
            // Gives false for every call.
            return false;
        }
        [PexIndex(550)]
        public bool IsSceneActionComplete(uint sceneId, int value)
        {
            return false;
        }
        [PexIndex(552)]
        public void GetSpellUsageNum(uint magicItemId)
        {
        }
        [PexIndex(554)]
        public void GetActorsInHigh()
        {
        }
        [PexIndex(555)]
        public bool HasLoaded3D()
        {
            // Gives false for every object.
            return false;
        }
        /// <summary>
        /// bool HasKeyword(Keyword apKeyword)
        /// </summary>
        [PexIndex(560)]
        public bool HasKeyword(uint keywordId)
        {
            // Non-actors give false.
            if (rootObject is not Actor actor) return false;

            // The keyword id is passed as text, 0x followed by eight upper-case hex digits.
            // Example: 0x1F2 becomes 0x000001F2. GetCombatTargetHasKeyword uses the same format.
            return actor.HasKeyword("0x" + keywordId.ToString("X8"));
        }
        /// <summary>
        /// bool HasRefType(LocationRefType apRefType)
        /// </summary>
        [PexIndex(561)]
        public bool HasRefType(uint refTypeId)
        {
            // Gives false for every ref type id.
            return false;
        }
        /// <summary>
        /// bool LocationHasKeyword(Location apLocation, Keyword apKeyword)
        /// </summary>
        [PexIndex(562)]
        public void LocationHasKeyword(uint keywordId)
        {
        }
        /// <summary>
        /// bool LocationHasRefType(Location apLocation, LocationRefType apRefType)
        /// </summary>
        [PexIndex(563)]
        public void LocationHasRefType(uint refTypeId)
        {
        }
        /// <summary>
        /// bool GetIsEditorLocation(Location apLocation)
        /// </summary>
        [PexIndex(565)]
        public bool GetIsEditorLocation(uint locationId)
        {
            // Gives false for every location id, like the alias queries after it.
            return false;
        }
        /// <summary>
        /// bool GetIsAliasRef(ReferenceAlias apRefAlias)
        /// </summary>
        [PexIndex(566)]
        public bool GetIsAliasRef(uint aliasId)
        {
            return false;
        }
        /// <summary>
        /// bool GetIsEditorLocationAlias(ReferenceAlias apRefAlias)
        /// </summary>
        [PexIndex(567)]
        public bool GetIsEditorLocationAlias(uint aliasId)
        {
            return false;
        }
        [PexIndex(568)]
        public bool IsSprinting()
        {
            // Reads Sprinting from the remote behavior component, which must exist on the object.
            return rootObject.GetComponent<RemoteServerActorBehaviorComponent>().BehaviorComponent.Sprinting;
        }

        [PexIndex(569)]
        public bool IsBlocking()
        {
            // Gives false for every call, separate from GetWantBlocking at index 0.
            return false;
        }

        /// <summary>
        /// bool HasEquippedSpell(int aiSource)
        /// </summary>
        [PexIndex(570)]
        public bool HasEquippedSpell(uint castingSourceId)
        {
            // Gives false for every casting source.
            return false;
        }

        /// <summary>
        /// int GetCurrentCastingType(int aiSource)
        /// </summary>
        [PexIndex(571)]
        public void GetCurrentCastingType(uint castingSourceId)
        {
        }

        /// <summary>
        /// int GetCurrentDeliveryType(int aiSource)
        /// </summary>
        [PexIndex(572)]
        public void GetCurrentDeliveryType(uint castingSourceId)
        {
        }

        /// <summary>
        /// int GetAttackState()
        /// </summary>
        [PexIndex(574)]
        public void GetAttackState()
        {
        }
        [PexIndex(576)]
        public void GetEventData(uint eventId, uint eventDataId, string strValue)
        {
        }
        [PexIndex(577)]
        public bool IsCloserToAThanB(TesObject obj1, TesObject obj2)
        {
            // Gives false for every pair of references.
            return false;
        }
        [PexIndex(578)]
        public void LevelMinusPCLevel()
        {
        }
        [PexIndex(579)]
        public bool EditorLocationHasKeyword(uint keywordId)
        {
            // Finds the cell record, then its location record, and checks the location's keyword
            // list.
            var hasKeyword = false;

            uint cellId = 0;
            // In the Appalachia worldspace the LocationId is a worldspace, so the exterior cell
            // must be found from the grid coordinates. Anywhere else the LocationId is used as the
            // cell id itself.
            if (rootObject.LocationId == WorldStateService.Appalachia)
            {
                cellId = esmDataService.GetExteriorCellId(rootObject.LocationId, rootObject.CurrentCell.X, rootObject.CurrentCell.Y);
            }
            else
            {
                cellId = rootObject.LocationId;
            }

            // A cell id of 0 or any id without a CELL record gives null here and the result stays
            // false.
            var cell = esmDataService.Get<CELL>(cellId);
            if (cell != null)
            {
                // The cell's Location field names the LCTN record; a cell without one gives false.
                var location = esmDataService.Get<LCTN>(cell.Location);
                if (location != null)
                {
                    if (location.Keywordslist.Keywords.Contains(keywordId))
                    {
                        hasKeyword = true;
                    }
                }
            }

            return hasKeyword;
        }
        [PexIndex(580)]
        public bool IsBleedingOut()
        {
            // Gives false for every actor.
            return false;
        }
        [PexIndex(584)]
        public void GetRelativeAngle(TesObject obj, Vector3 axis)
        {
        }
        [PexIndex(589)]
        public void GetMovementDirection()
        {
        }
        [PexIndex(590)]
        public bool IsInScene()
        {
            // Gives false for every call.
            return false;
        }
        /// <summary>
        /// int GetRefTypeDeadCount(Location apLocation, LocationRefType apRefType)
        /// </summary>
        [PexIndex(591)]
        public int GetRefTypeDeadCount(uint locationId, uint refTypeId)
        {
            // Gives 0 for every location and ref type, like the alive count below.
            return 0;
        }
        /// <summary>
        /// int GetRefTypeAliveCount(Location apLocation, LocationRefType apRefType)
        /// </summary>
        [PexIndex(592)]
        public int GetRefTypeAliveCount(uint locationId, uint refTypeId)
        {
            return 0;
        }
        /// <summary>
        /// bool GetIsFlying()
        /// </summary>
        [PexIndex(594)]
        public bool GetIsFlying()
        {
            // Every FlyState except Grounded counts as flying; GetFlyingState returns the raw
            // state instead.
            if (rootObject.GetComponent<RemoteServerActorBehaviorComponent>().BehaviorComponent.FlyState != FlyState.Grounded)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// bool IsCurrentSpell(Spell akSpell, int aiSource)
        /// </summary>
        [PexIndex(595)]
        public bool IsCurrentSpell(uint magicItemId, uint castingSourceId)
        {
            // Gives false for every spell and source.
            return false;
        }
        /// <summary>
        /// bool SpellHasKeyword(Spell akSpell, Keyword apKeyword)
        /// </summary>
        [PexIndex(596)]
        public void SpellHasKeyword(uint keywordId)
        {
        }
        /// <summary>
        /// int GetEquippedItemType(int aiHand)
        /// </summary>
        [PexIndex(597)]
        public void GetEquippedItemType(uint castingSourceId)
        {
        }

        /// <summary>
        /// bool GetLocationAliasCleared(LocationAlias arAlias)
        /// </summary>
        [PexIndex(598)]
        public void GetLocationAliasCleared(uint aliasId)
        {
        }
        /// <summary>
        /// int GetLocationAliasRefTypeDeadCount(LocationAlias arAlias, LocationRefType apRefType)
        /// </summary>
        [PexIndex(600)]
        public int GetLocationAliasRefTypeDeadCount(uint aliasId, uint refTypeId)
        {
            // Gives 0 for every alias and ref type.
            return 0;
        }
        /// <summary>
        /// int GetLocationAliasRefTypeAliveCount(LocationAlias arAlias, LocationRefType apRefType)
        /// </summary>
        [PexIndex(601)]
        public int GetLocationAliasRefTypeAliveCount(uint aliasId, uint refTypeId)
        {
            return 0;
        }
        /// <summary>
        /// bool IsWardState(MagicEffect apEffect)
        /// </summary>
        [PexIndex(602)]
        public bool IsWardState(uint wardStateId)
        {
            // Gives false for every ward state id.
            return false;
        }
        /// <summary>
        /// bool IsInSameCurrentLocationAsRef(ObjectReference akRef, Keyword apKeyword)
        /// </summary>
        [PexIndex(603)]
        public bool IsInSameCurrentLocationAsRef(TesObject obj, uint keywordId)
        {
            // Gives false for every reference and keyword.
            return false;
        }
        /// <summary>
        /// bool IsInSameCurrentLocationAsRefAlias(ReferenceAlias arRefAlias, Keyword apKeyword)
        /// </summary>
        [PexIndex(604)]
        public bool IsInSameCurrentLocationAsRefAlias(uint aliasId, uint keywordId)
        {
            return false;
        }
        /// <summary>
        /// bool LocationAliasIsLocation(LocationAlias arAlias, Location apLocation)
        /// </summary>
        [PexIndex(605)]
        public void LocationAliasIsLocation(uint aliasId, uint locationId)
        {
        }
        /// <summary>
        /// Form GetKeywordDataForLocation(Location apLocation, Keyword apKeyword)
        /// </summary>
        [PexIndex(606)]
        public void GetKeywordDataForLocation(uint locationId, uint keywordId)
        {
        }
        /// <summary>
        /// Form GetKeywordDataForAlias(LocationAlias arAlias, Keyword apKeyword)
        /// </summary>
        [PexIndex(608)]
        public void GetKeywordDataForAlias(uint aliasId, uint keywordId)
        {
        }
        /// <summary>
        /// bool LocationAliasHasKeyword(LocationAlias arAlias, Keyword apKeyword)
        /// </summary>
        [PexIndex(610)]
        public void LocationAliasHasKeyword(uint aliasId, uint keywordId)
        {
        }
        /// <summary>
        /// bool IsNullPackageData(PackageData packData)
        /// </summary>
        [PexIndex(611)]
        public bool IsNullPackageData(uint packDataId)
        {
            // Gives false for every package data id.
            return false;
        }
        /// <summary>
        /// float GetNumericPackageData(PackageData packData)
        /// </summary>
        [PexIndex(612)]
        public void GetNumericPackageData(uint packDataId)
        {
        }
        /// <summary>
        /// bool IsPlayerRadioOn()
        /// </summary>
        [PexIndex(613)]
        public bool IsPlayerRadioOn()
        {
            // Gives false for every call.
            return false;
        }
        /// <summary>
        /// float GetPlayerRadioFrequency()
        /// </summary>
        [PexIndex(614)]
        public void GetPlayerRadioFrequency()
        {
        }
        /// <summary>
        /// int GetHighestRelationshipRank()
        /// </summary>
        [PexIndex(615)]
        public void GetHighestRelationshipRank()
        {
        }
        /// <summary>
        /// int GetLowestRelationshipRank()
        /// </summary>
        [PexIndex(616)]
        public void GetLowestRelationshipRank()
        {
        }
        /// <summary>
        /// bool HasAssociationTypeAny(AssociationType apAssociation)
        /// </summary>
        [PexIndex(617)]
        public bool HasAssociationTypeAny(uint associationTypeId)
        {
            // Gives false for every association type.
            return false;
        }
        /// <summary>
        /// bool HasFamilyRelationshipAny()
        /// </summary>
        [PexIndex(618)]
        public bool HasFamilyRelationshipAny()
        {
            return false;
        }
        [PexIndex(619)]
        public void GetPathingTargetOffset(Vector3 axis)
        {
        }
        [PexIndex(620)]
        public void GetPathingTargetAngleOffset(Vector3 axis)
        {
        }
        [PexIndex(621)]
        public void GetPathingTargetSpeed()
        {
        }
        [PexIndex(622)]
        public void GetPathingTargetSpeedAngle(Vector3 axis)
        {
        }
        [PexIndex(623)]
        public void GetMovementSpeed()
        {
        }
        [PexIndex(624)]
        public void GetInContainer(TesObject obj)
        {

        }
        /// <summary>
        /// bool IsLocationLoaded(Location akLocation)
        /// </summary>
        [PexIndex(625)]
        public bool IsLocationLoaded(uint locationId)
        {
            // Gives false for every location id.
            return false;
        }
        /// <summary>
        /// bool IsLocationAliasLoaded(LocationAlias akLocationAlias)
        /// </summary>
        [PexIndex(626)]
        public bool IsLocationAliasLoaded(uint aliasId)
        {
            return false;
        }
        /// <summary>
        /// bool IsDualCasting()
        /// </summary>
        [PexIndex(627)]
        public bool IsDualCasting()
        {
            // Gives false for every call.
            return false;
        }
        [PexIndex(629)]
        public void GetVMQuestVariable(uint questId, string strValue)
        {
        }
        [PexIndex(630)]
        public void GetCombatAudioDetection()
        {
        }
        [PexIndex(631)]
        public void GetCombatVisualDetection()
        {
        }
        /// <summary>
        /// bool IsCasting()
        /// </summary>
        [PexIndex(632)]
        public bool IsCasting()
        {
            // Gives false for every call.
            return false;
        }
        /// <summary>
        /// FlyState GetFlyingState()
        /// </summary>
        [PexIndex(633)]
        public FlyState GetFlyingState()
        {
            // Returns the raw FlyState from the remote behavior component, which must exist on the
            // object.
            return rootObject.GetComponent<RemoteServerActorBehaviorComponent>().BehaviorComponent.FlyState;
        }
        /// <summary>
        /// bool IsInFavorState()
        /// </summary>
        [PexIndex(635)]
        public bool IsInFavorState()
        {
            return false;
        }

        /// <summary>
        /// bool HasTwoHandedWeaponEquipped()
        /// </summary>
        [PexIndex(636)]
        public bool HasTwoHandedWeaponEquipped()
        {
            // Gives false for every actor.
            return false;
        }
        /// <summary>
        /// bool IsFurnitureExitType(int aiExitType)
        /// </summary>
        [PexIndex(637)]
        public bool IsFurnitureExitType(uint furnitureEntryId)
        {
            return false;
        }
        /// <summary>
        /// bool IsInFriendStatewithPlayer()
        /// </summary>
        [PexIndex(638)]
        public bool IsInFriendStatewithPlayer()
        {
            return false;
        }
        [PexIndex(639)]
        public void GetWithinDistance(TesObject obj, float floatVal)
        {
        }
        [PexIndex(640)]
        public void GetValuePercent(ActorValue obj)
        {
        }
        /// <summary>
        /// bool IsUnique()
        /// </summary>
        [PexIndex(641)]
        public bool IsUnique()
        {
            // Gives false for every actor.
            return false;
        }
        [PexIndex(642)]
        public void GetLastBumpDirection()
        {
        }
        [PexIndex(644)]
        public void GetInfoChallangeSuccess()
        {
        }
        /// <summary>
        /// bool GetIsInjured()
        /// </summary>
        [PexIndex(645)]
        public bool GetIsInjured()
        {
            // Gives false for every call, like the landing request queries below.
            return false;
        }
        /// <summary>
        /// bool GetIsCrashLandRequest()
        /// </summary>
        [PexIndex(646)]
        public bool GetIsCrashLandRequest()
        {
            return false;
        }
        /// <summary>
        /// bool GetIsHastyLandRequest()
        /// </summary>
        [PexIndex(647)]
        public bool GetIsHastyLandRequest()
        {
            return false;
        }
        /// <summary>
        /// bool IsLinkedTo(ObjectReference akTarget, Keyword apKeyword)
        /// </summary>
        [PexIndex(650)]
        public bool IsLinkedTo(TesObject obj, uint keywordId)
        {
            // Gives false for every reference and keyword.
            return false;
        }
        /// <summary>
        /// Form GetKeywordDataForCurrentLocation(Keyword apKeyword)
        /// </summary>
        [PexIndex(651)]
        public void GetKeywordDataForCurrentLocation(uint keywordId)
        {
        }

        [PexIndex(652)]
        public void GetInSharedCrimeFaction(TesObject obj)
        {
        }
        [PexIndex(654)]
        public void GetBribeSuccess()
        {
        }
        [PexIndex(655)]
        public void GetIntimidateSuccess()
        {
        }
        [PexIndex(656)]
        public void GetArrestedState()
        {
        }
        [PexIndex(657)]
        public void GetArrestingActor()
        {
        }
        /// <summary>
        /// bool HasVMScript(string asScriptName)
        /// </summary>
        [PexIndex(659)]
        public bool HasVMScript(string strValue)
        {
            // Gives false for every script name.
            return false;
        }
        [PexIndex(660)]
        public void GetVMScriptVariable(string strValue1, string strValue2)
        {
        }

        [PexIndex(661)]
        public void GetWorkshopResourceDamage(ActorValue obj)
        {
        }
        /// <summary>
        /// bool HasValidRumorTopic(ObjectReference akTarget, Quest akQuest = None)
        /// </summary>
        [PexIndex(664)]
        public bool HasValidRumorTopic(uint questId)
        {
            // Gives false for every quest id.
            return false;
        }
        /// <summary>
        /// bool IsAttacking()
        /// </summary>
        [PexIndex(672)]
        public bool IsAttacking()
        {
            // Reads GunState from the remote behavior component, which must exist on the object.
            var gunState = rootObject.GetComponent<RemoteServerActorBehaviorComponent>().BehaviorComponent.GunState;
            // Only Firing and FireSpin count as attacking; GetActorGunState exposes the full
            // state.
            return gunState == GunState.Firing || gunState == GunState.FireSpin;
        }
        /// <summary>
        /// bool IsPowerAttacking()
        /// </summary>
        [PexIndex(673)]
        public bool IsPowerAttacking()
        {
            // Gives false for every call.
            return false;
        }
        /// <summary>
        /// bool IsLastHostileActor(ObjectReference akTarget)
        /// </summary>
        [PexIndex(674)]
        public bool IsLastHostileActor()
        {
            // Gives false for every call.
            return false;
        }
        /// <summary>
        /// int GetGraphVariableInt(string strValue)
        /// </summary>
        [PexIndex(675)]
        public void GetGraphVariableInt(string strValue)
        {
        }
        /// <summary>
        /// void ShouldAttackKill(Actor target)
        /// </summary>
        [PexIndex(678)]
        public void ShouldAttackKill(Actor obj)
        {
        }
        /// <summary>
        /// float GetActivationHeight()
        /// </summary>
        [PexIndex(680)]
        public void GetActivationHeight()
        {
        }
        /// <summary>
        /// bool WornHasKeyword(Keyword apKeyword)
        /// </summary>
        [PexIndex(682)]
        public bool WornHasKeyword(uint keywordId)
        {
            // Requires an Actor. Every inventory item is visited, and the loop keeps going after a
            // match, which leaves the result unchanged.
            var hasKeyword = false;

            foreach (var item in (rootObject as Actor).Inventory.GetAllItems())
            {
                // Items that are not equipped are skipped, so carried armor with the keyword does
                // not count.
                if (item.IsEquipped)
                {
                    // The item's signature is checked first, so only armor records are loaded;
                    // equipped weapons and other forms are skipped.
                    var esm = worldStateService.DataService.GetSignatureByFormID(item.ItemFormID);
                    if (esm != null && esm.Signature == WorldSpaceSignature.ARMO)
                    {
                        // The armor record is fetched by the same ItemFormID; a missing record is
                        // skipped instead of throwing.
                        var armo = esmDataService.Get<ARMO>(item.ItemFormID);
                        if (armo != null)
                        {
                            // One matching keyword on any equipped armor piece is enough.
                            if (armo.Keywordslist.Keywords.Contains(keywordId))
                            {
                                hasKeyword = true;
                            }
                        }
                    }
                }
            }

            return hasKeyword;
        }
        /// <summary>
        /// float GetPathingCurrentSpeed()
        /// </summary>
        [PexIndex(683)]
        public void GetPathingCurrentSpeed()
        {
        }
        [PexIndex(684)]
        public void GetPathingCurrentSpeedAngle(Vector3 axis)
        {
        }
        [PexIndex(691)]
        public int GetWorkshopObjectCount(object obj)
        {
            // Gives 0 for every argument.
            return 0;
        }
        [PexIndex(692)]
        public void GetStrongestEnemyHasKeyword(uint keywordId)
        {

        }
        [PexIndex(693)]
        public void EPMagic_SpellHasKeyword(uint keywordId)
        {
        }
        [PexIndex(694)]
        public void GetNoBleedoutRecovery()
        {
        }
        [PexIndex(696)]
        public void EPMagic_SpellHasSkill(ActorValue obj)
        {
        }
        [PexIndex(697)]
        public bool IsAttackType(uint keywordId)
        {
            // Gives false for every keyword.
            return false;
        }
        [PexIndex(698)]
        public bool IsAllowedToFly()
        {
            return false;
        }
        [PexIndex(699)]
        public bool HasMagicEffectKeyword(uint keywordId)
        {
            // Gives false for every keyword.
            return false;
        }
        /// <summary>
        /// bool IsCommandedActor()
        /// </summary>
        [PexIndex(700)]
        public bool IsCommandedActor()
        {
            // Gives false for every call, like the stagger, recoil and pathing queries below.
            return false;
        }
        [PexIndex(701)]
        public bool IsStaggered()
        {
            return false;
        }
        [PexIndex(702)]
        public bool IsRecoiling()
        {
            return false;
        }
        [PexIndex(703)]
        public bool HasScopeWeaponEquipped()
        {
            return false;
        }
        [PexIndex(704)]
        public bool IsPathing()
        {
            return false;
        }
        /// <summary>
        /// bool GetShouldHelp(Actor obj)
        /// </summary>
        [PexIndex(705)]
        public bool GetShouldHelp(Actor obj)
        {
            // Either side not being an actor gives false.
            var actor = rootObject as Actor;
            if (actor == null || obj == null) return false;

            // Helping needs a shared faction, checked through SameFaction, and no faction
            // hostility. An actor that is individually aggressive but not faction-hostile still
            // counts as one to help.
            return SameFaction(obj) && !actor.IsFactionHostileTo(obj);
        }
        /// <summary>
        /// bool HasBoundWeaponEquipped(int aiSource)
        /// </summary>
        [PexIndex(706)]
        public bool HasBoundWeaponEquipped(uint castingSourceId)
        {
            // Gives false for every casting source.
            return false;
        }
        /// <summary>
        /// bool GetCombatTargetHasKeyword(Keyword apKeyword)
        /// </summary>
        [PexIndex(707)]
        public bool GetCombatTargetHasKeyword(uint keywordId)
        {
            // No AI, no combat state, no target or a non-actor root all give false.
            var target = (rootObject as Actor)?.AI?.Combat?.Target;
            if (target == null) return false;
            // The keyword is tested on the target, not on the root actor, using the same hex text
            // format as HasKeyword.
            return target.HasKeyword("0x" + keywordId.ToString("X8"));
        }
        [PexIndex(709)]
        public int GetCombatGroupMemberCount()
        {
            // Gives 0 for every call.
            return 0;
        }
        [PexIndex(710)]
        public bool IsIgnoringCombat()
        {
            // Gives false for every call.
            return false;
        }
        [PexIndex(711)]
        public void GetLightLevel()
        {
        }
        [PexIndex(713)]
        public void SpellHasCastingPerk(uint perkId)
        {
        }
        /// <summary>
        /// bool IsBeingRidden()
        /// </summary>
        [PexIndex(714)]
        public bool IsBeingRidden()
        {
            // Gives false for every actor, like IsUndead and IsUnlockedDoor below.
            return false;
        }
        /// <summary>
        /// bool IsUndead()
        /// </summary>
        [PexIndex(715)]
        public bool IsUndead()
        {
            return false;
        }
        /// <summary>
        /// void GetRealHoursPassed()
        /// </summary>
        [PexIndex(716)]
        public void GetRealHoursPassed()
        {
        }
        /// <summary>
        /// bool IsUnlockedDoor()
        /// </summary>
        [PexIndex(718)]
        public bool IsUnlockedDoor()
        {
            return false;
        }
        [PexIndex(719)]
        public bool IsHostileToActor(Actor obj)
        {
            // Either side not being an actor gives false.
            var actor = rootObject as Actor;
            if (actor == null || obj == null) return false;

            // Either individual aggression or faction hostility is enough, which makes this
            // broader than GetShouldAttack.
            return actor.IsAggressiveTo(obj) || actor.IsFactionHostileTo(obj);
        }
        [PexIndex(720)]
        public void GetTargetHeight(TesObject obj)
        {
        }
        [PexIndex(721)]
        public bool IsPoison()
        {
            // Gives false for every item.
            return false;
        }
        [PexIndex(722)]
        public int WornApparelHasKeywordCount(uint keywordId)
        {
            // Gives 0 for every keyword.
            return 0;
        }
        /// <summary>
        /// float GetItemHealthPercent()
        /// </summary>
        [PexIndex(723)]
        public void GetItemHealthPercent()
        {
        }
        /// <summary>
        /// void EffectWasDualCast()
        /// </summary>
        [PexIndex(724)]
        public void EffectWasDualCast()
        {
        }
        /// <summary>
        /// daKnockStateEnum GetKnockStateEnum()
        /// </summary>
        [PexIndex(725)]
        public void GetKnockStateEnum()
        {
        }
        /// <summary>
        /// bool DoesNotExist()
        /// </summary>
        [PexIndex(726)]
        public void DoesNotExist()
        {
        }
        /// <summary>
        /// void GetPlayerWalkAwayFromDialogueScene()
        /// </summary>
        [PexIndex(728)]
        public void GetPlayerWalkAwayFromDialogueScene()
        {
        }
        /// <summary>
        /// ActorStance GetActorStance()
        /// </summary>
        [PexIndex(729)]
        public ActorStance GetActorStance()
        {
            // Returns the raw ActorStance from the remote behavior component, which must exist on
            // the object.
            return rootObject.GetComponent<RemoteServerActorBehaviorComponent>().BehaviorComponent.ActorStance;
        }
        /// <summary>
        /// bool HasAnyMutatedTeammates()
        /// </summary>
        [PexIndex(730)]
        public bool HasAnyMutatedTeammates()
        {
            // Gives false for every call, like the workshop and flying queries below.
            return false;
        }
        /// <summary>
        /// bool CanProduceForWorkshop()
        /// </summary>
        [PexIndex(734)]
        public bool CanProduceForWorkshop()
        {
            return false;
        }
        /// <summary>
        /// bool CanFlyHere()
        /// </summary>
        [PexIndex(735)]
        public bool CanFlyHere()
        {
            return false;
        }
        /// <summary>
        /// bool EPIsDamageType(Keyword apKeyword)
        /// </summary>
        [PexIndex(736)]
        public void EPIsDamageType(uint damageTypeId)
        {
        }
        /// <summary>
        /// bool GetCurrentWeatherHasKeyword(Keyword akWeatherKeyword)
        /// </summary>
        [PexIndex(737)]
        public void GetCurrentWeatherHasKeyword(uint keywordId)
        {
        }
        /// <summary>
        /// GunState GetActorGunState()
        /// </summary>
        [PexIndex(738)]
        public GunState GetActorGunState()
        {
            // Returns the full GunState, of which IsAttacking accepts only Firing and FireSpin.
            return rootObject.GetComponent<RemoteServerActorBehaviorComponent>().BehaviorComponent.GunState;
        }
        [PexIndex(739)]
        public void GetVoiceLineLength()
        {
        }
        [PexIndex(741)]
        public void ObjectTemplateItem_HasKeyword(uint keywordId)
        {
        }
        [PexIndex(742)]
        public void ObjectTemplateItem_HasUniqueKeyword(uint keywordId)
        {
        }
        [PexIndex(743)]
        public void ObjectTemplateItem_GetLevel()
        {
        }
        [PexIndex(744)]
        public void MovementIdleMatches(int value1, int value2)
        {
        }
        [PexIndex(745)]
        public void GetActionData()
        {
        }
        [PexIndex(746)]
        public void GetActionDataShort(int value)
        {
        }
        [PexIndex(747)]
        public void GetActionDataByte(int value)
        {
        }
        [PexIndex(748)]
        public void GetActionDataFlag(int value)
        {
        }
        [PexIndex(749)]
        public void ModdedItemHasKeyword(uint keywordId)
        {
        }
        [PexIndex(750)]
        public void GetAngryWithPlayer()
        {
        }
        /// <summary>
        /// bool IsCameraUnderWater()
        /// </summary>
        [PexIndex(751)]
        public bool IsCameraUnderWater()
        {
            // Gives false for every call.
            return false;
        }
        [PexIndex(753)]
        public bool IsActorRefOwner(Actor obj)
        {
            // Gives false for every actor, like HasActorRefOwner.
            return false;
        }
        /// <summary>
        /// bool HasActorRefOwner(Actor akActor)
        /// </summary>
        [PexIndex(754)]
        public bool HasActorRefOwner(Actor obj)
        {
            return false;
        }
        /// <summary>
        /// int GetLoadedAmmoCount()
        /// </summary>
        [PexIndex(756)]
        public int GetLoadedAmmoCount()
        {
            // Gives 0 for every call.
            return 0;
        }
        /// <summary>
        /// bool IsTimeSpanSunrise()
        /// </summary>
        [PexIndex(757)]
        public bool IsTimeSpanSunrise()
        {
            // Gives false at every time of day; none of the time span queries read the world
            // clock.
            return false;
        }
        /// <summary>
        /// bool IsTimeSpanMorning()
        /// </summary>
        [PexIndex(758)]
        public bool IsTimeSpanMorning()
        {
            return false;
        }
        /// <summary>
        /// bool IsTimeSpanAfternoon()
        /// </summary>
        [PexIndex(759)]
        public bool IsTimeSpanAfternoon()
        {
            return false;
        }
        /// <summary>
        /// bool IsTimeSpanEvening()
        /// </summary>
        [PexIndex(760)]
        public bool IsTimeSpanEvening()
        {
            return false;
        }
        /// <summary>
        /// bool IsTimeSpanSunset()
        /// </summary>
        [PexIndex(761)]
        public bool IsTimeSpanSunset()
        {
            return false;
        }
        /// <summary>
        /// bool IsTimeSpanNight()
        /// </summary>
        [PexIndex(762)]
        public bool IsTimeSpanNight()
        {
            return false;
        }
        /// <summary>
        /// bool IsTimeSpanMidnight()
        /// </summary>
        [PexIndex(763)]
        public bool IsTimeSpanMidnight()
        {
            return false;
        }
        /// <summary>
        /// bool IsTimeSpanAnyDay()
        /// </summary>
        [PexIndex(764)]
        public bool IsTimeSpanAnyDay()
        {
            return false;
        }
        /// <summary>
        /// bool IsTimeSpanAnyNight()
        /// </summary>
        [PexIndex(765)]
        public bool IsTimeSpanAnyNight()
        {
            return false;
        }
        /// <summary>
        /// bool CurrentFurnitureHasKeyword(Keyword apKeyword)
        /// </summary>
        [PexIndex(766)]
        public void CurrentFurnitureHasKeyword(uint keywordId)
        {
        }

        [PexIndex(767)]
        public void GetWeaponEquipIndex()
        {
        }
        /// <summary>
        /// bool IsOverEncumbered()
        /// </summary>
        [PexIndex(769)]
        public bool IsOverEncumbered()
        {
            // Gives false for every actor.
            return false;
        }
        /// <summary>
        /// bool IsPackageRequestingBlockedIdles()
        /// </summary>
        [PexIndex(770)]
        public bool IsPackageRequestingBlockedIdles()
        {
            return false;
        }
        [PexIndex(771)]
        public void GetActionDataInt()
        {
        }
        /// <summary>
        /// void GetVATSRightMinusLeftAreaFree(ObjectReference target)
        /// </summary>
        [PexIndex(772)]
        public void GetVATSRightMinusLeftAreaFree(TesObject obj)
        {
        }
        [PexIndex(773)]
        public void GetInIronSights(TesObject obj)
        {
        }
        /// <summary>
        /// Direction GetActorStaggerDirection()
        /// </summary>
        [PexIndex(774)]
        public void GetActorStaggerDirection()
        {
        }
        /// <summary>
        /// StaggerMagnitude GetActorStaggerMagnitude()
        /// </summary>
        [PexIndex(775)]
        public void GetActorStaggerMagnitude()
        {
        }
        /// <summary>
        /// bool WornCoversBipedSlot(int slot)
        /// </summary>
        [PexIndex(776)]
        public void WornCoversBipedSlot(int value)
        {
        }
        /// <summary>
        /// int GetInventoryValue()
        /// </summary>
        [PexIndex(777)]
        public void GetInventoryValue()
        {
        }
        /// <summary>
        /// bool IsPlayerInConversation()
        /// </summary>
        [PexIndex(778)]
        public bool IsPlayerInConversation()
        {
            // Gives false for every call, like the dialogue camera and target queries below.
            return false;
        }
        /// <summary>
        /// bool IsInDialogueCamera()
        /// </summary>
        [PexIndex(779)]
        public bool IsInDialogueCamera()
        {
            return false;
        }
        /// <summary>
        /// bool IsMyDialogueTargetPlayer()
        /// </summary>
        [PexIndex(780)]
        public bool IsMyDialogueTargetPlayer()
        {
            return false;
        }
        /// <summary>
        /// bool IsMyDialogueTargetActor()
        /// </summary>
        [PexIndex(781)]
        public bool IsMyDialogueTargetActor()
        {
            return false;
        }
        /// <summary>
        /// float GetMyDialogueTargetDistance()
        /// </summary>
        [PexIndex(782)]
        public void GetMyDialogueTargetDistance()
        {
        }
        /// <summary>
        /// bool IsSeatOccupied(Keyword keyword)
        /// </summary>
        [PexIndex(783)]
        public bool IsSeatOccupied(uint keywordId)
        {
            // Gives false for every keyword.
            return false;
        }
        /// <summary>
        /// bool IsPlayerRiding()
        /// </summary>
        [PexIndex(784)]
        public bool IsPlayerRiding()
        {
            return false;
        }
        /// <summary>
        /// bool IsTryingEventCamera()
        /// </summary>
        [PexIndex(785)]
        public bool IsTryingEventCamera()
        {
            return false;
        }
        /// <summary>
        /// void UseLeftSideCamera()
        /// </summary>
        [PexIndex(786)]
        public void UseLeftSideCamera()
        {
        }
        /// <summary>
        /// int GetNoteType()
        /// </summary>
        [PexIndex(787)]
        public void GetNoteType()
        {
        }
        /// <summary>
        /// void LocationHasPlayerOwnedWorkshop()
        /// </summary>
        [PexIndex(788)]
        public void LocationHasPlayerOwnedWorkshop()
        {
        }
        /// <summary>
        /// bool IsStartingAction()
        /// </summary>
        [PexIndex(789)]
        public bool IsStartingAction()
        {
            // Gives false for every call, like the action and attack state queries below.
            return false;
        }
        /// <summary>
        /// bool IsMidAction()
        /// </summary>
        [PexIndex(790)]
        public bool IsMidAction()
        {
            return false;
        }
        /// <summary>
        /// bool IsWeaponChargeAttack()
        /// </summary>
        [PexIndex(791)]
        public bool IsWeaponChargeAttack()
        {
            return false;
        }
        /// <summary>
        /// bool IsInWorkshopMode()
        /// </summary>
        [PexIndex(792)]
        public bool IsInWorkshopMode()
        {
            return false;
        }
        /// <summary>
        /// bool IsWeaponChargingHoldAttack()
        /// </summary>
        [PexIndex(793)]
        public bool IsWeaponChargingHoldAttack()
        {
            return false;
        }
        /// <summary>
        /// bool IsEncounterAbovePlayerLevel()
        /// </summary>
        [PexIndex(794)]
        public bool IsEncounterAbovePlayerLevel()
        {
            return false;
        }
        /// <summary>
        /// bool IsMeleeAttacking()
        /// </summary>
        [PexIndex(795)]
        public bool IsMeleeAttacking()
        {
            return false;
        }
        /// <summary>
        /// void GetVATSQueuedTargetsUnique()
        /// </summary>
        [PexIndex(796)]
        public void GetVATSQueuedTargetsUnique()
        {
        }
        /// <summary>
        /// bool GetCurrentLocationCleared()
        /// </summary>
        [PexIndex(797)]
        public void GetCurrentLocationCleared()
        {
        }
        /// <summary>
        /// bool IsPowered()
        /// </summary>
        [PexIndex(798)]
        public bool IsPowered()
        {
            // Reads Powered from the reference snapshot, which must be present on the object.
            if (rootObject.GetComponent<TESObjectREFRCoreSnapshotComponent>().Powered)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// void GetTransmitterDistance()
        /// </summary>
        [PexIndex(799)]
        public void GetTransmitterDistance()
        {
        }
        /// <summary>
        /// float GetCameraPlaybackTime()
        /// </summary>
        [PexIndex(800)]
        public void GetCameraPlaybackTime()
        {
        }
        /// <summary>
        /// bool IsInWater()
        /// </summary>
        [PexIndex(801)]
        public bool IsInWater()
        {
            // Gives false for every object, while IsUnderWater below does read movement state.
            return false;
        }
        /// <summary>
        /// float GetWithinActivateDistance(ObjectReference ref)
        /// </summary>
        [PexIndex(802)]
        public void GetWithinActivateDistance(TesObject obj)
        {
        }
        /// <summary>
        /// bool IsUnderWater()
        /// </summary>
        [PexIndex(803)]
        public bool IsUnderWater()
        {
            // Reuses the swimming state, so anything swimming at the surface also counts as under
            // water.
            return IsSwimming();
        }
        /// <summary>
        /// bool IsInSameSpace(ObjectReference apRef)
        /// </summary>
        [PexIndex(804)]
        public bool IsInSameSpace(TesObject obj)
        {
            // Gives false for every reference.
            return false;
        }
        /// <summary>
        /// bool LocationAllowsReset()
        /// </summary>
        [PexIndex(805)]
        public void LocationAllowsReset()
        {
        }
        /// <summary>
        /// void GetVATSBackRightAreaFree(ObjectReference obj)
        /// </summary>
        [PexIndex(806)]
        public void GetVATSBackRightAreaFree(TesObject obj)
        {
        }
        /// <summary>
        /// void GetVATSBackLeftAreaFree(ObjectReference obj)
        /// </summary>
        [PexIndex(807)]
        public void GetVATSBackLeftAreaFree(TesObject obj)
        {
        }
        /// <summary>
        /// void GetVATSBackRightTargetVisible(ObjectReference target)
        /// </summary>
        [PexIndex(808)]
        public void GetVATSBackRightTargetVisible(TesObject obj)
        {
        }
        /// <summary>
        /// void GetVATSBackLeftTargetVisible(ObjectReference target)
        /// </summary>
        [PexIndex(809)]
        public void GetVATSBackLeftTargetVisible(TesObject obj)
        {
        }
        /// <summary>
        /// void GetVATSTargetLimbVisible(ObjectReference target)
        /// </summary>
        [PexIndex(810)]
        public void GetVATSTargetLimbVisible(TesObject obj)
        {
        }
        /// <summary>
        /// bool IsPlayerListening(float afRange)
        /// </summary>
        [PexIndex(811)]
        public bool IsPlayerListening(float floatVal)
        {
            // Gives false for every range.
            return false;
        }
        /// <summary>
        /// int GetPathingRequestedQuickTurn()
        /// </summary>
        [PexIndex(812)]
        public void GetPathingRequestedQuickTurn()
        {
        }
        /// <summary>
        /// bool EPIsCalculatingBaseDamage()
        /// </summary>
        [PexIndex(813)]
        public void EPIsCalculatingBaseDamage()
        {
        }
        /// <summary>
        /// int GetReanimating()
        /// </summary>
        [PexIndex(814)]
        public void GetReanimating()
        {
        }

        /// <summary>
        /// bool IsInRobotWorkbench()
        /// </summary>
        [PexIndex(817)]
        public bool IsInRobotWorkbench()
        {
            // Gives false for every call.
            return false;
        }
        /// <summary>
        /// bool IsActorsTurfActive()
        /// </summary>
        [PexIndex(818)]
        public bool IsActorsTurfActive()
        {
            return false;
        }
        [PexIndex(828)]
        public bool GetIsPlayer()
        {
            // A session-bound actor counts as a player; non-actors give false. IsActivePlayer
            // applies the same test.
            return (rootObject as Actor)?.IsSessionBound ?? false;
        }
        [PexIndex(832)]
        public void GetStageUniqueQuest(uint questId)
        {
        }
        [PexIndex(833)]
        public void GetStageDoneUniqueQuest(uint questId, uint questStageId)
        {
        }
        [PexIndex(834)]
        public void GetVMQuestVariableUnique(uint questId, string strValue)
        {
        }
        [PexIndex(835)]
        public bool IsWorkshopOwner(TesObject obj)
        {
            // Gives false for every reference.
            return false;
        }
        /// <summary>
        /// bool IsWorkshopClaimant(ObjectReference akObject)
        /// </summary>
        [PexIndex(836)]
        public bool IsWorkshopClaimant(TesObject obj)
        {
            return false;
        }
        [PexIndex(837)]
        public bool IsActivePlayer()
        {
            // The same test as GetIsPlayer under a different index.
            return (rootObject as Actor)?.IsSessionBound ?? false;
        }
        /// <summary>
        /// bool IsMemberOfAPlayerTeam()
        /// </summary>
        [PexIndex(839)]
        public bool IsMemberOfAPlayerTeam()
        {
            // Gives false for every call.
            return false;
        }
        [PexIndex(840)]
        public bool IsWaterConsumeSpell(uint magicItemId)
        {
            return false;
        }
        [PexIndex(841)]
        public bool IsWaterContactSpell(uint magicItemId)
        {
            return false;
        }
        /// <summary>
        /// bool IsPlayerInFriendlyWorkshop()
        /// </summary>
        [PexIndex(842)]
        public bool IsPlayerInFriendlyWorkshop()
        {
            return false;
        }
        /// <summary>
        /// int GetJunkItemCount()
        /// </summary>
        [PexIndex(843)]
        public int GetJunkItemCount()
        {
            // Gives 0 for every call.
            return 0;
        }
        /// <summary>
        /// bool GetIsCurrentLocationExact(Location locToMatch)
        /// </summary>
        [PexIndex(844)]
        public bool GetIsCurrentLocationExact(uint locationId)
        {
            // Gives false for every location id.
            return false;
        }
        /// <summary>
        /// bool GetIsEditorLocationExact(Location locToMatch)
        /// </summary>
        [PexIndex(845)]
        public bool GetIsEditorLocationExact(uint locationId)
        {
            return false;
        }
        /// <summary>
        /// float GetActorValueForCurrentLocation(ActorValue akActorValue, Keyword keyMatch)
        /// </summary>
        [PexIndex(846)]
        public void GetActorValueForCurrentLocation(ActorValue obj, uint keywordId)
        {
        }

        /// <summary>
        /// bool GetIsInRegion(Region akRegion)
        /// </summary>
        [PexIndex(849)]
        public bool GetIsInRegion(uint regionId)
        {
            // Active nuke zones are checked first, in the horizontal plane only; a hit returns
            // true without any record lookup.
            if (worldStateService.NukeZones.IsPointInActiveNukeRegion(regionId, rootObject.Position.ToVector2()))
            {
                return true;
            }

            // Otherwise the region list of the exterior cell under the object decides. A cell id
            // of 0, as in an interior, or a missing record gives false.
            uint cellId = esmDataService.GetExteriorCellId(rootObject.LocationId, rootObject.CurrentCell.X, rootObject.CurrentCell.Y);

            if (cellId != 0)
            {
                CELL cell = esmDataService.Get<CELL>(cellId);
                if (cell != null && cell.Regions.Contains(regionId)) { return true; }
            }

            return false;
        }

        /// <summary>
        /// void GetInAcousticSpace(AcousticSpace akAcousticSpace)
        /// </summary>
        [PexIndex(850)]
        public void GetInAcousticSpace(uint acousticSpaceId)
        {
        }
        /// <summary>
        /// bool IsPowerArmorOwner()
        /// </summary>
        [PexIndex(851)]
        public bool IsPowerArmorOwner()
        {
            // Gives false for every call.
            return false;
        }
        /// <summary>
        /// int GetCurrency(Form CurrencyType)
        /// </summary>
        [PexIndex(852)]
        public void GetCurrency(uint currencyId)
        {
        }
        /// <summary>
        /// bool HasLearnedRecipe(FormList basedOn = None)
        /// </summary>
        [PexIndex(853)]
        public bool HasLearnedRecipe(TesObject obj)
        {
            return false;
        }
        /// <summary>
        /// bool HasActiveMagicEffect(MagicEffect apEffect)
        /// </summary>
        [PexIndex(854)]
        public bool HasActiveMagicEffect(uint magicEffectId)
        {
            // Gives false for every effect id.
            return false;
        }
        /// <summary>
        /// bool HasBeenSearched()
        /// </summary>
        [PexIndex(855)]
        public bool HasBeenSearched()
        {
            return false;
        }
        /// <summary>
        /// int GetQuestRunningUnique(Quest questRef)
        /// </summary>
        [PexIndex(856)]
        public void GetQuestRunningUnique(uint questId)
        {
        }
        /// <summary>
        /// void GetNumTimesCompletedQuest(Quest questRef)
        /// </summary>
        [PexIndex(857)]
        public void GetNumTimesCompletedQuest(uint questId)
        {
        }
        /// <summary>
        /// void WorkshopOwnerHasPerk(Perk perkRef)
        /// </summary>
        [PexIndex(858)]
        public void WorkshopOwnerHasPerk(uint perkId)
        {
        }
        /// <summary>
        /// bool HasEntitlement(FormList apEntitlements)
        /// </summary>
        [PexIndex(859)]
        public bool HasEntitlement(uint entitlementId)
        {
            // Gives false for every entitlement id.
            return false;
        }
        [PexIndex(860)]
        public bool IsQuickplayer()
        {
            return false;
        }
        [PexIndex(861)]
        public bool IsVisitor()
        {
            return false;
        }
        [PexIndex(862)]
        public bool IsInWorkshop()
        {
            return false;
        }
        [PexIndex(863)]
        public bool IsInWorkshopOwned(TesObject obj)
        {
            return false;
        }
        [PexIndex(864)]
        public bool IsJunkItem()
        {
            return false;
        }
        /// <summary>
        /// bool IsInWeather(Weather weatherEffect)
        /// </summary>
        [PexIndex(865)]
        public bool IsInWeather(uint weatherId)
        {
            // The same comparison as GetIsCurrentWeather, which takes an extra region argument
            // that is also unread.
            var region = worldStateService.WeatherManager.RegionAt(rootObject.Position);
            return region != null && (uint)worldStateService.WeatherManager.CurrentWeather(region.Value) == weatherId;
        }
        [PexIndex(867)]
        public void GetQuickplayModeLoadingInto()
        {
        }
        /// <summary>
        /// bool IsInitiatingFastTravel()
        /// </summary>
        [PexIndex(868)]
        public bool IsInitiatingFastTravel()
        {
            // Gives false for every call.
            return false;
        }
        [PexIndex(869)]
        public void GetQuickplayKeywordLoadingInto(uint keywordId)
        {
        }
        /// <summary>
        /// int GetNumActiveEffectsWithKeyword(Keyword akKeyword)
        /// </summary>
        [PexIndex(870)]
        public void GetNumActiveEffectsWithKeyword(uint keywordId)
        {
        }
        /// <summary>
        /// int GetNumActiveSpellsWithKeyword(Keyword akKeyword)
        /// </summary>
        [PexIndex(871)]
        public void GetNumActiveSpellsWithKeyword(uint keywordId)
        {
        }
        /// <summary>
        /// void GatLastHitHealthDamageAmount()
        /// </summary>
        [PexIndex(872)]
        public void GatLastHitHealthDamageAmount()
        {
        }
        /// <summary>
        /// void GatLastHitTotalDamageAmount()
        /// </summary>
        [PexIndex(873)]
        public void GatLastHitTotalDamageAmount()
        {
        }
        /// <summary>
        /// void GatLastHitDamageSourceType()
        /// </summary>
        [PexIndex(874)]
        public void GatLastHitDamageSourceType()
        {
        }
        /// <summary>
        /// bool IsTrueForConditionForm(Form cndForm)
        /// </summary>
        [PexIndex(875)]
        public bool IsTrueForConditionForm(uint conditionuint)
        {
            // Gives false for every condition form.
            return false;
        }
        /// <summary>
        /// bool IsActiveQuest(Quest QuestToCheck)
        /// </summary>
        [PexIndex(876)]
        public bool IsActiveQuest(uint questId)
        {
            // Gives false for every quest id; IsQuestTracked and PlayerHasQuest read the private
            // quest list instead.
            return false;
        }
        /// <summary>
        /// bool IsFullHealth()
        /// </summary>
        [PexIndex(877)]
        public bool IsFullHealth()
        {
            // Non-actors give false.
            var actor = rootObject as Actor;
            if (actor == null) return false;

            var core = actor.GetComponent<ActorCoreSnapshotComponent>();
            // A missing core snapshot gives false. HP equal to or above base health counts as
            // full, so 100 of 100 and 120 of 100 both pass.
            return core != null && actor.GetCurrentHP() >= core.BaseHealth;
        }
        /// <summary>
        /// void CHAL_IsTargetWeaponMelee()
        /// </summary>
        [PexIndex(878)]
        public void CHAL_IsTargetWeaponMelee()
        {
        }
        /// <summary>
        /// void CHAL_IsTargetWeaponRanged()
        /// </summary>
        [PexIndex(879)]
        public void CHAL_IsTargetWeaponRanged()
        {
        }
        /// <summary>
        /// void CHAL_IsTargetWeaponThrown()
        /// </summary>
        [PexIndex(880)]
        public void CHAL_IsTargetWeaponThrown()
        {
        }
        /// <summary>
        /// void CHAL_GetTargetWeaponDamageType(Keyword akKeyword)
        /// </summary>
        [PexIndex(881)]
        public void CHAL_GetTargetWeaponDamageType(uint damageTypeId)
        {
        }
        /// <summary>
        /// bool CHAL_DoesTargetWeaponHaveKeyword(Keyword akKeyword)
        /// </summary>
        [PexIndex(882)]
        public void CHAL_DoesTargetWeaponHaveKeyword(uint keywordId)
        {
        }
        /// <summary>
        /// bool CHAL_IsTargetWorkshopRecipeInCategory(Keyword akKeyword)
        /// </summary>
        [PexIndex(884)]
        public void CHAL_IsTargetWorkshopRecipeInCategory(uint keywordId)
        {
        }
        /// <summary>
        /// float GetLastFallDamage()
        /// </summary>
        [PexIndex(885)]
        public void GetLastFallDamage()
        {
        }
        /// <summary>
        /// bool IsPlayerInCamp()
        /// </summary>
        [PexIndex(886)]
        public bool IsPlayerInCamp()
        {
            // Any root object is accepted, but only an actor with a nonzero CampId can be in a
            // camp.
            var player = rootObject as Actor;
            if (player != null && player.CampId != 0)
            {
                // The camp object may no longer exist in the ObjectManager; a null entry gives
                // false.
                var camp = worldStateService.ObjectManager[player.CampId];
                if (camp != null)
                {
                    // The build radius is drawn around the camp in the horizontal plane; height is
                    // dropped by ToVector2. Example: camp at (0,0) with radius 100 and actor at
                    // (30,40), 50 units away, lies inside.
                    Circle circle = new Circle(camp.Position.ToVector2(), worldStateService.WorkshopNetManager.CampBuildRadius);
                    return circle.PointWithinCircle(player.Position.ToVector2());
                }
            }
            return false;

        }
        [PexIndex(887)]
        public void GetLastHitLethal()
        {
        }
        [PexIndex(888)]
        public bool IsPlayerTeammate()
        {
            // Gives false for every actor, like IsPlayerCombatOpponent.
            return false;
        }
        [PexIndex(889)]
        public bool IsPlayerCombatOpponent()
        {
            return false;
        }
        /// <summary>
        /// bool HasPerkCardEquipped(PerkCard perkCard, int iSlotMask)
        /// </summary>
        [PexIndex(890)]
        public bool HasPerkCardEquipped(uint perkCardId, int value)
        {
            // Gives false for every perk card and slot mask.
            return false;
        }
        /// <summary>
        /// bool HasPerkCardFromListEquipped(FormList plPerkCards)
        /// </summary>
        [PexIndex(891)]
        public bool HasPerkCardFromListEquipped(uint formListId)
        {
            return false;
        }
        /// <summary>
        /// int GetLastCompletedCheckpointStage()
        /// </summary>
        [PexIndex(892)]
        public void GetLastCompletedCheckpointStage()
        {
        }
        /// <summary>
        /// bool IsPreviousMeleeAttackEvent(MeleeUtilityPerkAttackData apAttackData, LegendaryItem apLegendaryItemLink, int aiUseLimit)
        /// </summary>
        [PexIndex(893)]
        public bool IsPreviousMeleeAttackEvent(uint attackDataId, uint legendaryItemId, int value)
        {
            // Gives false for every argument set.
            return false;
        }
        /// <summary>
        /// bool HasCompletedCheckpointStage(int checkpointStage)
        /// </summary>
        [PexIndex(894)]
        public bool HasCompletedCheckpointStage(uint questStageId)
        {
            return false;
        }
        [PexIndex(895)]
        public void DoesRecipeContainObject(object obj)
        {
        }
        /// <summary>
        /// bool IsDailyCooldownExpired(ActorValue akActorValue)
        /// </summary>
        [PexIndex(896)]
        public bool IsDailyCooldownExpired(ActorValue obj)
        {
            // Gives false for every actor value.
            return false;
        }
        /// <summary>
        /// int GetRandomInt(int minValue, int maxValue)
        /// </summary>
        [PexIndex(897)]
        public uint GetRandomUInt(uint value1, uint value2)
        {
            // Both bounds pass through as int and the draw is cast back to uint; the bound
            // semantics are those of MersenneRandom.Random, shared with GetRandomPercent.
            return (uint)MersenneRandom.Random((int)value1, (int)value2);
        }
        /// <summary>
        /// WorldType GetWorldType()
        /// </summary>
        [PexIndex(898)]
        public WorldTypes GetWorldType()
        {
            // Returns the world type of the running world, the same value HasPerk uses to pick a
            // perk index.
            return worldStateService.WorldType;
        }

        /// <summary>
        /// bool IsEngagedInPvP()
        /// </summary>
        [PexIndex(899)]
        public bool IsEngagedInPvP()
        {
            // Requires an Actor with a player core snapshot; the answer is its PVPFlag.
            if ((rootObject as Actor).GetComponent<PlayerCoreSnapshotComponent>().PVPFlag)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// bool IsAggresive()
        /// </summary>
        [PexIndex(900)]
        public bool IsAggresive()
        {
            var actor = rootObject as Actor;
            // A missing AI gives false, but the root must be an Actor, since actor is dereferenced
            // first.
            return actor.AI != null && actor.AI.Aggression;
        }
        /// <summary>
        /// bool IsInWorkshopPublic()
        /// </summary>
        [PexIndex(901)]
        public bool IsInWorkshopPublic()
        {
            // Gives false for every call, like the camp ownership and team queries below.
            return false;
        }

        /// <summary>
        /// bool IsPlayerInCampOwned()
        /// </summary>
        [PexIndex(902)]
        public bool IsPlayerInCampOwned()
        {
            return false;
        }
        /// <summary>
        /// bool IsPlayerInCampTeam()
        /// </summary>
        [PexIndex(903)]
        public bool IsPlayerInCampTeam()
        {
            return false;
        }
        /// <summary>
        /// void CHAL_IsTargetWorkshopRecipe(ObjectReference akTarget)
        /// </summary>
        [PexIndex(904)]
        public void CHAL_IsTargetWorkshopRecipe(TesObject obj)
        {
        }
        /// <summary>
        /// bool DoesModApplyKeyword(Keyword akKeytosearch)
        /// </summary>
        [PexIndex(905)]
        public void DoesModApplyKeyword(uint keywordId)
        {
        }
        /// <summary>
        /// bool HasCompletedChallenge(int challengeId)
        /// </summary>
        [PexIndex(906)]
        public bool HasCompletedChallenge(uint challengeId)
        {
            // Gives false for every challenge id.
            return false;
        }
        [PexIndex(907)]
        public void GetNumElementsInRefCollection(uint aliasId)
        {
        }
        /// <summary>
        /// bool IsTeamLeader()
        /// </summary>
        [PexIndex(908)]
        public bool IsTeamLeader()
        {
            // Gives false for every call.
            return false;
        }
        [PexIndex(909)]
        public void ActorPackageHasRandomConversationsFlagOn()
        {
        }
        /// <summary>
        /// bool IsInInstancedLocation()
        /// </summary>
        [PexIndex(910)]
        public bool IsInInstancedLocation()
        {
            // Gives false for every call.
            return false;
        }
        [PexIndex(911)]
        public bool IsInstanceOwner(object obj)
        {
            // Gives false for every argument.
            return false;
        }
        /// <summary>
        /// bool IsQuestTracked(Quest questRef)
        /// </summary>
        [PexIndex(914)]
        public bool IsQuestTracked(uint questId)
        {
            // Requires an Actor carrying a PlayerPrivateQuestComponent, since neither is
            // null-checked.
            var quest = (rootObject as Actor).GetComponent< PlayerPrivateQuestComponent>();
            var getIndex = worldStateService.DataService.GetIndexByFormID(questId);
            // Unlike PlayerHasQuest, the entry must also be Active. An unknown quest id yields
            // index 0 and can only match an entry stored with index 0.
            return quest.PrivateQuests.Any(item => (uint)item.QuestIndex == getIndex && item.Active);
        }
        /// <summary>
        /// bool IsPlayerFO1Member()
        /// </summary>
        [PexIndex(915)]
        public bool IsPlayerFO1Member()
        {
            // Gives false for every call.
            return false;
        }
        /// <summary>
        /// bool IsServerOverEWSActorBudget()
        /// </summary>
        [PexIndex(916)]
        public bool IsServerOverEWSActorBudget()
        {
            return false;
        }
        [PexIndex(917)]
        public void GetStageDonePlayerInstance(uint questId, uint questStageId)
        {
        }
        /// <summary>
        /// bool IsAuthoritativeOverMovement()
        /// </summary>
        [PexIndex(918)]
        public bool IsAuthoritativeOverMovement()
        {
            // Gives false for every call.
            return false;
        }
        /// <summary>
        /// bool IsWeaponMinChargeTimeElapsed()
        /// </summary>
        [PexIndex(919)]
        public bool IsWeaponMinChargeTimeElapsed()
        {
            return false;
        }
        /// <summary>
        /// bool IsOccupiedFurnitureRef(ObjectReference akRef)
        /// </summary>
        [PexIndex(920)]
        public bool IsOccupiedFurnitureRef(TesObject obj)
        {
            // Gives false for every reference, like IsOccupiedFurnitureObj.
            return false;
        }
        /// <summary>
        /// bool IsOccupiedFurnitureObj(FormType formType)
        /// </summary>
        [PexIndex(921)]
        public bool IsOccupiedFurnitureObj(uint furnitureId)
        {
            return false;
        }
        [PexIndex(922)]
        public void GetTeammateBondScore()
        {
        }
        /// <summary>
        /// void GetTeamType()
        /// </summary>
        [PexIndex(923)]
        public void GetTeamType()
        {
        }
        /// <summary>
        /// int NumPlayersInSameInterior()
        /// </summary>
        [PexIndex(924)]
        public uint GetNumPlayersInSameInterior()
        {
            // Requires an Actor. Only LocationId is compared, so a shared exterior location id
            // counts the same as a shared interior.
            uint locationId = (rootObject as Actor).LocationId;
            uint result = 0;
            // Each peer is counted through its ActiveActor. If the root actor is itself a peer's
            // active actor, it is included in the result.
            foreach (var item in worldStateService.ActorManager.GetPeers())
            {
                if (item.ActiveActor.LocationId == locationId)
                {
                    result++;
                }
            }
            return result;
        }
        [PexIndex(925)]
        public void GetQuestFormType()
        {
        }
        /// <summary>
        /// void GetPlayerSeasonRank()
        /// </summary>
        [PexIndex(926)]
        public void GetPlayerSeasonRank()
        {
        }
        /// <summary>
        /// bool IsInAirOrFloating()
        /// </summary>
        [PexIndex(5000)]
        public bool IsInAirOrFloating()
        {
            // Reads MovementState from the remote motion component, which must be present on the
            // object.
            var state = rootObject.GetComponent<RemoteServerActorMotionComponent>().MotionComponent.MovementState;
            // Both InAir and Floating count.
            if (state == MovementState.InAir ||
                state == MovementState.Floating)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// bool GetIsForm()
        /// </summary>
        [PexIndex(5001)]
        public bool GetIsForm()
        {
            // Gives false for every call.
            return false;
        }
        /// <summary>
        /// bool GetIsInDailyOps()
        /// </summary>
        [PexIndex(5002)]
        public bool GetIsInDailyOps()
        {
            // Gives false for every call.
            return false;
        }
        [PexIndex(5003)]
        public void GetRadsHealthPercentage()
        {
        }
        /// <summary>
        /// bool PlayerHasQuest(Quest questRef)
        /// </summary>
        [PexIndex(5004)]
        public bool PlayerHasQuest(uint questId)
        {
            // Requires an Actor carrying a PlayerPrivateQuestComponent.
            var quest = (rootObject as Actor).GetComponent<PlayerPrivateQuestComponent>();
            var getIndex = worldStateService.DataService.GetIndexByFormID(questId);
            // Any private quest entry with the matching index counts, active or not.
            return quest.PrivateQuests.Any(item => (uint)item.QuestIndex == getIndex);
        }
        [PexIndex(5005)]
        public bool IsBackpackVisible()
        {
            // Gives false for every call.
            return false;
        }
        [PexIndex(6000)]
        public float GetSecondsSinceLastAttack()
        {
            // A non-actor root or a LastHitTime of 0, meaning no hit recorded, gives
            // float.MaxValue, so a less-than-N-seconds test fails.
            var actor = rootObject as Actor;
            if (actor == null || actor.LastHitTime == 0)
                return float.MaxValue;

            // The difference is in the same units as Timestamp and is divided by 1000. Example:
            // Timestamp 125000 and LastHitTime 120000 give 5.0.
            return (rootObject.worldState.Timestamp - actor.LastHitTime) / 1000.0f;
        }
        /// <summary>
        /// bool IsDailyContentAvailable(string Param1)
        /// </summary>
        [PexIndex(8000)]
        public bool IsDailyContentAvailable(uint Param1)
        {
            // Gives false for every content id.
            return false;
        }
        /// <summary>
        /// void StartDailyContent(string Param1)
        /// </summary>
        [PexIndex(8001)]
        public void StartDailyContent(uint Param1)
        {
        }
        /// <summary>
        /// int GetRemainingQuestTimeSeconds()
        /// </summary>
        [PexIndex(8002)]
        public void GetRemainingQuestTimeSeconds()
        {
        }
        [PexIndex(9000)]
        public void RemoveAchievement(int value)
        {
        }
        /// <summary>
        /// bool IsPlayerInShelterOwned()
        /// </summary>
        [PexIndex(9001)]
        public bool IsPlayerInShelterOwned()
        {
            // Gives false for every call, like the other shelter queries.
            return false;
        }
        /// <summary>
        /// bool IsPlayerInShelter()
        /// </summary>
        [PexIndex(9002)]
        public bool IsPlayerInShelter()
        {
            return false;
        }
        /// <summary>
        /// bool IsInShelterLocation()
        /// </summary>
        [PexIndex(9003)]
        public bool IsInShelterLocation()
        {
            return false;
        }
        /// <summary>
        /// void StopAllPublicEvents()
        /// </summary>
        [PexIndex(9004)]
        public void StopAllPublicEvents()
        {
        }
        /// <summary>
        /// bool IsFalloutWorlds()
        /// </summary>
        [PexIndex(9005)]
        public bool IsFalloutWorlds()
        {
            // Gives false for every call.
            return false;
        }
        /// <summary>
        /// bool IsChallengeTypeDaily()
        /// </summary>
        [PexIndex(10000)]
        public bool IsChallengeTypeDaily()
        {
            // Gives false for every call, like the weekly and lifetime challenge queries.
            return false;
        }
        /// <summary>
        /// bool IsChallengeTypeWeekly()
        /// </summary>
        [PexIndex(10001)]
        public bool IsChallengeTypeWeekly()
        {
            return false;
        }
        /// <summary>
        /// bool IsChallengeTypeLifetime()
        /// </summary>
        [PexIndex(10002)]
        public bool IsChallengeTypeLifetime()
        {
            return false;
        }

        [PexIndex(10003)]
        public bool IsStealthed()
        {
            // Sneaking alone is enough, and it is read before the actor check, so the behavior
            // component must exist on any object passed here.
            if (IsSneaking())
            {
                return true;
            }
            else if (rootObject is Actor actor)
            {
                // When not sneaking, an actor is stealthed if any active effect comes from the
                // stealth spell; non-actors give false.
                return actor.ActiveActorEffects.Values.Any(effect =>
                {
                    var snapshot = effect.Snapshot;
                    // Effects without a snapshot cannot be traced to a spell and are skipped.
                    if (snapshot == null)
                        return false;

                    // Only the effect's source spell is compared; other invisibility sources do
                    // not count.
                    return snapshot.SourceSpellID == StealthBoySpellFormID;
                });
            }

            return false;
        }


        [PexIndex(10004)]
        public bool HasExpeditionInProgress()
        {
            // Gives false for every call, like IsExpeditionInProgress.
            return false;
        }
        [PexIndex(10005)]
        public bool IsExpeditionInProgress(uint questId)
        {
            return false;
        }
        [PexIndex(10006)]
        public void AbandonExpedition()
        {
        }
        [PexIndex(10007)]
        public void StartExpedition(uint questId)
        {
        }
        [PexIndex(10008)]
        public void GetExpeditionsInstanceNumOptbjectivesCompleted()
        {
        }
        [PexIndex(10009)]
        public void ResetExpedition(uint questId)
        {
        }
        [PexIndex(10010)]
        public void StartNewExpedition(uint questId)
        {
        }
        [PexIndex(10011)]
        public void ResumeExpedition(uint questId)
        {
        }
        [PexIndex(10012)]
        public void JoinExpedition()
        {
        }
        /// <summary>
        /// bool IsFOWPersonalEWSEnabled()
        /// </summary>
        [PexIndex(12000)]
        public bool IsFOWPersonalEWSEnabled()
        {
            // Gives false for every call.
            return false;
        }


        /// <summary>
        /// The method lookup happens once, when this is called. It scans for a PexIndex equal to
        /// function and captures the first match. If nothing matches, method stays null and no
        /// error appears until the returned delegate runs, where method.GetParameters() throws
        /// NullReferenceException.
        /// </summary>
        public Func<object[], object> GetFunctionByID(int function)
        {
            // GetMethods() returns public methods only, including those inherited from object,
            // which carry no PexIndex and are dropped by the filter. Private helpers such as
            // WrapAngle and CurrentWeatherName can never be reached by index.
            var method = typeof(PapyrusVMNode)
                .GetMethods()
                .Where(m => m.GetCustomAttribute<PexIndex>() != null)
                .FirstOrDefault(m =>
                {
                    // The attribute is read again for its Index; the null check repeats the Where
                    // filter and only matters if that filter changes.
                    var attr = m.GetCustomAttribute<PexIndex>();
                    return attr != null && attr.Index == function;
                });

            // The delegate captures this node and the resolved method, so every call queries this
            // node's rootObject. The caller supplies arguments as an object array in parameter
            // order.
            return (args) =>
            {
                // Parameter metadata is read again on every invocation, not once per lookup.
                var paramCount = method.GetParameters().Length;

                // Surplus arguments are dropped from the end. Example: a query with one parameter
                // called with three arguments uses only the first.
                if (args.Length > paramCount)
                {
                    args = args.Take(paramCount).ToArray();
                }

                // Only too few arguments can reach this, since longer arrays were cut above.
                // GetPos, for instance, needs all three axis flags and throws here when given two.
                if (args.Length != paramCount)
                {
                    throw new ArgumentException("Number of arguments does not match the method signature.");
                }

                // Instance methods are invoked on this node; static query methods would ignore the
                // target.
                var target = this;
                var convertedArgs = args.Select((arg, index) =>
                {
                    // An argument that already fits the parameter (an Actor for a TesObject) is
                    // passed as it is, and an integer fills an enum parameter by its value.
                    // Convert.ChangeType converts the rest between primitive types, so an int can
                    // fill a uint or float parameter. Null is accepted only for reference-type
                    // parameters; for value types it throws InvalidCastException.
                    var type = method.GetParameters()[index].ParameterType;
                    return type.IsInstanceOfType(arg) ? arg : type.IsEnum && arg != null ? Enum.ToObject(type, arg) : Convert.ChangeType(arg, type);
                }).ToArray();

                // MethodInfo.Invoke returns the boxed result, or null for void queries. An
                // exception thrown inside a query reaches the caller wrapped in
                // TargetInvocationException.
                return method.Invoke(target, convertedArgs);
            };
        }
    }
}
