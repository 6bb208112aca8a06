/*
 * Runs match-world actions that spawn and track objects, drop an eliminated player's loot, and
 * answer client requests. Briefcases and bobbleheads are stored in State.Pickups, and crates
 * (supply and death) in State.SupplyCrates, both keyed by entity id. Death crates are also
 * recorded in State.DeathCrates so each actor's loot is dropped once. Laser-grid collision is set
 * per client from actor values read out of each grid's script properties. Test hooks apply
 * effects, end the round or move the match clock. A per-tick method retargets the
 * State.ExtraCrispy actor, and kiosk sites are cached between scans.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Channels;
using Newtonsoft.Json;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.World.Babylon;

public partial class BabylonMatch
{
	public void BriefcaseNukeTargetingDone(AccountSession session, OnBabylonTargetingMapDoneMsg msg)
	{
		// The map point becomes a world position around the circle centre. If the coordinate
		// cannot be mapped, X or Y may be non-finite; the short-circuit then skips
		// TryLaunchBriefcase entirely.
		var impact = PosFromMapCoord(msg.DesiredMovePt, State.WorldCircle.Center, 0f, 55250);
		var launched = float.IsFinite(impact.X) && float.IsFinite(impact.Y)
			&& TryLaunchBriefcase(session.ActiveActor, impact.ToVector2(), msg.DesiredMovePt);
		// The reply byte is 0 when the launch went ahead and 1 otherwise, including when the
		// coordinates were non-finite.
		worldState.QueueService.Queue(session, MessageTransformer.New<OnBabylonNukeConfirmationMsg>(item => item.NukeRequestLaunchResult = (byte)(launched ? 0 : 1)), null);
	}
	private void SpawnACrate(WorldSpaceModel placement, uint baseId)
	{
		// Placements outside the Appalachia worldspace are ignored, so crates only exist in the
		// arena world.
		if (placement.locationId != WorldStateService.Appalachia)
		{
			return;
		}
		var objectManager = worldState.ObjectManager;
		var item = objectManager.TrackObject(placement.FormID, worldState.DataService.GetResourceIDByFormID(placement.FormID), baseId, hasLocation: false, default, default, 0u, WorldSpaceSignature.ACTI, placement.Scale, false, false, 0L, true);
		// TrackObject can return null; no crate is then registered.
		if (item is null)
		{
			return;
		}
		item.ReferenceFormID = baseId;
		item.FormType = WorldSpaceSignature.ACTI;
		item.Disabled = false;
		item.CanActivate = true;
		// A placement scale of zero or less falls back to 1 so the crate never spawns invisibly
		// small.
		objectManager.SetREFRCore(item, baseId, 1, placement.Scale > 0f ? placement.Scale : 1f, false, false, false, false, false, false, false, false, false, false, 0u, 0u, 0u, uint.MaxValue, LockLevel.Default, 0f, 0f, uint.MaxValue, 0L, 0, false, false, default(System.UInt128));
		// Placement rotation is stored in degrees and converted to radians here, e.g. 90° × π/180
		// ≈ 1.571.
		item.SetPosition(placement.GetPosition(), placement.GetRotation() * (MathF.PI / 180f), placement.locationId);
		objectManager.IndexIfContainer(item);
		item.EnableComponent<ScriptObjectSnapshotComponent>();
		// Registering by entity id lets the rest of the match find the crate; a second spawn with
		// the same id overwrites the entry.
		State.SupplyCrates[item.EntityId] = item;
		Logging.Write(LogLevel.INFO, "Spawned NW supply crate {0:X8}: base {1:X8}, position {2}, worldspace {3:X8}, transform {4}", item.EntityId, baseId, item.Position, item.LocationId, item.HasTransform);
	}
	internal static EliminationLoot ClassifyEliminationLoot(Actor actor, InventoryItemNetworkData item)
	{
		// Checks run in order, so a briefcase is always dropped into the world even if it is
		// equipped.
		if (item.ItemFormID == Briefcase)
		{
			return EliminationLoot.WorldBriefcase;
		}
		// The unarmed weapon, two fixed form ids and any equipped item whose raw ESM node tag is
		// ARMO stay on the body. A missing ESM node yields a null tag and falls through to
		// Container.
		if (item.ItemFormID == actor.UnarmedWeapon || item.ItemFormID == 138043u || item.ItemFormID == 3265295u || (item.IsEquipped && actor.worldState.ESM.GetRawNode(item.ItemFormID)?.Tag == "ARMO"))
		{
			return EliminationLoot.Keep;
		}
		return EliminationLoot.Container;
	}
	private void DropEliminatedPlayerLoot(Actor actor)
	{
		BabylonState s = State;
		// Loot only drops for a session-bound actor already sent to the arena, in Appalachia,
		// during a started round of a match world.
		if (!s.roundstarted || !actor.IsSessionBound || !actor.BabylonSentToArena || actor.LocationId != WorldStateService.Appalachia || worldState.WorldType != WorldTypes.BabylonMatch)
		{
			return;
		}
		// The lock serialises drops per match, so two concurrent eliminations of the same actor
		// cannot both create a crate.
		lock (s.DeathCrates)
		{
			// A finished entry makes the drop idempotent. An unfinished one keeps its crate id, so
			// a retry reuses the existing crate instead of spawning another.
			if (s.DeathCrates.TryGetValue(actor.EntityId, out var existing) && existing.done)
			{
				return;
			}
			// With no entry, TryGetValue leaves the default tuple, so crateId is 0 and a new crate
			// is made below.
			uint crateId = existing.crateFormId;
			var inv = worldState.Inventories;
			if (crateId == 0)
			{
				crateId = worldState.GetPoolId(PoolTypes.ENTITY);
				inv.CreateContainer(crateId);
				// The crate spawns 48 units along +X from the body; briefcases go to −X so the two
				// do not overlap.
				var crateSpawn = actor.Position + new Vector3(48f, 0f, 0f);
				worldState.ObjectManager.CreateAndSpawnObject(crateId, 4142653u, 4142653u, 1f, Vector3.Zero, crateSpawn, actor.LocationId, 1, 0u, 0u, false, false, 0u, false, 0u, 0u, false, 0u, 0u, false, false, 500f, false, false, LockLevel.Default, false, false, false, default(System.UInt128), WorldSpaceSignature.ACTI);
				// The entry is stored unfinished first, so an interrupted transfer is resumed into
				// the same crate on the next call.
				s.DeathCrates[actor.EntityId] = (crateId, false);
			}
			foreach (InventoryItemNetworkData row in actor.Inventory.GetAllItems())
			{
				EliminationLoot kind = ClassifyEliminationLoot(actor, row);
				if (kind == EliminationLoot.Keep)
				{
					continue;
				}
				if (kind == EliminationLoot.WorldBriefcase)
				{
					// Each unit becomes its own world object. For a row of Count 3, briefcases
					// spawn at Y offsets 0, 16 and 32, all 48 units to −X. The count is read once
					// before the loop.
					for (uint i = 0, count = row.Count; i < count; i++)
					{
						Vector3 pos = actor.Position + new Vector3(-48f, 16f * i, 0f);
						TesObject spawned = worldState.ObjectManager.CreateAndSpawnObject(worldState.GetPoolId(PoolTypes.ENTITY), Briefcase, Briefcase, 1f, Vector3.Zero, pos, actor.LocationId, 1, 0u, 0u, false, false, 0u, false, 0u, 0u, false, 0u, 0u, false, false, 500f, false, false, LockLevel.Default, false, false, false, default(System.UInt128), WorldSpaceSignature.MISC);
						if (row.Count == 1)
						{
							inv.Remove(actor.EntityId, row.SerializeID);
						}
						else
						{
							inv.RemoveSome(actor.EntityId, row.SerializeID, 1u);
						}
						// Dropped briefcases join Pickups so they can be picked up like placed
						// ones.
						s.Pickups[spawned.EntityId] = spawned;
					}
					continue;
				}
				// Everything not kept or dropped moves in one transfer of the whole stack into the
				// death crate.
				inv.TransferItem(actor.EntityId, crateId, row.SerializeID, row.Count, out _, true, row.ItemFormID, true);
			}
			// Marking done and registering the crate as a supply crate makes it lootable through
			// the same path as placed crates.
			s.DeathCrates[actor.EntityId] = (crateId, true);
			s.SupplyCrates[crateId] = worldState.ObjectManager[crateId];
		}
	}
	private TesObject SpawnPlacedPickup(WorldSpaceModel placement, uint baseId, WorldSpaceSignature signature, string name, bool collectible = false)
	{
		var objectManager = worldState.ObjectManager;
		uint entityId = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);
		// The collectible flag is passed to several spawn parameters at once, so collectible
		// pickups differ from plain ones in more than one setting.
		TesObject item = objectManager.CreateAndSpawnObject(entityId, baseId, baseId, placement.Scale, placement.GetRotation(), placement.GetPosition(), placement.locationId, 1, 0u, 0u, false, false, 0u, collectible, 0u, 0u, collectible, 7u, 0u, false, false, 500f, false, false, LockLevel.Default, false, false, false, default(System.UInt128), signature, null, null, default(FormIDRemapper.FormIndexLists.Quests), true, false, 0f, true, 0f, false, 0, false, false, false, false, false, 1f, collectible, 9u);
		item.CanActivate = true;
		// Pickups are keyed by entity id; the returned object lets callers such as the bobblehead
		// spawner add more fields.
		State.Pickups[item.EntityId] = item;
		Logging.Write(LogLevel.INFO, "Spawned NW {0} at marker {1:X8}: entity {2:X8}, base {3:X8}, position {4}, worldspace {5:X8}", name, placement.FormID, item.EntityId, item.ReferenceFormID, item.Position, item.LocationId);
		return item;
	}
	public void SpawnPowerArmor(uint frameid, uint resourceid)
	{
		// A null world, or a zero frame or resource id, spawns nothing.
		if (worldState == null || frameid == 0 || resourceid == 0)
		{
			return;
		}
		// Frames already consumed in this world are not spawned again.
		if (worldState.PowerArmor.IsConsumedWorldFrame(frameid))
		{
			return;
		}
		var marker = worldState.DataService.Get<REFR>(frameid);
		var objectManager = worldState.ObjectManager;
		// The scale comes from the placed REFR when it has a positive scale; otherwise it defaults
		// to 1.
		var item = objectManager.TrackObject(frameid, resourceid, 5463143, hasLocation: false, default, default, 0u, WorldSpaceSignature.PWAN, marker != null && marker.Scale > 0f ? marker.Scale : 1f);
		if (item == null)
		{
			return;
		}
		if (marker != null)
		{
			// Without a REFR the object keeps whatever position TrackObject gave it.
			item.Position = marker.Position.ToVector3();
			item.Rotation = marker.Rotation.ToVector3();
		}
		// The location is forced to the match location, whatever the REFR says.
		item.LocationId = BabylonConstants.BabylonLocation;
		item.IsQuestItem = true;
		worldState.PowerArmor.PrepareWorldFrame(item, 0);
	}
	public void RemovePowerArmorFrameFromWorld(uint powerarmorid, Actor actor)
	{
		// Ownership extra data naming the actor is written before the frame is removed, so the
		// actor holds the claim once the world object is gone.
		actor.UpdateComponent<ExtraPowerArmorOwnership_SnapshotComponent>(delegate (ExtraPowerArmorOwnership_SnapshotComponent item)
		{
			item.ExtraExists = true;
			item.Data = new ExtraDataPowerArmorOwnership
			{
				ExtraDataType = ExtraData.ExtPowerArmorOwnership,
				mBeaconId = 1,
				mOwnerEntityId = actor.EntityId
			};
		});
		worldState.ObjectManager.RemoveObject(powerarmorid, worldState.DataService.GetResourceIDByFormID(powerarmorid), 5463143u);
	}
	private void SpawnABobblehead(WorldSpaceModel placement)
	{
		// The same index selects the base form and every effect value below, so all the bobblehead
		// lists must stay in the same order and length.
		int bobblepicker = MersenneRandom.Random(0, BabylonConstants.bobbleheads.Count);
		TesObject bobble = SpawnPlacedPickup(placement, BabylonConstants.bobbleheads[bobblepicker], WorldSpaceSignature.MISC, "bobblehead", collectible: true);
		bobble.MGEFId = BabylonConstants.bobbleheadmgefvalues[bobblepicker];
		bobble.SpellDuration = BabylonConstants.bobbleheaddurationvalues[bobblepicker];
		bobble.SpellMagnitude = BabylonConstants.bobbleheadmagvalues[bobblepicker];
		bobble.DisplayMessage = BabylonConstants.bobbleheadmsgvalues[bobblepicker];
		bobble.SpellID = BabylonConstants.bobbleheadalchvalues[bobblepicker];
	}
	public void RequestSetBabylonTutorialViewed(AccountSession session, RequestSetBabylonTutorialViewedMsg msg)
	{
		Logging.Write(LogLevel.INFO, "Request received to set babylon tutorial viewed");
	}
	public void RefreshVault51Access(AccountSession session)
	{
		var actor = session?.ActiveActor;
		// Only player actors inside the match location get per-client grid state.
		if (actor == null || actor.IsAI || actor.LocationId != BabylonConstants.BabylonLocation)
		{
			return;
		}
		Vault51Access.LabelClearanceRefs(worldState);
		foreach (uint marker in BabylonConstants.collisionmarkers)
		{
			// Declared inside the loop, so each queued delegate captures its own marker's result.
			bool allowed;
			REFR refr = worldState.DataService.Get<REFR>(marker);
			if (refr != null)
			{
				// The grid is registered with the client whenever its REFR exists, even if it has
				// no matching script.
				worldState.ObjectManager.RegisterClientOwnedVault51Grid(refr, actor.LocationId);
			}
			// Markers without a LaserGridScript send no collision message and keep their current
			// collision.
			VMAD.ScriptStruct script = refr?.Virtualmachineadapter?.Scripts?.FirstOrDefault((VMAD.ScriptStruct row) => row.Scriptname == "LaserGridScript");
			if (script != null)
			{
				// A missing property reads as 0. A zero actor-value id makes allowed false, so the
				// grid stays solid.
				uint requiredAvEditorId = script.Properties.FirstOrDefault((VMAD.VmadPropertyStruct p) => p.Propertyname == "RequiredActorValue")?.Data?.ObjectData?.FormID ?? 0;
				int @required = script.Properties.FirstOrDefault((VMAD.VmadPropertyStruct p) => p.Propertyname == "RequiredActorValueValue")?.Data?.Int32Data ?? 0;
				// For example, a required value of 3 and a display value of 3 disables collision;
				// 2 keeps it.
				allowed = requiredAvEditorId != 0 && actor.TryGetDisplayValue(requiredAvEditorId, out float value) && MeetsVault51Requirement(value, @required);
				worldState.QueueService.Queue(session, MessageTransformer.New<ClientSpecificCollisionChangeMsg>(delegate (ClientSpecificCollisionChangeMsg item)
				{
					item.DisableCollision = allowed;
					item.EntityID = marker;
				}), null);
			}
		}
	}
	internal static bool MeetsVault51Requirement(float value, int required)
	{
		// The comparison is inclusive: meeting the threshold exactly counts as allowed.
		return value >= required;
	}
	public void ApplyFrogLegsTest(AccountSession session)
	{
		worldState.ActiveEffect(2847629u, 4259883u, session.ActiveActor.EntityId, session.ActiveActor.EntityId, 0u, uint.MaxValue, CastingSource.Other, false, false, 0u, conditionstrue: true, 0u, 3f);
		worldState.AddInstantEffect(session.ActiveActor, session.ActiveActor.EntityId, 4259883u, castingSource: CastingSource.Other);
		worldState.AddInstantEffect(session.ActiveActor, session.ActiveActor.EntityId, 4122025u, castingSource: CastingSource.Other);
		// Only the actor-value write is guarded; an exception there is logged at INFO and not
		// rethrown, while the effect calls above are unguarded.
		try
		{
			session.ActiveActor.SetActorValue(5266386u, 0f, false, 0f, 0f, 0f, 3);
		}
		catch (Exception ex)
		{
			Logging.Write(LogLevel.INFO, "Frog Legs Error: {0}", ex);
		}
	}
	private void ApplyPerkCardEffects(AccountSession session)
	{
		worldState.AddInstantEffect(session.ActiveActor, session.ActiveActor.EntityId, 4122025u, castingSource: CastingSource.Other);
		worldState.ActiveEffect(3328825u, 4726748u, session.ActiveActor.EntityId, session.ActiveActor.EntityId, 0u, uint.MaxValue, CastingSource.Other);
		worldState.ActiveEffect(3328814u, 4726748u, session.ActiveActor.EntityId, session.ActiveActor.EntityId, 0u, uint.MaxValue, CastingSource.Other, false, false, 0u, conditionstrue: true, 0u, 10f);
		worldState.AddInstantEffect(session.ActiveActor, session.ActiveActor.EntityId, 4692862u, castingSource: CastingSource.Other);
		worldState.AddInstantEffect(session.ActiveActor, session.ActiveActor.EntityId, 4692851u, castingSource: CastingSource.Other);
	}
	public void ApplyBriefcaseDetectorTest(AccountSession session)
	{
		worldState.AddInstantEffect(session.ActiveActor, session.ActiveActor.EntityId, 4522149u, castingSource: CastingSource.Other);
		worldState.ActiveEffect(4650123u, 4522149u, session.ActiveActor.EntityId, session.ActiveActor.EntityId, 0u, uint.MaxValue, CastingSource.Other, false, false, 0u, conditionstrue: true, 0u, 102f);
		session.ActiveActor.SetActorValue(4650121u, 1f);
	}
	public void ApplyStealth(Actor actor)
	{
		worldState.ActiveEffect(1059696u, 4054836u, actor.EntityId, actor.EntityId, 0u, uint.MaxValue, CastingSource.Other, false, false, 0u, conditionstrue: true, 20u, 99f);
		worldState.ActiveEffect(1076819u, 4054836u, actor.EntityId, actor.EntityId, 0u, uint.MaxValue, CastingSource.Other, false, false, 1u, conditionstrue: true, 20u, 0f);
		Logging.Write(LogLevel.INFO, "Applied stealth spell");
	}
	public void HalloweenDecorations()
	{
		worldState.Holidays.SpawnHalloween();
	}
	public void Christmas(AccountSession session)
	{
		worldState.ObjectManager.TrackObject(3760268101u, 76100815u, 935440u, hasLocation: true, default, default, BabylonConstants.BabylonLocation, WorldSpaceSignature.SCOL, 1f, false, false, 0L, true);
	}
	public void EndRoundTest(AccountSession session, uint reason)
	{
		Actor actor = session.ActiveActor;
		// Staging moves to a fixed stage stamped with the current timestamp before the end reason
		// is sent.
		worldState.BabylonManager.UpdateStaging(7u, worldState.Timestamp, true);
		// Reason 2 also sends a team-loss message before the end reason.
		if (reason == 2)
		{
			worldState.QueueService.Queue(actor.Session, MessageTransformer.New<BabylonTeamLossMsg>());
		}
		SendEndReason(session, reason, 0uL);
	}
	public void ForceClockTo(int seconds)
	{
		Logging.Write(LogLevel.INFO, "Setting NW timer to {0} seconds", seconds);
		// The timer is replaced, not adjusted; e.g. 90 becomes 90000 ms.
		State.timer = TimeSpan.FromMilliseconds(seconds * 1000);
	}
	public void ExtendClockBy(int seconds)
	{
		Logging.Write(LogLevel.INFO, "Extending NW timer by {0} seconds (was {1})", seconds, State.timer);
		// Negative seconds shorten the remaining time.
		State.timer += TimeSpan.FromSeconds(seconds);
	}
	internal void TickExtraCrispy(float deltaSeconds)
	{
		Actor extraCrispy = State.ExtraCrispy;
		if (extraCrispy == null)
		{
			return;
		}
		// The reference is dropped for good once the round ends, a shutdown is scheduled, the
		// actor dies or is flagged, or it has no combat AI.
		if (!State.roundstarted || State.ShutdownTime != uint.MaxValue || extraCrispy.IsDead || extraCrispy.FlaggedForRemoval || extraCrispy.AI?.Combat == null)
		{
			State.ExtraCrispy = null;
			return;
		}
		State.ExtraCrispySeconds += deltaSeconds;
		// Retargeting runs at most once per second of accumulated delta. The counter resets to 0,
		// so 0.6 + 0.6 = 1.2 triggers once and the extra 0.2 is discarded.
		if (State.ExtraCrispySeconds < 1.0)
		{
			return;
		}
		State.ExtraCrispySeconds = 0.0;
		var contestants = SurvivingActors().Where((Actor actor) => actor != null && !actor.IsDead && !actor.Disabled && !actor.IsInBabylonDead && !actor.FlaggedForRemoval && actor.LocationId == WorldStateService.Appalachia).ToList();
		Actor current = extraCrispy.AI.Combat.Target;
		// A current target that is still a living arena contestant is kept, so the hunt does not
		// switch on every check.
		if (current != null && contestants.Contains(current))
		{
			return;
		}
		// Squared distance picks the nearest contestant without square roots; ties keep the order
		// from SurvivingActors.
		var target = contestants.OrderBy((Actor actor) => Vector3.DistanceSquared(actor.Position, extraCrispy.Position)).FirstOrDefault();
		if (target == null)
		{
			return;
		}
		Logging.Write(LogLevel.INFO, "Extra Crispy {0} hunting contestant {1} at {2} (was {3})", extraCrispy.EntityId.ToHex(), target.EntityId.ToHex(), target.Position, current?.EntityId.ToHex() ?? "none");
		extraCrispy.AI.SetCombatTarget(target);
		// Combat music is applied to the newly chosen target.
		worldState.MusicManager.ApplyMusicOnPlayer(target, MusicTypes.CombatMissileSilo);
	}
	internal BabylonMatch.LobbyKioskSite[] LobbyKiosks()
	{
		// A non-empty cache is returned without rescanning.
		if (lobbyKiosks is { Length: > 0 })
		{
			return lobbyKiosks;
		}
		uint now = worldState.Timestamp;
		// An empty cache is kept until SpectateEliminationHoldMs has passed since the last scan,
		// which limits how often an empty result is rescanned. The subtraction is unsigned, so it
		// stays correct across timestamp wrap.
		if (lobbyKiosks is not null && now - lobbyKioskScanTime < SpectateEliminationHoldMs)
		{
			return lobbyKiosks;
		}
		lobbyKioskScanTime = now;
		ESMDataService data = worldState.DataService;
		var found = data.QuerySpecificObjectsByCell(BabylonConstants.BabylonLocation, LobbyKioskBaseForm).ToList();
		// If the cell query finds nothing, a form query is tried, filtered by cell id or location
		// id.
		if (found.Count == 0)
		{
			found = data.QueryByRefrId(LobbyKioskBaseForm).Where((m) => m.CellId == BabylonConstants.BabylonLocation || m.locationId == BabylonConstants.BabylonLocation).ToList();
		}
		lobbyKiosks = found.Select((m) => BuildLobbyKioskSite(m.FormID, m.GetPosition())).ToArray();
		// An empty result is logged as a warning and cached, so the next rescan waits for the
		// interval above.
		Logging.Write(lobbyKiosks.Length == 0 ? LogLevel.WARN : LogLevel.INFO, "NW lobby: {0} Atomic Shop kiosk(s) for bots{1}", lobbyKiosks.Length, string.Concat(lobbyKiosks.Select((k) => $" [{k.RefId:X8} at {k.Position}, {k.Slots.Length} spots]")));
		return lobbyKiosks;
	}
}
