/*
 * Runs one vault's raid cycle: it picks the open mission (forced from the console, fixed by
 * configuration, random per raid, or the weekly rotation), shows only that mission's enable marker
 * and retunes the vault broadcast to it. Players reach the controller through activations, load
 * doors and terminal selections. The team leader opening the gear door creates the single RaidRun,
 * and team members entering the hub share one cell instance. Beginning a mission starts the
 * mission quest, which reports back through MissionEnded. Tick polls the rotation, runs the
 * shutdown countdown and ends abandoned runs, and EndRun, the only place the run is cleared, tears
 * everything down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;

// the vault raids: each vault holds its authored missions on a weekly
// rotation, one open at a time, and shows only the open mission's enable
// marker

public abstract class VaultRaidController : EventQuestBase
{
	// location ref types of a vault raid quest
	protected const uint RefTypeGearDoorExterior = 4536857;
	protected const uint RefTypeToGearRoomTrigger = 4536858;
	protected const uint RefTypeFromGearRoomTrigger = 4536859;
	protected const uint RefTypeInsideGearRoomMarker = 4536860;
	protected const uint RefTypeOutsideGearRoomMarker = 4536861;
	protected const uint RefTypeEntryRoomTrigger = 4536869; // reception - the player arriving at the vault

	// actor values the vault sets on its players
	protected const uint AvCurrentMission = 4206646;
	protected const uint AvMissionActive = 4206647;
	protected const uint AvMissionInitializing = 4206649;
	protected const uint AvGearDoorIsOpen = 4206650;
	protected const uint AvTeamAssembled = 5628601;

	// the MiscQuest objectives
	protected const short ObjListen = 10;
	protected const short ObjInvestigate = 20;
	protected const short ObjOpenDoor = 30;
	protected const short ObjWaitDoor = 31;
	protected const short ObjBeginMission = 40;
	protected const short ObjWaitMission = 41;
	protected const short ObjShuttingDown = 50;
	protected const short ObjFastTravelOut = 51;

	/// <summary>
	/// Set once in Init; while false, mission changes do not retune the radio.
	/// </summary>
	private bool radioOnAir;
	private uint enableClosedMarker;
	/// <summary>
	/// Sized to Missions.Count even when the quest has no aliases, so the visibility loop in
	/// SetActiveMission can always index it; 0 entries mean the mission has no marker.
	/// </summary>
	private uint[] enableMissionMarkers = Array.Empty<uint>(); // [mission - 1]
	/// <summary>
	/// 0 means closed; 1..Missions.Count index Missions as activeMission - 1.
	/// </summary>
	private int activeMission;
	/// <summary>
	/// Console override: null defers to DueMission's normal choice, 0 pins the vault closed, n pins
	/// mission n.
	/// </summary>
	private int? forcedMission;
	/// <summary>
	/// Cached draw for the -1 configuration, reset to 0 after each run and on ForceRotation so the
	/// next DueMission draws again.
	/// </summary>
	private int randomMission;
	/// <summary>
	/// Seconds accumulated since the last rotation poll in Tick.
	/// </summary>
	private double rotationCheck;
	/// <summary>
	/// The one raid in progress, or null; created by OpenVaultDoor and cleared only by EndRun.
	/// </summary>
	private RaidRun? run;

	/// <summary>
	/// Resolved from the exterior location in Init; 0 when the marker does not resolve, which
	/// disables its activation branch.
	/// </summary>
	protected uint gearDoor;
	protected uint toGearRoomTrigger;
	protected uint fromGearRoomTrigger;
	protected uint entryRoomTrigger; // reception - exists only on the vaults with a reception room
	protected Vector3 insideGearRoom; // VaultGearDoorTeleportMarker_InsideGearRoom - 0 if the hub has none
	protected Vector3 outsideGearRoom; // the marker outside, read from the exterior location

	/// <summary>
	/// Each vault subclass supplies its quest forms, locations, cells and the ordered mission list;
	/// a mission's position in Missions is its mission number minus one.
	/// </summary>
	protected abstract uint QuestForm { get; }
	protected abstract FormIDRemapper.FormIndexLists.Quests QuestIndexValue { get; }
	protected abstract FormIDRemapper.FormIndexLists.Quests MiscQuestIndex { get; }
	protected abstract uint ExteriorLocation { get; }
	protected abstract uint InteriorLocation { get; }
	protected abstract uint InteriorCell { get; }
	protected abstract uint ExteriorCell { get; }
	protected abstract IReadOnlyList<VaultMissionInfo> Missions { get; }

	// -1 = a random mission per raid, 1..n = a fixed mission, anything else =
	// the weekly rotation
	protected abstract int ConfiguredMission { get; }

	// the keypad that opens the gear door - authored per vault
	protected abstract uint DoorSubterminal { get; }
	/// <summary>
	/// Menu items 1 to 3 of this terminal begin the mission at difficulty 0 to 2.
	/// </summary>
	protected abstract uint BeginMissionTerminal { get; }
	protected abstract void SetGearDoor(bool open);
	protected virtual ushort DoorSubterminalItem => 1;

	/// <summary>
	/// Compared against activations only when nonzero.
	/// </summary>
	protected virtual uint DoorControlsActivator => 0; // the door-control button inside the hub, 0 if none

	// load doors that enter the vault or lead out of it
	protected virtual IReadOnlyCollection<uint> EntranceDoors => Array.Empty<uint>();
	/// <summary>
	/// Exit doors are only handled for players already inside the raid instance; entrance doors win
	/// when a door is in both sets.
	/// </summary>
	protected virtual IReadOnlyCollection<uint> ExitDoors => Array.Empty<uint>();
	/// <summary>
	/// Extra actor values raised with the gear-door value when the door opens and cleared with the
	/// other vault values.
	/// </summary>
	protected virtual IReadOnlyList<uint> ExtraGearDoorValues => Array.Empty<uint>();
	protected virtual uint RadioTransmitterAlias => 2;

	/// <summary>
	/// The quest index and form are assigned before base.Init runs. Enable markers are resolved
	/// before the first SetActiveMission so that call can set their visibility. The radio registers
	/// after it, so the first broadcast scene is the due mission's. At that first SetActiveMission
	/// radioOnAir is still false, so the scene is not played twice.
	/// </summary>
	public override void Init()
	{
		questIndex = QuestIndexValue;
		questFormID = QuestForm;
		base.Init();

		ResolveEnableMarkers();

		gearDoor = PowerPlantMaster.ResolveLocationMarker(worldState, ExteriorLocation, RefTypeGearDoorExterior);
		toGearRoomTrigger = PowerPlantMaster.ResolveLocationMarker(worldState, ExteriorLocation, RefTypeToGearRoomTrigger);
		entryRoomTrigger = PowerPlantMaster.ResolveLocationMarker(worldState, ExteriorLocation, RefTypeEntryRoomTrigger);
		outsideGearRoom = Position(PowerPlantMaster.ResolveLocationMarker(worldState, ExteriorLocation, RefTypeOutsideGearRoomMarker));
		fromGearRoomTrigger = PowerPlantMaster.ResolveLocationMarker(worldState, InteriorLocation, RefTypeFromGearRoomTrigger);
		insideGearRoom = Position(PowerPlantMaster.ResolveLocationMarker(worldState, InteriorLocation, RefTypeInsideGearRoomMarker));

		// Registered as an active event quest, keyed by its quest index.
		worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);
		IsRunning = true;

		OnControllerStarted();

		// what this week had already rolled to before a restart
		SetActiveMission(DueMission());

		// When the station does not register, the controller still runs; only the broadcast and
		// the tuning handler are skipped.
		radioOnAir = worldState.QuestRadio != null &&
		 worldState.QuestRadio.RegisterOpenStation(QuestForm, RadioTransmitterAlias, BroadcastScene(activeMission), _ => true);
		if (radioOnAir)
			worldState.QuestRadio!.StationTuned += OnStationTuned;
		else
			Logging.Write(LogLevel.Warning, "{0}: the vault Emergency Broadcast (alias {1}) did not register.",
			                Tag, RadioTransmitterAlias);

		Logging.Write(LogLevel.Information,
		                "{0} started ({1}): open mission is {2}; gear door 0x{3:X8}, triggers 0x{4:X8}/0x{5:X8}, inside marker {6}.",
		                Tag, SelectionName(), MissionName(activeMission), gearDoor, toGearRoomTrigger, fromGearRoomTrigger, insideGearRoom);
	}

	protected virtual void OnControllerStarted() { }

	// aliases named *_<n>_Global_EnableMarker: 0 is shown while the vault is
	// closed, n while mission n is open
	private void ResolveEnableMarkers()
	{
		// Reads the raw QUST record from the ESM and falls back to getQuest when that lookup
		// yields null.
		QUST? quest = worldState.ESM?.GetRawTyped<QUST>(QuestForm, "QUST") ?? getQuest;
		enableMissionMarkers = new uint[Missions.Count];
		if (quest?.RefAliases == null) return;

		// Alias names are split on underscores and the second part is the mission number. For
		// example, "Vault_2_Global_EnableMarker" gives 2 and fills enableMissionMarkers[1], while
		// "_0_" sets the closed marker. Numbers above Missions.Count are dropped.
		foreach (RefAlias alias in quest.RefAliases)
		{
			if (alias.Name == null || !alias.Name.EndsWith("_Global_EnableMarker", StringComparison.Ordinal))
				continue;

			if (alias.AliasLocationRefType is not > 0) continue;
			string[] parts = alias.Name.Split('_');
			if (parts.Length < 2 || !int.TryParse(parts[1], out int mission))
				continue;

			// The marker is looked up in the location alias whose id matches this alias's
			// reference; when no such location alias exists, the exterior location is used.
			uint location = quest.LocAliases?.FirstOrDefault(l => (int)l.Id == alias.AliasReference.GetValueOrDefault(-1))?.SpecificLocation ?? ExteriorLocation;
			uint marker = PowerPlantMaster.ResolveLocationMarker(worldState, location, alias.AliasLocationRefType!.Value);
			if (mission == 0) enableClosedMarker = marker;
			else if (mission <= enableMissionMarkers.Length) enableMissionMarkers[mission - 1] = marker;
		}
	}

	/// <summary>
	/// Returns Vector3.Zero for id 0 or a missing REFR; callers treat Zero as "not resolved".
	/// </summary>
	protected Vector3 Position(uint reference)
	{
		if (reference == 0) return Vector3.Zero;
		REFR? refr = worldState.DataService.Get<REFR>(reference);
		return refr == null ? Vector3.Zero : refr.Position.ToVector3();
	}

	// ------------------------------------------------------------------
	// the broadcast and the rotation
	// ------------------------------------------------------------------

	private SCEN? BroadcastScene(int mission) =>
		mission >= 1 && mission <= Missions.Count && Missions[mission - 1].Broadcast != 0 ?
		 worldState.DataService.Get<SCEN>(Missions[mission - 1].Broadcast) : null;

	/// <summary>
	/// A listener who has not yet started the vault steps (investigate, open-door and wait-door
	/// objectives all still Init) is moved to the investigate objective. Misc starts the player's
	/// MiscQuest if needed, so tuning in can begin the track. Tuning in does nothing while the
	/// vault is closed, and nothing for players already on the raiding team.
	/// </summary>
	private void OnStationTuned(Actor actor, uint questFormId, uint transmitterRef)
	{
		// only this vault's station
		if (questFormId != QuestForm || actor == null || activeMission == 0)
			return;

		// a team member already on the raid
		if (run != null && run.Team.Contains(actor.EntityId))
			return;

		StoryTeller.StoryTeller? misc = Misc(actor);
		if (misc == null || misc.ObjectiveState(ObjOpenDoor) != QuestObjectiveState.Init ||
		    misc.ObjectiveState(ObjWaitDoor) != QuestObjectiveState.Init ||
		    misc.ObjectiveState(ObjInvestigate) != QuestObjectiveState.Init)
			return;

		MiscObjective(actor, ObjInvestigate);
		Logging.Write(LogLevel.Information, "{0}: {1} heard the vault Emergency Broadcast.", Tag, actor.EntityId.ToHex());
	}

	/// <summary>
	/// Out-of-range numbers, including 0, read as "closed".
	/// </summary>
	protected string MissionName(int mission) =>
		mission >= 1 && mission <= Missions.Count ? Missions[mission - 1].Name : "closed";

	/// <summary>
	/// Seconds the vault stays open after a mission ends; EmptyVaultSeconds is how long a started
	/// run may stay empty before it is ended.
	/// </summary>
	protected virtual double ShutdownSeconds => 3 * 60;
	protected virtual double EmptyVaultSeconds => 60;
	protected string Tag => GetType().Name;

	/// <summary>
	/// Week zero of the rotation starts at this instant.
	/// </summary>
	protected virtual DateTime RotationAnchorUtc => new DateTime(2019, 8, 20, 16, 0, 0, DateTimeKind.Utc);

	// Which mission this vault should be running right now.
	private int DueMission()
	{
		// Precedence: console override, then a fixed configured mission, then the per-raid random
		// draw, then the weekly rotation.
		if (forcedMission != null) return forcedMission.Value;

		int configured = ConfiguredMission;
		if (configured >= 1 && configured <= Missions.Count) return configured;

		if (configured == -1) // per-run random: a debug "any of them" mode
		{
			if (randomMission < 1 || randomMission > Missions.Count)
				randomMission = MersenneRandom.Random(1, Missions.Count + 1);
			return randomMission;
		}

		// Whole weeks since the anchor are floored, so times before the anchor give negative
		// weeks; the double modulo maps them back into range. With 3 missions, weeks = 10 gives 10
		// % 3 = 1, so mission 2; weeks = -1 gives (-1 + 3) % 3 = 2, so mission 3.
		int weeks = (int)Math.Floor((DateTime.UtcNow - RotationAnchorUtc).TotalDays / 7);
		return ((weeks % Missions.Count) + Missions.Count) % Missions.Count + 1;
	}

	/// <summary>
	/// Human-readable source of the current choice, for logs and Status.
	/// </summary>
	private string SelectionName() =>
		forcedMission != null
			? forcedMission.Value != 0 ? $"forced {MissionName(forcedMission.Value)}" : "forced closed"
			: ConfiguredMission switch {
				-1 => "random each raid",
				0 => "weekly rotation",
				_ => ConfiguredMission >= 1 && ConfiguredMission <= Missions.Count ? $"fixed {MissionName(ConfiguredMission)}" : "weekly rotation"
			  };

	public int ActiveMission => activeMission;
	public int MissionCount => Missions.Count;

	// console hooks
	public void ForceOpenMission(int mission)
	{
		// Out-of-range requests are ignored and leave the current override in place.
		if (mission < 1 || mission > Missions.Count) return;
		forcedMission = mission;
		SetActiveMission(mission);
	}

	public void ForceClose()
	{
		// Pins the vault closed before EndRun, so the DueMission that EndRun applies also yields
		// 0.
		forcedMission = 0;
		EndRun("vault closed from the console");
		SetActiveMission(0);
	}

	public void ForceRotation()
	{
		// Clears any console override and lets configuration or the rotation decide again.
		forcedMission = null;
		randomMission = 0; // a per-run debug pin gets a fresh draw
		SetActiveMission(DueMission());
	}

	/// <summary>
	/// Switches the open mission. A run that already has a mission blocks any change to a different
	/// number, so rotation or console changes are deferred until EndRun reapplies DueMission.
	/// Reapplying the same open mission is a no-op, but 0 is always reapplied and re-hides the
	/// markers.
	/// </summary>
	private void SetActiveMission(int mission)
	{
		// never switch missions out from under a team already in one
		if (run != null && run.Mission != 0 && mission != run.Mission)
			return;

		if (mission == activeMission && activeMission != 0)
			return;

		// Updated before retuning, so the broadcast and the markers follow the stored value.
		activeMission = mission;

		// retune the broadcast
		if (radioOnAir && BroadcastScene(mission) is SCEN scene)
			worldState.QuestRadio!.PlayOpenScene(QuestForm, scene);

		// show only the open mission's enable marker
		SetMarkerVisible(enableClosedMarker, mission == 0);
		// Markers are indexed mission - 1, so marker i is visible only when mission i + 1 is open.
		for (int i = 0; i < enableMissionMarkers.Length; i++)
			SetMarkerVisible(enableMissionMarkers[i], mission == i + 1);

		Logging.Write(LogLevel.Information, "{0}: vault mission is now {1} ({2}).", Tag, mission, MissionName(mission));
		// Terminal token data is refreshed because terminals read the current mission and door
		// state from this controller.
		worldState.TerminalNetManager?.RefreshTokenData();
	}

	private void SetMarkerVisible(uint markerId, bool visible)
	{
		// A 0 marker id is skipped; an id with no live object is ignored by the null-conditional
		// call.
		if (markerId == 0) return;
		worldState.ObjectManager[markerId]?.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item => item.Disabled = !visible);
	}

	// ------------------------------------------------------------------
	// teams - the team leader opens the door and starts the mission, and the
	// vault holds exactly one mission at a time, so a raid IS a team.
	// ------------------------------------------------------------------

	// the leader and the members of the player's team, or the player alone
	private (uint Leader, List<uint> Members) TeamOf(Actor actor)
	{
		// The first team entry that lists the actor wins. Member ids of 0 are dropped, and a
		// player in no team is their own leader and sole member.
		foreach (TeamEntry entry in worldState.TeamManager.TeamEntries.Values)
		{
			var members = entry.GetTeamMembers();
			if (members?.Any(m => m.EntityId == actor.EntityId) == true)
				return (entry.GetTeamLeader(), members.Select(m => m.EntityId).Where(id => id != 0).ToList());
		}

		return (actor.EntityId, new List<uint> { actor.EntityId });
	}

	private bool IsLeader(Actor actor)
	{
		(uint leader, List<uint> members) = TeamOf(actor);
		// A player counts as leader when named leader, when the team reports leader 0, or when the
		// team has at most one member.
		return leader == actor.EntityId || leader == 0 || members.Count <= 1;
	}

	// the connected members of the raiding team
	private IEnumerable<Actor> RunTeam() =>
		run != null
			? run.Team.Select(id => worldState.ActorManager.GetPeerActor(id)).Where(a => a != null)!
			: Enumerable.Empty<Actor>();

	/// <summary>
	/// True only for an actor whose location is the current run's instance; false with no run or
	/// before an instance exists.
	/// </summary>
	private bool InVault(Actor? actor) => run != null && run.Instance != 0 && actor?.LocationId == run.Instance;

	// ------------------------------------------------------------------
	// the MiscQuest story - one objective track per player
	// ------------------------------------------------------------------

	private StoryTeller.StoryTeller? Misc(Actor? actor, bool start = true)
	{
		// Actors without a session have no MiscQuest.
		if (actor?.Session == null) return null;

		StoryTeller.StoryTeller? miscQuest = worldState.StoryTellers.Get(actor.EntityId, MiscQuestIndex);
		// When start is true, an inactive or missing MiscQuest is started at the listen objective;
		// when false, only an already active quest is returned.
		if ((miscQuest == null || !miscQuest.Active) && start)
			miscQuest = worldState.StoryTellers.StartQuest(actor.Session, MiscQuestIndex, (ushort)ObjListen);
		return miscQuest is { Active: true } ? miscQuest : null;
	}

	// show one objective and retire everything else on this player's copy
	private void MiscObjective(Actor actor, short show)
	{
		StoryTeller.StoryTeller? miscQuest = Misc(actor);
		if (miscQuest == null) return;

		// Completing every displayed objective first keeps one vault objective on screen at a
		// time.
		miscQuest.CompleteAllDisplayedObjectives();
		miscQuest.DisplayObjective(show);
	}

	private void StopMisc(Actor actor) => Misc(actor, false)?.CompleteQuest();

	/// <summary>
	/// Returns true whenever the door belongs to this vault, even when entry is refused, so the
	/// caller does not also process the activation. The player receives a ForceFade result on
	/// success and ForbiddenToUse otherwise. For an exit, success depends only on the outside
	/// marker having resolved.
	/// </summary>
	internal bool TryHandleEntranceDoor(Actor actor, uint authoredDoor, uint requestedDoor)
	{
		if (!IsRunning || actor?.Session == null)
			return false;

		// Entrance doors are checked first; a door counts as an exit only for someone already
		// inside the run's instance.
		bool entrance = EntranceDoors.Contains(authoredDoor);
		bool exit = !entrance && ExitDoors.Contains(authoredDoor) && InVault(actor);
		if (!entrance && !exit)
			return false;

		// the door is handled here: seat the player and answer the activation
		bool ok = entrance ? EnterVault(actor) : LeaveVault(actor, "used the exit door");
		worldState.QueueService.Queue(actor.Session,
		                              MessageTransformer.New<RequestActivateRefResultMsg>(item =>
		                              {
		                              item.TargetObjectEID = requestedDoor;
		                              item.ActivationResult = ok
		                              ? Server76.Common.Common.ActivationResult.ForceFade
		                              : Server76.Common.Common.ActivationResult.ForbiddenToUse;
		                              }));
		Logging.Write(LogLevel.Information,
		                "{0}: load door 0x{1:X8} for {2}: {3}.", Tag, authoredDoor, actor.EntityId.ToHex(),
		                entrance ? ok ? "entering team raid instance" : "entry denied (door/team/run gate)" : "leaving the vault");
		return true;
	}

	// ------------------------------------------------------------------
	// activation routing
	// ------------------------------------------------------------------

	public override void HandleActivation(TesObject? tesObject, Actor? interactingActor = null)
	{
		if (tesObject == null || !IsRunning) return;

		Actor? actor = interactingActor ?? tesObject.InteractingActor;
		uint objectId = tesObject.EntityId;

		// instanced copies dispatch on the authored id
		uint groupId = objectId;
		// Ids at or above 0xFC000000 that the cell manager can map back are dispatched on their
		// authored id, so the triggers of instanced copies match the fields resolved in Init.
		if (objectId >= 0xFC000000 && worldState.CellManager.TryResolveInstancedForm(objectId, out uint authored))
			groupId = authored;

		// The instanced id is resolved before the actor check; with no actor, nothing happens.
		if (actor == null)
			return;

		// Each branch requires its id to be nonzero, so an unresolved trigger or a missing door
		// control never matches object 0. The checks run in order: entry room, door controls, the
		// trigger into the gear room, then the trigger out of it. The last one fires only for
		// players inside the instance.
		if (groupId == entryRoomTrigger && entryRoomTrigger != 0)
		{
			ArriveAtVault(actor);
			return;
		}

		if (groupId == DoorControlsActivator && DoorControlsActivator != 0)
		{
			OnDoorControlsActivated(actor);
			return;
		}

		if (groupId == toGearRoomTrigger && toGearRoomTrigger != 0)
		{
			EnterVault(actor);
			return;
		}

		if (groupId == fromGearRoomTrigger && fromGearRoomTrigger != 0 && InVault(actor))
		{
			LeaveVault(actor, "walked out through the gear door");
		}
	}

	/// <summary>
	/// Subclasses may replace what the in-hub door button does; by default it opens the gear door
	/// like the keypad.
	/// </summary>
	protected virtual void OnDoorControlsActivated(Actor actor) => OpenVaultDoor(actor);

	public override void HandleTerminalSelection(StoryTellerTerminalSelection selection)
	{
		if (selection == null || !IsRunning) return;

		Actor? actor = worldState.ActorManager.GetActor(selection.ActorEntityId);
		if (actor == null) return;

		// The keypad item opens the door, and begin-mission items 1, 2 and 3 become difficulties
		// 0, 1 and 2.
		if (selection.TerminalBaseId == DoorSubterminal && selection.MenuItemId == DoorSubterminalItem)
		{
			OpenVaultDoor(actor);
			return;
		}

		if (selection.TerminalBaseId == BeginMissionTerminal &&
		    selection.MenuItemId is >= 1 and <= 3)
			BeginMission(actor, selection.MenuItemId - 1);
	}

	/// <summary>
	/// Must match the checks in HandleTerminalSelection.
	/// </summary>
	public bool OwnsTerminalItem(uint terminalBaseId, uint menuItemId) =>
		IsRunning && ((terminalBaseId == DoorSubterminal && menuItemId == DoorSubterminalItem) ||
		              (terminalBaseId == BeginMissionTerminal && menuItemId is >= 1 and <= 3));

	/// <summary>
	/// On reaching the entry room, a player who is not on the raiding team sees investigate while
	/// the vault is closed. Once a mission is open, a leader sees open the door and anyone else
	/// sees wait for the door.
	/// </summary>
	private void ArriveAtVault(Actor actor)
	{
		// already a team member - nothing to say at the entry room
		if (run != null && run.Team.Contains(actor.EntityId))
			return;

		if (activeMission == 0)
		{
			MiscObjective(actor, ObjInvestigate);
			return;
		}

		MiscObjective(actor, IsLeader(actor) ? ObjOpenDoor : ObjWaitDoor);
	}

	// ------------------------------------------------------------------
	// the raid
	// ------------------------------------------------------------------

	public bool OpenVaultDoor(Actor actor)
	{
		// Refused while no mission is open, and for non-leaders, who are told to wait.
		if (activeMission == 0)
		{
			Logging.Write(LogLevel.Information, "{0}: {1} tried the vault door but no mission is open.", Tag, actor.EntityId.ToHex());
			return false;
		}

		if (!IsLeader(actor))
		{
			MiscObjective(actor, ObjWaitDoor);
			return false;
		}

		(uint leader, List<uint> members) = TeamOf(actor);

		// A leader whose team is not the current run's is turned away. The leader of the run's own
		// team may reopen it, which adds any teammates who joined since.
		if (run != null && !run.Team.Contains(actor.EntityId))
		{
			Logging.Write(LogLevel.Information, "{0}: {1}'s team must wait — another team is inside the vault.", Tag, actor.EntityId.ToHex());
			return false;
		}

		// one run per vault at a time
		if (run == null)
			run = new RaidRun { Leader = leader == 0 ? actor.EntityId : leader, Mission = activeMission };

		// the whole team
		foreach (uint member in members)
			run.Team.Add(member);

		// The run's mission is fixed from activeMission when the run is created, which pins the
		// rotation until EndRun.
		run.DoorOpen = true;
		SetGearDoor(open: true);
		worldState.TerminalNetManager?.RefreshTokenData();

		// Only connected team members get the door values. The run leader is told to begin the
		// mission, others to wait.
		foreach (Actor member in RunTeam())
		{
			member.SetActorValue(AvGearDoorIsOpen, 1);
			foreach (uint extra in ExtraGearDoorValues) member.SetActorValue(extra, 1);
			MiscObjective(member, member.EntityId == run.Leader ? ObjBeginMission : ObjWaitMission);
		}

		Logging.Write(LogLevel.Information, "{0}: vault door opened by {1} for a team of {2} ({3}).",
		                Tag, actor.EntityId.ToHex(), run.Team.Count, MissionName(run.Mission));
		return true;
	}

	/// <summary>
	/// When a subclass returns true, Tick re-sends the run's door state to SetGearDoor every frame.
	/// </summary>
	protected virtual bool GearDoorPending => false;
	protected bool RunDoorOpen => run?.DoorOpen == true;

	// into the hub: seat the player inside and join or create the team's
	// instance
	public bool EnterVault(Actor actor)
	{
		// Entry needs an open door, team membership and a run that is not shutting down.
		if (actor?.Session == null || run == null || !run.DoorOpen ||
		    !run.Team.Contains(actor.EntityId) || run.Ending)
			return false;

		if (insideGearRoom == Vector3.Zero)
		{
			Logging.Write(LogLevel.Warning, "{0}: VaultGearDoorTeleportMarker_InsideGearRoom did not resolve; cannot enter.", Tag);
			return false;
		}

		// A cell without instancing support is refused rather than teleporting the player into the
		// shared world cell.
		if (!worldState.CellManager.IsInstanceableCell(InteriorCell))
		{
			Logging.Write(LogLevel.Warning, "{0}: interior cell 0x{1:X8} has no instancing mapping; refusing a non-instanced teleport.",
			                Tag, InteriorCell);
			return false;
		}

		AccountSession session = actor.Session;
		// The player is teleported first, then placed into an instance. If there is no instance
		// yet, or joining the recorded one fails, a new shared instance is created and replaces
		// run.Instance for later arrivals.
		worldState.TeleportCell(actor, insideGearRoom, InteriorCell);

		if (run.Instance == 0 || !worldState.CellManager.JoinInstancedCell(session, run.Instance))
		{
			run.Instance = worldState.CellManager.CreateSharedInstance(session, InteriorCell);
			Logging.Write(LogLevel.Information, "{0}: team instance 0x{1:X8} of 0x{2:X8} created by {3}.",
			                Tag, run.Instance, InteriorCell, actor.EntityId.ToHex());
		}

		// If instance creation gives 0, the method returns false even though the teleport has
		// already happened.
		if (run.Instance == 0)
			return false;

		// A player entering after the mission began joins the mission quest directly; before that,
		// the player is shown begin or wait on the MiscQuest.
		actor.SetActorValue(AvCurrentMission, run.Mission);
		actor.SetActorValue(AvMissionActive, run.Quest != null ? 1 : 0);

		if (run.Quest != null)
		{
			run.Quest.ActorJoinQuest(session);
			Misc(actor, false)?.CompleteAllDisplayedObjectives();
		}
		else
		{
			MiscObjective(actor, actor.EntityId == run.Leader || IsLeader(actor) ? ObjBeginMission : ObjWaitMission);
		}

		return true;
	}

	// out the way the player came - onto the exterior marker
	private bool LeaveVault(Actor actor, string why)
	{
		// With no outside marker the player is not moved and the method returns false, but the
		// vault values are still cleared and the mission quest is still left.
		if (outsideGearRoom != Vector3.Zero)
			worldState.TeleportCell(actor, outsideGearRoom, ExteriorCell);

		ResetVaultValues(actor);

		if (run?.Quest != null && actor.Session != null)
			run.Quest.ActorExitQuest(actor.Session);

		// During shutdown the player's MiscQuest is also completed.
		if (run?.Ending == true)
			StopMisc(actor);

		Logging.Write(LogLevel.Information, "{0}: {1} left the vault ({2}).", Tag, actor.EntityId.ToHex(), why);
		return outsideGearRoom != Vector3.Zero;
	}

	// clear the vault's actor values
	private void ResetVaultValues(Actor actor)
	{
		// Resets every actor value the vault sets, including the subclass's extra door values.
		actor.SetActorValue(AvCurrentMission, 0);
		actor.SetActorValue(AvMissionActive, 0);
		actor.SetActorValue(AvMissionInitializing, 0);
		actor.SetActorValue(AvGearDoorIsOpen, 0);
		foreach (uint extra in ExtraGearDoorValues) actor.SetActorValue(extra, 0);
		actor.SetActorValue(AvTeamAssembled, 0);
	}

	// the mission running in the instance a terminal stands in
	public VaultMissionBase? MissionForTerminal(TesObject? terminal)
	{
		// A terminal belongs to the run when its location id masked with 0xFFFFC000 equals the
		// run's instance; otherwise there is no mission for it.
		if (run?.Quest == null || run.Instance == 0 || terminal == null ||
		    (terminal.LocationId & 0xFFFFC000) != run.Instance)
			return null;
		return run.Quest;
	}

	/// <summary>
	/// Terminals inside the raid instance report the run's mission; every other terminal reports
	/// the vault's open mission.
	/// </summary>
	public float TerminalCurrentMission(TesObject? terminal) =>
		run != null && run.Instance != 0 && terminal != null && (terminal.LocationId & 0xFFFFC000) == run.Instance
			? run.Mission
			: activeMission;

	internal bool TerminalDoorOpen => run?.DoorOpen == true;

	// whether the whole team is inside the instance
	private void RefreshTeamAssembled()
	{
		// Tracked only between instance creation and the mission start, once the begin screen is
		// in use.
		if (run == null || run.Instance == 0 || run.Quest != null)
			return;

		var members = RunTeam().ToList();
		// Assembled means at least one connected member and every connected member in the
		// instance. The actor value is rewritten only when that state changes.
		bool assembled = members.Count > 0 && members.All(InVault);

		if (assembled == run.Assembled)
			return;

		run.Assembled = assembled;
		foreach (Actor member in members)
			member.SetActorValue(AvTeamAssembled, assembled ? 1 : 0);

		Logging.Write(LogLevel.Information, "{0}: team {1} in the vault.", Tag, assembled ? "assembled" : "no longer all");
	}

	/// <summary>
	/// Only the leader, inside the instance, can begin, and only once per run and not during
	/// shutdown. difficulty is the terminal item minus one.
	/// </summary>
	public bool BeginMission(Actor actor, int difficulty)
	{
		if (run == null || run.Quest != null || run.Ending || !InVault(actor))
			return false;

		if (actor.EntityId != run.Leader && !IsLeader(actor))
		{
			MiscObjective(actor, ObjWaitMission);
			return false;
		}

		var info = Missions[run.Mission - 1];

		// Team members carry the initializing value only while the start call is running.
		foreach (Actor member in RunTeam())
			member.SetActorValue(AvMissionInitializing, 1);

		// Only members already inside the instance are recorded as players of the mission.
		var players = RunTeam().Where(InVault).Select(a => a.EntityId).ToList();
		// The raid context is published on VaultMissionBase only around the start call and cleared
		// right after it, whether or not the quest started.
		VaultMissionBase.PendingContext = new VaultRaidContext(run.Instance, difficulty, players, this);
		var quest = worldState.StoryManager.StartEventQuestForced(info.Form, actor.Session) as VaultMissionBase;
		VaultMissionBase.PendingContext = null;

		foreach (Actor member in RunTeam())
			member.SetActorValue(AvMissionInitializing, 0);

		// A null result means the form did not produce a VaultMissionBase; a quest that is not
		// running means its start failed. Either way the run stays without a quest and can be
		// begun again.
		if (quest == null || !quest.IsRunning)
		{
			Logging.Write(LogLevel.Warning, "{0}: could not start {1} ({2}) — {3}.",
			                Tag, info.Name, info.Form.ToHex(),
			                quest == null ? "no mission class exists for it yet" : "its start failed");
			return false;
		}

		run.Quest = quest;

		foreach (Actor member in RunTeam())
		{
			member.SetActorValue(AvCurrentMission, run.Mission);
			member.SetActorValue(AvMissionActive, 1);
			Misc(member, false)?.CompleteAllDisplayedObjectives();
		}

		// The difficulty is clamped to 0..2 only for looking up its display name.
		Logging.Write(LogLevel.Information, "{0}: {1} began {2} on {3} with {4} player(s).",
		                Tag, actor.EntityId.ToHex(), info.Name, VaultMissionBase.DifficultyNames[Math.Clamp(difficulty, 0, 2)], players.Count);
		return true;
	}

	// called by the mission quest when it ends, win or lose
	internal void MissionEnded(VaultMissionBase mission, bool success)
	{
		// Only the current run's own quest is honoured; a call from any other mission, or with no
		// run, is ignored.
		if (run == null || !ReferenceEquals(run.Quest, mission)) return;

		// Marking the run Ending makes Tick count ShutdownSeconds down and blocks new entries and
		// starts.
		run.Ending = true;
		run.EndCountdown = ShutdownSeconds;

		// Players inside the instance are switched to the shutting-down and fast-travel
		// objectives. Misc may start their MiscQuest again for this.
		foreach (Actor member in RunTeam().Where(InVault))
		{
			member.SetActorValue(AvMissionActive, 0);
			StoryTeller.StoryTeller? misc = Misc(member);
			misc?.CompleteAllDisplayedObjectives();
			misc?.DisplayObjective(ObjShuttingDown);
			misc?.DisplayObjective(ObjFastTravelOut);
		}

		Logging.Write(LogLevel.Information, "{0}: mission {1}; vault shuts down in {2}s.", Tag, success ? "succeeded" : "failed", ShutdownSeconds);
	}

	// a team has left: tear the mission down, shut the instance, close the door
	private void EndRun(string why)
	{
		// Order matters here. Ending is set first, so LeaveVault also completes each member's
		// MiscQuest. run is cleared before the mission is failed and shut down, so a MissionEnded
		// call made in between finds no run and returns.
		if (run == null) return;

		RaidRun ended = run;
		ended.Ending = true;

		// The team is copied to a list before members are moved out, because leaving changes the
		// state the query reads.
		foreach (Actor member in RunTeam().ToList())
		{
			if (InVault(member))
				LeaveVault(member, why);
			ResetVaultValues(member);
			StopMisc(member);
		}

		run = null;
		worldState.TerminalNetManager?.RefreshTokenData();

		if (ended.Quest is { } mission)
		{
			// A mission that has not ended on its own is failed with the reason before it is shut
			// down.
			if (!mission.Ended)
				mission.FailMission(7, why);
			mission.Shutdown();
		}

		// The shared instance is released only after every member has been sent out.
		if (ended.Instance != 0)
			worldState.CellManager.ReleaseInstance(ended.Instance);

		SetGearDoor(open: false);
		Logging.Write(LogLevel.Information, "{0}: raid ended ({1}).", Tag, why);

		// a rotation that rolled over mid-raid is applied here
		randomMission = 0;
		// run is null at this point, so SetActiveMission is no longer blocked and a rotation that
		// rolled over during the raid now takes effect.
		SetActiveMission(DueMission());
	}

	// ------------------------------------------------------------------
	// tick - rotation, shutdown and abandonment
	// ------------------------------------------------------------------

	public override void Tick(float deltaTime)
	{
		if (!IsRunning) return;

		if (GearDoorPending)
			SetGearDoor(run?.DoorOpen == true);

		// the rotation rolls over weekly; checking every 30s picks the new
		// week up within half a minute
		rotationCheck += deltaTime;
		// The rotation is polled every 30 seconds of accumulated delta, and SetActiveMission is
		// called only when the due mission differs.
		if (rotationCheck >= 30)
		{
			rotationCheck = 0;
			int due = DueMission();
			if (due != activeMission)
				SetActiveMission(due);
		}

		if (run == null)
			return;

		// Team assembly is tracked every tick while a run exists.
		RefreshTeamAssembled();

		// after the mission ends the vault stays open for the shutdown
		// countdown, or until nobody is left inside
		if (run.Ending)
		{
			// Shutdown ends when the countdown runs out or, earlier, once no member is left
			// inside.
			run.EndCountdown -= deltaTime;
			if (run.EndCountdown <= 0 || RunTeam().Any(InVault) == false)
			{
				EndRun("vault shut down");
			}
			return;
		}

		// everyone left - close the mission and release the instance
		if (!RunTeam().Any(InVault))
		{
			run.EmptySeconds += deltaTime;
			// An empty run is ended after EmptyVaultSeconds once an instance exists, or after five
			// times that (300 s by default) when the team never entered.
			if (run.EmptySeconds >= (run.Instance != 0 ? EmptyVaultSeconds : EmptyVaultSeconds * 5))
				EndRun(run.Instance != 0 ? "team left the vault" : "team never entered the vault");
		}
		else
		{
			// Any member inside resets the empty timer, so the time must be unbroken.
			run.EmptySeconds = 0;
		}
	}

	public override void PurgePlayer(uint entityId)
	{
		// Removes the player from the raiding team only; the run itself stays until Tick or EndRun
		// clears it.
		run?.Team.Remove(entityId);
		base.PurgePlayer(entityId);
	}

	/// <summary>
	/// One-line summary of the open mission, how it was chosen and the run's state.
	/// </summary>
	public string Status()
	{
		if (run == null)
			return $"mission={activeMission} ({MissionName(activeMission)}) [{SelectionName()}]; no team inside";
		return $"mission={activeMission} ({MissionName(activeMission)}) [{SelectionName()}]; team leader {run.Leader:X8} x{run.Team.Count}, door {(run.DoorOpen ? "open" : "closed")}, " +
		       $"instance {run.Instance:X8}, quest {run.Quest?.GetType().Name ?? "not begun"}" + (run.Ending ? ", shutting down" : "");
	}

	// ------------------------------------------------------------------
	// the raid
	// ------------------------------------------------------------------

	private sealed class RaidRun
	{
		/// <summary>
		/// Falls back to the opener's id when the team reports leader 0.
		/// </summary>
		public uint Leader;
		public uint Instance; // the shared cell instance for the raid
		/// <summary>
		/// The mission number fixed at door opening; 1-based index into Missions.
		/// </summary>
		public int Mission;
		/// <summary>
		/// Set by OpenVaultDoor and never cleared on a live run; a closed door means no run.
		/// </summary>
		public bool DoorOpen;
		/// <summary>
		/// Null until BeginMission succeeds; its presence switches entering players to joining the
		/// mission directly.
		/// </summary>
		public VaultMissionBase? Quest;
		/// <summary>
		/// True from MissionEnded or EndRun onward; blocks entry and new starts.
		/// </summary>
		public bool Ending;
		/// <summary>
		/// Seconds left before the shutdown, counted down by Tick.
		/// </summary>
		public double EndCountdown;
		/// <summary>
		/// Seconds in a row with no team member inside; reset whenever one is inside.
		/// </summary>
		public double EmptySeconds;
		/// <summary>
		/// Entity ids of the raiding team; added when the door opens, removed by PurgePlayer.
		/// </summary>
		public readonly HashSet<uint> Team = new();
		/// <summary>
		/// Last assembly state sent to the team, so the actor value changes only on transitions.
		/// </summary>
		public bool Assembled;
	}
}
