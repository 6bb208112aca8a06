using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Models.DBModels;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using static Server76.Logic.Data.Snapshots.Messages.AddRadioStationMessage;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using WorldSpaceSignature = Server76.Common.Common.WorldSpaceSignature;

namespace Server76.Logic.World.Managers;

/// <summary>
/// Quest-driven radio traffic: every transmitter reference a quest aliases becomes a shared station object
/// placed at that reference, which listeners detect by range, and the quest's radio scenes are broadcast on it
/// via RadioSoundComponent / RadioFileComponent updates.
/// </summary>
public sealed class QuestRadioManager
{
	const uint XrdoIgnoresDistance = 0x01, XrdoPaSystem = 0x10000;

	/// <summary>Transmitter reference that is never turned into a quest station.</summary>
	const uint PipboyTransmitter = 576669;

	const uint FuzExtensionHash = 0x766177;
	const float RangeCheckSeconds = 2.0f;
	const float FrequencyTolerance = 0.05f;

	const int GetDistanceFunction = 1;
	const int GetStageDoneFunction = 59;
	const int RadioOnFunction = 613;
	const int RadioFrequencyFunction = 614;

	readonly WorldStateService world;
	uint rangeTimer;

	/// <summary>
	/// Raised when a detecting listener tunes to one of their stations.
	/// </summary>
	public event Action<Actor, uint /*quest*/, uint /*transmitter*/>? StationTuned;
	readonly Dictionary<uint, Station> stations = new();
	readonly Dictionary<uint, float> tunedFrequency = new(); // entity -> Pip-Boy frequency
	readonly Dictionary<uint, List<Transmitter>> transmittersByQuest = new();

	public QuestRadioManager(WorldStateService world) => this.world = world;

	/// <summary>Names the player on every shared radio station the quest drives, starting a station's default program when it has none yet.</summary>
	public void Register(StoryTeller.StoryTeller teller)
	{
		// Players still in character generation are never enrolled.
		Actor? actor = teller?.Owner?.ActiveActor;
		if (actor is null || actor.IsInCharGen)
			return;

		foreach (Transmitter def in TransmittersFor(teller!.QuestFormID))
		{
			Station? station = SharedStation(def, teller.QuestFormID);
			if (station is null)
				continue;

			station.Owners[actor.EntityId] = new Owner { Session = teller.Owner, Teller = teller, Detected = station.Owners.TryGetValue(actor.EntityId, out Owner? previous) && previous.Session == teller.Owner && previous.Detected };
			// A station already airing, possibly for another quest, keeps its program.
			if (station.Scene is null && DefaultProgram(teller, def.AliasId) is { } program)
				StartProgram(station, program);

			UpdateDetection(station, actor.EntityId, InRange(station, actor));
			Logging.Write(LogLevel.RADIO, "QuestRadio: {0} broadcasts on 0x{1:X8} (entity 0x{2:X8}, {3} MHz, MESG 0x{4:X8}) for 0x{5:X8}",
				teller.QuestIndex, def.RefForm, station.EntityId, def.Frequency, def.StationName, actor.EntityId);

		}

		ArmRangeTimer();

	}

	/// <summary>Drops the player from every station of the quest, taking a station off the air once no owner remains and it isn't open to all.</summary>
	public void Unregister(StoryTeller.StoryTeller? teller)
	{
		if (teller is null)
			return;

		foreach (Station station in stations.Values.ToList())
		{
			List<uint> owners = station.Owners.Where(pair => pair.Value.Teller == teller).Select(pair => pair.Key).ToList();
			foreach (uint player in owners)
			{
				// This must run before the owner is removed, because UpdateDetection looks the
				// owner up and returns when it is gone. It sends nothing if the owner wasn't
				// detecting the station.
				UpdateDetection(station, player, false, remove: true);
				station.Owners.Remove(player);
			}

			// Open stations stay on the air without owners
			if (owners.Count > 0 && station.Owners.Count <= 0 && !station.OpenToAll)
			{
				StopProgram(station);
				station.Scene = null;
				station.OnFinished = null;
				Logging.Write(LogLevel.RADIO, "QuestRadio: transmitter 0x{0:X8} (entity 0x{1:X8}) off air ({2} stopped)",
					station.Def.RefForm, station.EntityId, teller.QuestIndex);
			}
		}
	}

	/// <summary>
	/// Opens a quest station to every player in the world, and every player from now on, with an optional
	/// program of its own and an optional filter for the lines it airs.
	/// </summary>
	public bool RegisterOpenStation(uint questFormId, uint aliasId, SCEN? program, Func<INFO, bool>? lineFilter = null)
	{
		Transmitter? def = TransmittersFor(questFormId).FirstOrDefault(d => d.AliasId == aliasId);
		Station? station = def is null ? null : SharedStation(def, questFormId);
		if (station is null || def is null)
			return false;

		// Open stations survive Unregister, and StationsFor enrols players who join later.
		station.OpenToAll = true;
		station.LineFilter = lineFilter;

		foreach (AccountSession session in world.ActorManager.GetPeers())
		{
			Actor? actor = session?.ActiveActor;
			if (actor is null || actor.IsInCharGen)
				continue;

			// Owners without a teller never receive quest stages from this station, so an owner
			// enrolled through its quest teller keeps that entry.
			if (!station.Owners.TryGetValue(actor.EntityId, out Owner? known) || known.Teller is null)
				station.Owners[actor.EntityId] = new Owner { Session = session };
			UpdateDetection(station, actor.EntityId, InRange(station, actor));

		}

		if (program is not null)
			StartProgram(station, program);

		ArmRangeTimer();
		Logging.Write(LogLevel.RADIO, "QuestRadio: open station 0x{0:X8} ({1} MHz) for quest 0x{2:X8}", def.RefForm, def.Frequency, questFormId);
		return true;
	}

	/// <summary>
	/// A scene with at least one radio action and none of the spoken dialogue kinds.
	/// </summary>
	public static bool IsBroadcastScene(SCEN? scene)
		=> scene?.Actions is not null
		&& scene.Actions.Any(action => action.Type == SceneActionType.Dialogue_Radio)
		&& !scene.Actions.Any(action => action.Type is SceneActionType.Dialogue or SceneActionType.Dialogue_Player_PauseTillPlayerSeenActor or SceneActionType.Dialogue_NPCResponse);

	/// <summary>
	/// Airs a broadcast scene on the first of the quest's own transmitters the scene targets.
	/// </summary>
	public bool PlayScene(StoryTeller.StoryTeller? teller, SCEN? scene, Action? onFinished = null, bool restart = false)
	{
		if (teller is null || !IsBroadcastScene(scene))
			return false;

		foreach (Transmitter def in TransmittersFor(teller.QuestFormID))
		{
			if (!SceneTargetsAlias(scene!, def.AliasId))
				continue;

			Station? station = StationOf(teller, def) ?? RegisterAndFind(teller, def);
			if (station is null)
				continue;

			// A program already airing this scene is normally left alone. It restarts only when
			// the caller passes a completion callback, no callback is pending and the scene
			// doesn't loop, so the new callback gets a finish to run at.
			bool finishNow = onFinished is not null && station.OnFinished is null && station.Scene?.FormID == scene!.FormID && !station.Loop;
			if ((restart || station.Scene?.FormID != scene!.FormID) || finishNow)
			{
				station.OnFinished = onFinished;
				StartProgram(station, scene);
			}

			return true;
		}

		return false;
	}

	/// <summary>
	/// Airs a scene on the quest's open station.
	/// </summary>
	public bool PlayOpenScene(uint questFormId, SCEN? scene)
	{
		Station? station = stations.Values.FirstOrDefault(s => s.OpenToAll && s.QuestFormId == questFormId);
		if (station is null || scene is null)
			return false;

		StartProgram(station, scene);
		return true;
	}

	/// <summary>Plays a raw sound on the teller's station when that station isn't busy with a program.</summary>
	public bool TryPlaySound(StoryTeller.StoryTeller? teller, uint sound)
	{
		Station? station = stations.Values.FirstOrDefault(s => s.Owners.TryGetValue(teller?.OwningPlayer ?? 0, out Owner? owner) && owner.Teller == teller);
		if (station is null || sound == 0 || world.Timestamp < station.BusyUntil)
			return false;

		SetAudio(station, new Line { Sound = sound });
		return true;
	}

	/// <summary>Records the Pip-Boy's tune and restarts the program of any detected station the player just tuned to.</summary>
	public void NotifyTuned(Actor? actor, float frequency)
	{
		if (actor is null)
			return;

		tunedFrequency[actor.EntityId] = frequency;
		foreach (Station station in stations.Values.ToList())
			if (station.Owners.TryGetValue(actor.EntityId, out Owner? owner) && owner.Detected && SameFrequency(station.Def.Frequency, frequency))
			{
				// Restarting plays the program from its first line and counts the newly tuned
				// listener for this cycle. Every other listener hears the restart too.
				if (station.Scene is not null)
					StartProgram(station, station.Scene);

				ApplyTunedPhaseStages(station, owner, actor);
				StationTuned?.Invoke(actor, station.QuestFormId, station.Def.RefForm);
			}

	}

	/// <summary>True when the entity is a quest station's object</summary>
	public bool OwnsTransmitter(uint transmitterEntity) => stations.ContainsKey(transmitterEntity);

	/// <summary>The sound form a quest station is currently playing, 0 when it plays a file or nothing</summary>
	public uint CurrentSound(uint transmitterEntity) => stations.TryGetValue(transmitterEntity, out Station? station) ? station.CurrentSound : 0;

	List<Transmitter> TransmittersFor(uint questFormId)
	{
		// Results are cached per quest, including empty lists for a missing quest or one without
		// transmitters.
		if (transmittersByQuest.TryGetValue(questFormId, out List<Transmitter>? cached))
			return cached;

		List<Transmitter> result = [];
		QUST? quest = world.DataService.Get<QUST>(questFormId);
		foreach (RefAlias alias in quest?.RefAliases ?? [])
		{
			// Only aliases with a display name become stations, and that name is the station's
			// message form.
			if (alias.DisplayName is not > 0)
				continue;

			uint refForm = ResolveAliasReference(quest!, alias);
			if (refForm is 0 or PipboyTransmitter)
				continue;

			REFR? refr = world.DataService.Get<REFR>(refForm);
			// PA-system transmitters and those without a positive frequency are excluded.
			if (refr?.Radio is null || (refr.Radio.Flags & XrdoPaSystem) != 0 || refr.Radio.Frequency <= 0)
				continue;

			result.Add(new Transmitter
			{
				AliasId = alias.Id,
				RefForm = refForm,
				StationName = alias.DisplayName.Value,
				Frequency = refr.Radio.Frequency,
				MaxDistance = refr.Radio.Maxweakdistance,
				Flags = refr.Radio.Flags,
				Position = refr.Position.ToVector3(),
				Rotation = refr.Rotation.ToVector3(),
				BaseForm = refr.Reference
			});
		}

		transmittersByQuest[questFormId] = result;
		return result;
	}

	/// <summary>
	/// Resolves a quest alias to the world ref it fills: the forced reference when the quest sets one,
	/// otherwise the marker of the matching reference type in the aliased location.
	/// </summary>
	uint ResolveAliasReference(QUST quest, RefAlias alias)
	{
		if (alias.ForcedReference is > 0)
			return alias.ForcedReference.Value;

		if (alias.AliasReference is not { } locationAliasId || alias.AliasLocationRefType is not > 0)
			return 0;

		uint specificLocation = quest.LocAliases?.FirstOrDefault(l => (int)l.Id == locationAliasId)?.SpecificLocation ?? 0;
		LCTN? location = specificLocation == 0 ? null : world.DataService.Get<LCTN>(specificLocation);
		if (location is null)
			return 0;

		// Location, actor and reference children are searched in that order, and the first
		// matching marker wins.
		foreach (List<LCTN.ChilddefinitionStruct> children in new[] { location.Locationcellstaticreferences, location.Actorcellstaticreferences, location.Referencecellstaticreferences })
		{
			if (children is null)
				continue;

			foreach (LCTN.ChilddefinitionStruct child in children)
				if (child.Locationreferencetype == alias.AliasLocationRefType && child.Marker != 0)
					return child.Marker;
		}

		return 0;
	}

	Station? StationOf(StoryTeller.StoryTeller teller, Transmitter def)
		=> stations.Values.FirstOrDefault(s => s.Def.RefForm == def.RefForm && s.Owners.TryGetValue(teller.OwningPlayer, out Owner? owner) && owner.Teller == teller);

	Station? RegisterAndFind(StoryTeller.StoryTeller teller, Transmitter def)
	{
		// Register returns early for players in character generation, and then this finds nothing.
		Register(teller);
		return StationOf(teller, def);
	}

	/// <summary>The one object standing in for a transmitter ref, shared by every player's station whatever quest is driving it.</summary>
	Station? SharedStation(Transmitter def, uint questFormId)
	{
		// Stations are keyed by transmitter ref, and that ref is also the station's entity id. One
		// station serves every quest naming that ref, and QuestFormId is the quest that created
		// it.
		if (stations.TryGetValue(def.RefForm, out Station? shared))
			return shared;

		// A transmitter whose object already carries radio components is driven by another station
		TesObject? occupied = null;
		if (world.ObjectManager.Contains(def.RefForm))
		{
			occupied = world.ObjectManager[def.RefForm];
			if (occupied is not null && (occupied.GetComponent<RadioFileComponent>() is not null || occupied.GetComponent<RadioSoundComponent>() is not null))
			{
				Logging.Write(LogLevel.RADIO, "QuestRadio: transmitter 0x{0:X8} is driven by another station; skipping", def.RefForm);
				return null;
			}
		}

		// An existing object without radio components is reused. A new one is spawned only when
		// the ref isn't in the object manager.
		occupied ??= world.ObjectManager.CreateAndSpawnObject(def.RefForm, 0, def.BaseForm, 1.0f, def.Rotation, def.Position,
			WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
			default, false, false, false, default, WorldSpaceSignature.REFR, null, null, default, true, false, 0f, false, 0f, false, 0,
			false, false, false, false, false, 1.0f, false, 0, false, null, uint.MaxValue, null, false, 0, uint.MaxValue);

		if (occupied is null)
			return null;

		return stations[def.RefForm] = NewStation(def, occupied, def.RefForm, questFormId);
	}

	/// <summary>Equips an object with the radio components and shows the station's name through its text display extra data.</summary>
	Station NewStation(Transmitter def, TesObject obj, uint entity, uint questFormId)
	{
		obj.EnableComponent<RadioFileComponent>();
		obj.EnableComponent<RadioSoundComponent>();
		obj.EnableComponent<ExtraDataCoreSnapshotComponent>();
		obj.IsQuestItem = true;
		uint questIndex = world.DataService.GetQUSTIndex(questFormId);
		obj.UpdateComponent<ExtraDataCoreSnapshotComponent>(item => item.AddExtraDatas(new List<ExtraDataBase>
		{
			new ExtraDataTextDisplayData
			{
				QuestFormIndex = questIndex, MessageFormIndex1 = world.DataService.GetMESGIndex(def.StationName),
				MessageFormIndex2 = 0, QuestInstanceId = 0, ServerHandle = uint.MaxValue, EntityID = questFormId,
				ResetOverrideName = false, CustomID = 0, StreamingDataSequenceNumber = 1
			}
		}));

		return new Station { Def = def, Object = obj, EntityId = entity, QuestFormId = questFormId };
	}

	/// <summary>True when the listener is within the transmitter's range; the ignores-distance flag or no range switches the cap off.</summary>
	static bool InRange(Station station, Actor actor)
	{
		Transmitter def = station.Def;
		if ((def.Flags & XrdoIgnoresDistance) != 0 || def.MaxDistance <= 0)
			return true;

		// Outside the main worldspace the listener's last exterior position counts, and without one it's out of range
		Vector3 listener = actor.Position;
		// Outside the main worldspace a zero exterior position counts as unset.
		if (actor.LocationId != WorldStateService.Appalachia)
		{
			PlayerPrivateCoreSnapshotComponent? privateComponent = actor.GetComponent<PlayerPrivateCoreSnapshotComponent>();
			if (privateComponent is null || privateComponent.ExteriorPosition == Vector3.Zero)
				return false;

			listener = privateComponent.ExteriorPosition;
		}

		// With MaxDistance 5000, a listener 3000 away is in range.
		return Vector3.Distance(def.Position, listener) <= def.MaxDistance;
	}

	/// <summary>Sends a station's detection change to one listener and keeps the listener's transmitter list in step</summary>
	void UpdateDetection(Station station, uint player, bool detected, bool remove = false)
	{
		// This does nothing when the owner is unknown or the state is unchanged. A new owner
		// starts undetected, so an out-of-range first check sends no message.
		if (!station.Owners.TryGetValue(player, out Owner? owner) || owner.Detected == detected)
			return;

		AccountSession? session = owner.Session;
		// Detected isn't updated for an absent or disconnected session, so the change is sent
		// again on a later check.
		if (session?.ActiveActor is null || session.IsDisconnected)
			return;

		Transmitter def = station.Def;
		owner.Detected = detected;
		if (detected)
			session.ActiveActor.radioTransmitters[station.EntityId] = ToRadioStation(station);
		else
			session.ActiveActor.radioTransmitters.Remove(station.EntityId);

		// The last argument removes the transmitter whenever it is undetected or removal was asked
		// for.
		world.PipBoyController.TransmitterDetection(session, station.EntityId, (MessagesForms)def.StationName, def.Frequency, detected, remove || !detected);
	}

	static RadioStation ToRadioStation(Station station) => new()
	{
		Stat = true,
		StationFreq = station.Def.Frequency,
		StationMessageID = station.Def.StationName,
		TransmitterFormID = station.EntityId,
	};

	/// <summary>Radio stations the actor currently picks up, enrolling the actor on every open station on the way.</summary>
	public IEnumerable<RadioStation> StationsFor(Actor? actor)
	{
		if (actor?.Session is null)
			yield break;

		foreach (Station station in stations.Values.ToList())
		{
			if (station.OpenToAll && !actor.IsInCharGen)
			{
				// Detection is set directly here and no Pip-Boy detection message is sent. The
				// station reaches the caller through the returned list instead. An owner enrolled
				// through its quest teller keeps that entry.
				if (!station.Owners.TryGetValue(actor.EntityId, out Owner? known) || known.Teller is null)
					station.Owners[actor.EntityId] = new Owner { Session = actor.Session, Detected = InRange(station, actor) };
				ArmRangeTimer();
			}

			if (station.Owners.TryGetValue(actor.EntityId, out Owner? owner) && owner.Detected)
				yield return ToRadioStation(station);
		}
	}

	void ArmRangeTimer()
	{
		// Only one range timer exists at a time, and 0 means none is scheduled.
		if (rangeTimer != 0 || !stations.Values.Any(NeedsRangeChecks))
			return;

		rangeTimer = world.TimerService.CreateTimer(RangeCheckSeconds, _ =>
		{
			// The handle is cleared before the checks so the ArmRangeTimer call at the end can
			// schedule the next round. Rounds continue only while some station needs checks.
			rangeTimer = 0;
			foreach (Station station in stations.Values.Where(NeedsRangeChecks).ToList())
				foreach (var (player, owner) in station.Owners.ToList())
				{
					if (owner.Session is null || owner.Session.IsDisconnected)
					{
						// Disconnected owners without a teller, which are open-station enrolments,
						// are dropped. Teller-backed owners stay until Unregister removes them.
						if (owner.Teller is null)
							station.Owners.Remove(player);
						continue;
					}

					Actor? actor = owner.Actor;
					if (actor is not null)
						UpdateDetection(station, player, InRange(station, actor));
				}

			ArmRangeTimer();
		}, false);
	}

	/// <summary>A station needs range checks while it has owners and either a range cap or a connected owner not yet detecting it</summary>
	static bool NeedsRangeChecks(Station station)
		=> station.Owners.Count > 0 && ((station.Def.Flags & XrdoIgnoresDistance) == 0 && station.Def.MaxDistance > 0
		|| station.Owners.Values.Any(owner => !owner.Detected && owner.Session is not null && !owner.Session.IsDisconnected));

	/// <summary>The broadcast scene an alias airs by default: one that begins at the quest's current stage, else one flagged
	/// to begin on quest start, else a lone broadcast scene not bound to a stage</summary>
	static SCEN? DefaultProgram(StoryTeller.StoryTeller teller, uint aliasId)
	{
		// Sorting by FormID keeps the choice the same from call to call.
		List<SCEN> broadcasts = (teller.Plan?.Scenes ?? [])
			.Where(IsBroadcastScene)
			.Where(scene => SceneTargetsAlias(scene, aliasId))
			.OrderBy(scene => scene.FormID)
			.ToList();

		// Stage 0 never selects a scene. A lone broadcast scene is used only when its begin stage
		// is 0 or 0xFFFF.
		SCEN? step = broadcasts.FirstOrDefault(scene => scene.SetParentQuestStage?.OnBegin is { } stage && stage == teller.CurrentStage && teller.CurrentStage != 0)
			?? broadcasts.FirstOrDefault(scene => scene.SceneFlags.HasFlag(SceneFlags.Begin_On_Quest_Start))
			?? (broadcasts.Count == 1 && (broadcasts[0].SetParentQuestStage?.OnBegin ?? 0) is 0 or ushort.MaxValue
				? broadcasts[0]
				: null);

		return step;
	}

	static bool SceneTargetsAlias(SCEN scene, uint aliasId)
		=> scene.Actions.Any(action => action.Type == SceneActionType.Dialogue_Radio
			&& (action.ActorId < 0 || action.ActorId == (int)aliasId));

	void StartProgram(Station station, SCEN? scene)
	{
		// Pending timers of the previous program are deleted before the new one is scheduled.
		StopProgram(station);
		station.Scene = scene;
		// Bumping the cycle makes every callback still queued for the previous program stale:
		// PlayLine, LineFinished, FinishProgram and the restart timer all compare against the
		// cycle they captured and do nothing on a mismatch.
		station.Cycle++;
		// Cleared so that a null scene leaves the station free for raw sounds.
		station.BusyUntil = 0;
		if (scene is null)
			return;

		// A scene that starts itself again repeats on this station
		station.Loop = scene.Actions.Any(action => action.Type == SceneActionType.Scene_Dialogue_StartScene_Radio
			&& action.StartSceneActionPayload?.Scenes?.Any(entry => entry.Scene == scene.FormID) == true);

		// Phases conditioned on the radio tune only advance listeners who are tuned in
		station.TuneGated = scene.PhaseList?.Any(phase => (phase.Conds ?? []).Concat(phase.CompletionConds ?? []).Any(IsRadioCondition)) == true;

		bool broadcast = IsBeaconScene(scene!);
		List<Line> lines = broadcast ? BeaconLine(station, scene!) : BuildLines(station, scene!);

		if (lines.Count == 0)
		{
			Logging.Write(LogLevel.RADIO, "QuestRadio: scene 0x{0:X8} on 0x{1:X8} has no playable radio audio", scene!.FormID, station.Def.RefForm);
			// With nothing to air, a plain program finishes at once so its callback still runs.
			// Looping and beacon programs never finish, so their callback stays pending.
			if (!station.Loop && !broadcast)
				FinishProgram(station, station.Cycle);

			return;
		}

		int cycle = station.Cycle;
		// Only owners tuned in when the program starts are marked as listening for this cycle.
		// Tune-gated stages go only to them, which is why NotifyTuned restarts the program.
		foreach ((uint player, Owner listener) in station.Owners)
			if (IsTunedTo(player, station))
				listener.ListeningCycle = cycle;

		double delay = 0;
		foreach (Line scheduled in lines)
		{
			// Offset 0 runs inline rather than through the timer queue
			if (delay <= 0)
				PlayLine(station, scheduled, cycle);
			else
				station.Timers.Add(world.TimerService.CreateTimer(delay, _ => PlayLine(station, scheduled, cycle), false));

			// Lines run back to back, each taking at least half a second. For lines of 2.4 s and
			// 0.2 s, the first plays at 0 and finishes at 2.4, and the second plays at 2.4 and
			// finishes at 2.9.
			delay += Math.Max(0.5, scheduled.Duration);
			station.Timers.Add(world.TimerService.CreateTimer(delay, _ => LineFinished(station, scheduled, cycle), false));
		}

		// BusyUntil is in the same millisecond units as world.Timestamp. With the 2.9 s above it
		// lands 2900 past now, and TryPlaySound refuses raw sounds until then.
		station.BusyUntil = world.Timestamp + (uint)(delay * 1000);

		// Looping and beacon programs restart after their last line; others finish
		if (station.Loop || broadcast)
			station.Timers.Add(world.TimerService.CreateTimer(delay + (broadcast ? 0.1 : 1.0),
				_ => { if (station.Cycle == cycle && station.Owners.Count > 0) StartProgram(station, station.Scene); }, false));
		else
			station.Timers.Add(world.TimerService.CreateTimer(delay, _ => FinishProgram(station, cycle), false));
	}

	/// <summary>Runs a station's finish callback once, and only while the program that set it is still the active cycle.</summary>
	static void FinishProgram(Station station, int cycle)
	{
		if (station.Cycle != cycle || station.OnFinished is not { } onFinished)
			return;

		station.OnFinished = null;
		onFinished();
	}

	void StopProgram(Station station)
	{
		foreach (uint timer in station.Timers)
			world.TimerService.Delete(timer);

		station.Timers.Clear();
	}

	/// <summary>Gathers the station's radio actions in phase order and resolves each to its voiced responses or its raw sound.</summary>
	List<Line> BuildLines(Station station, SCEN scene)
	{
		List<Line> lines = [];
		foreach (SceneAction action in scene.Actions.Where(action => action.Type == SceneActionType.Dialogue_Radio
			&& (action.ActorId < 0 || action.ActorId == (int)station.Def.AliasId))
			.OrderBy(action => action.StartPhase).ThenBy(action => action.Index))
		{
			uint topic = action.RadioActionPayload?.Topic ?? 0;
			uint infoForm = PickInfo(station, topic);
			bool voiced = infoForm != 0 && AddVoiceLines(lines, infoForm) > 0;
			// A raw sound stands in when no voice airs, but only if there is no topic or an INFO
			// was chosen. A topic whose INFOs all fail airs nothing.
			if (!voiced && (topic == 0 || infoForm != 0))
			{
				uint sound = action.RadioActionPayload?.PlaySound ?? 0;
				if (sound != 0)
					lines.Add(new Line { Sound = sound, Duration = SoundLength(sound), LastOfInfo = true });
			}
		}

		return lines;
	}

	/// <summary>The first owner with a quest and an actor stands in for the whole station's conditions</summary>
	uint PickInfo(Station station, uint topic)
	{
		// Owners enrolled without a teller, such as open-station ones, are skipped when choosing
		// whose conditions decide.
		Owner? listener = station.Owners.Values.FirstOrDefault(o => o.Teller is not null && o.Actor is not null);
		return PickInfo(topic, info => InfoPasses(info, station.QuestFormId, station.LineFilter, listener?.Actor, listener?.Teller));
	}

	uint PickInfo(uint topic, Func<INFO, bool> passes)
	{
		if (topic == 0)
			return 0;

		// A topic without an INFO list may itself be an INFO
		List<uint>? infos = world.DataService.GetDialogueData(topic)?.InfoId;
		if (infos is null || infos.Count == 0)
			return world.DataService.Get<INFO>(topic) is null ? 0u : topic;

		List<INFO> passing = [];
		foreach (uint infoId in infos)
		{
			INFO? info = world.DataService.Get<INFO>(infoId);
			if (info is not null && passes(info))
				passing.Add(info);
		}

		if (passing.Count == 0)
			return 0;

		// A first candidate with conditions, or a lone candidate, wins; otherwise any one of the condition-free candidates
		return passing[0].Conditions?.Count > 0 || passing.Count == 1
			? passing[0].FormID
			: passing.Where(info => info.Conditions is null || info.Conditions.Count == 0).ToList()[MersenneRandom.Random(0, passing.Where(info => info.Conditions is null || info.Conditions.Count == 0).ToList().Count)].FormID;
	}

	/// <summary>An INFO without conditions always passes; otherwise the line filter decides, or the listener's conditions when there is no filter</summary>
	bool InfoPasses(INFO info, uint questFormId, Func<INFO, bool>? lineFilter, Actor? listener, StoryTeller.StoryTeller? teller)
	{
		// Condition-free INFOs always pass. A line filter overrides the INFO's own conditions, and
		// with neither a filter nor a listener the INFO passes.
		if (info.Conditions is null || info.Conditions.Count == 0)
			return true;
		if (lineFilter is not null)
			return lineFilter(info);
		if (listener is null)
			return true;

		var conditionData = new StoryManagerEventData
		{
			actor = listener, targetActor = listener, owningQuestFormId = questFormId, QuestInstanceId = teller?.InstanceID ?? 0,
			questStageDoneResolver = stage => teller?.HasStage((ushort)stage)
		};
		return world.StoryManager.CheckConditions(info.Conditions, conditionData, 0, 0);
	}

	/// <summary>The INFOs and durations a scene's radio actions would air for the teller's player, without airing them</summary>
	public List<(uint InfoId, double Duration)> LinesFor(StoryTeller.StoryTeller? teller, SCEN? scene)
	{
		List<(uint InfoId, double Duration)> result = [];
		Actor? listener = teller?.Owner?.ActiveActor;
		if (scene?.Actions is null || listener is null)
			return result;

		foreach (SceneAction action in scene.Actions.Where(action => action.Type == SceneActionType.Dialogue_Radio)
			.OrderBy(action => action.StartPhase).ThenBy(action => action.Index))
		{
			uint infoForm = PickInfo(action.RadioActionPayload?.Topic ?? 0, candidate => InfoPasses(candidate, teller!.QuestFormID, null, listener, teller));
			if (infoForm == 0)
				continue;

			List<Line> lines = [];
			AddVoiceLines(lines, infoForm);
			// An INFO with no resolved voice files is counted as 3 seconds.
			result.Add((infoForm, lines.Count > 0 ? lines.Sum(line => line.Duration) : 3.0));
		}

		return result;
	}

	/// <summary>Adds one line per voiced response of an INFO, resolving each response fuz through the BA2 audio duration table</summary>
	int AddVoiceLines(List<Line> lines, uint infoForm)
	{
		INFO? info = world.DataService.Get<INFO>(infoForm);
		if (info?.Responses is null)
			return 0;

		int count = 0;
		foreach (INFO.ResponsesStruct response in info.Responses)
		{
			// INFO 0x0001A2B3, response 1, gives "0001A2B3_1.fuz".
			string file = infoForm.ToString("X8") + "_" + response.Responsedata.Responsenumber.ToString() + ".fuz";
			BA2HashXRef? xref = world.GetAudioDuration(file);
			if (xref is null)
			{
				Logging.Write(LogLevel.RADIO, "QuestRadio: no audio xref for {0}", file);
				continue;
			}

			// FirstOfInfo marks the first response that resolved to audio. Responses without an
			// audio entry are skipped.
			lines.Add(new Line { Info = infoForm, DirHash = xref.DirectoryHash, FileHash = xref.NameHash, Duration = xref.AudioDuration, FirstOfInfo = count == 0 });
			count++;
		}

		if (count > 0)
			lines[^1].LastOfInfo = true;

		return count;
	}

	/// <summary>A beacon scene has phases conditioned on distance and more than two radio sound actions</summary>
	static bool IsBeaconScene(SCEN scene)
	{
		bool conditioned = scene.PhaseList?.Any(phase => phase.Conds?.Any(c => c.Function == GetDistanceFunction) == true) == true;
		// Distance-conditioned phases alone aren't enough; the scene needs more than two raw-sound
		// radio actions.
		return conditioned && scene.Actions.Count(action => action.Type == SceneActionType.Dialogue_Radio && (action.RadioActionPayload?.PlaySound ?? 0) != 0) > 2;
	}

	/// <summary>Picks the one radio sound of a beacon scene whose phase distance bands all hold for the listener, else the last one</summary>
	List<Line> BeaconLine(Station station, SCEN scene)
	{
		List<SceneAction> lines = scene.Actions
			.Where(action => action.Type == SceneActionType.Dialogue_Radio && (action.RadioActionPayload?.PlaySound ?? 0) != 0)
			.OrderBy(action => action.StartPhase)
			.ToList();
		if (lines.Count == 0)
			return [];

		float? d = ListenerDistanceToTarget(station);
		// The last sound airs when no band matches or the distance is unknown.
		SceneAction selected = lines[^1];
		if (d is { } distance)
			foreach (SceneAction candidate in lines)
			{
				// The candidate's phase distance conditions are its band
				List<CTDA.ConditionsStruct>? bands = scene.PhaseList?.ElementAtOrDefault((int)candidate.StartPhase)?.Conds?
					.Where(c => c.Function == GetDistanceFunction).ToList();
				// Every distance band of the phase must hold. Bands of >= 1000 and < 3000 accept a
				// distance of 2000.
				if (bands is { Count: > 0 } && bands.All(band => Compare((float)distance, band)))
				{
					selected = candidate;
					break;
				}
			}

		uint sound = selected.RadioActionPayload!.PlaySound;
		return [new Line { Sound = sound, Duration = SoundLength(sound), LastOfInfo = true }];
	}

	/// <summary>Distance from the quest's TargetMarker alias to the first tuned owner, else the first owner</summary>
	float? ListenerDistanceToTarget(Station station)
	{
		Owner? owner = station.Owners.FirstOrDefault(pair => IsTunedTo(pair.Key, station)).Value
			?? station.Owners.FirstOrDefault().Value;
		StoryTeller.StoryTeller? teller = owner?.Teller;
		Actor? actor = teller?.Owner?.ActiveActor;
		if (actor is null)
			return null;

		uint target = teller!.AliasNamed("TargetMarker");
		if (target == uint.MaxValue)
			return null;

		uint reference = teller.AliasReferenceFormId(target);
		Vector3 marker;
		if (reference is 0)
			return null;
		else if (world.ObjectManager.Contains(reference))
			marker = world.ObjectManager[reference].Position;
		else if (world.DataService.Get<REFR>(reference) is { } markerRef)
			marker = markerRef.Position.ToVector3();
		else
			return null;

		return Vector3.Distance(marker, actor.Position);
	}

	/// <summary>
	/// The comparison operator is read from Type with the low five bits shifted off. For example,
	/// Type 0x60 gives 3, which means "greater than or equal".
	/// </summary>
	static bool Compare(float value, CTDA.ConditionsStruct condition) => (condition.Type >> 5) switch
	{
		0 => value == condition.Comparisonvalue,
		1 => value != condition.Comparisonvalue,
		2 => value > condition.Comparisonvalue,
		3 => value >= condition.Comparisonvalue,
		4 => value < condition.Comparisonvalue,
		5 => value <= condition.Comparisonvalue,
		_ => false,
	};

	/// <summary>Reads a radio sound's wav file name off its SNDR record and resolves the wav to its xwm through the BA2 table</summary>
	double SoundLength(uint soundForm)
	{
		SNDR? sound = world.DataService.Get<SNDR>(soundForm);
		if (sound is null || string.IsNullOrEmpty(sound.Soundfiles))
			return 3.0;

		// A sound file "Sound\Radio\Beep.wav" is looked up as "beep.xwm".
		string file = Path.GetFileName(sound.Soundfiles).Replace(".wav", ".xwm").ToLower();
		BA2HashXRef? xref = world.GetAudioDuration(file);
		return xref is not null && xref.AudioDuration > 0 ? xref.AudioDuration : 3.0;
	}

	void PlayLine(Station station, Line line, int cycle)
	{
		if (station.Cycle != cycle || station.Object is null)
			return;

		SetAudio(station, line);
		if (line.Info != 0 && line.FirstOfInfo)
			ApplyInfoStage(station, line.Info, true, cycle);
	}

	/// <summary>Switches a station between a fuz and a raw sound and pushes the matching component update</summary>
	void SetAudio(Station station, Line line)
	{
		bool sound = line.Sound != 0;
		// Only touch the file component when airing a file or clearing one that is on air
		if (!sound || station.HasFile)
			station.Object!.UpdateComponent<RadioFileComponent>(item =>
			{
				item.DirId = sound ? 0 : (uint)line.DirHash;
				item.FileId = sound ? 0 : (uint)line.FileHash;
				item.ExtId = sound ? 0 : FuzExtensionHash;
				item.ElapsedFileTime = 0;
				item.ServerTimeMS = world.Timestamp;
			});

		// Likewise only touch the sound component when airing a sound or clearing one that is on air
		if (sound || station.CurrentSound != 0)
			station.Object!.UpdateComponent<RadioSoundComponent>(item =>
			{
				item.PlayingSound = line.Sound;
				item.ElapsedSoundTime = 0;
				item.ServerTimeMS = world.Timestamp;
			});

		// Station state is updated only after both pushes because the conditions above read the
		// previous state.
		station.HasFile = !sound;
		station.CurrentSound = line.Sound;
	}

	/// <summary>At an INFO's final response line, fires the INFO's completion stage</summary>
	void LineFinished(Station station, Line line, int cycle)
	{
		if (station.Cycle != cycle || !line.LastOfInfo || line.Info == 0)
			return;

		ApplyInfoStage(station, line.Info, false, cycle);
	}

	/// <summary>Applies the quest stage an INFO sets on <paramref name="start" /> or at completion to every listening owner</summary>
	void ApplyInfoStage(Station station, uint infoForm, bool start, int cycle)
	{
		// A missing INFO or stage record yields -1, and non-positive stages are ignored.
		int stage = world.DataService.Get<INFO>(infoForm)?.Setparentqueststage is { } tiqs ? (start ? tiqs.Onstart : tiqs.Oncompletion) : -1;
		if (stage <= 0)
			return;

		// A tune-gated program only advances owners who heard this cycle on the frequency
		foreach (var (player, owner) in station.Owners.ToList())
		{
			Actor? actor = owner.Actor;
			if (owner.Teller is null || actor is null)
				continue;

			// Programs that aren't tune-gated advance every owner that has a teller and an actor.
			if (!station.TuneGated || (owner.ListeningCycle == cycle && IsTunedTo(player, station)))
				TopicInfoScriptRunner.ApplyQuestStage(world, station.QuestFormId, stage, actor,
					$"radio INFO 0x{infoForm:X8} TIQS {(start ? "start" : "completion")} on 0x{station.EntityId:X8}");
		}
	}

	/// <summary>Applies the stages of every radio-conditioned phase of the station's scene whose conditions all hold for the
	/// listener, skipping stages the listener's quest already has</summary>
	void ApplyTunedPhaseStages(Station station, Owner owner, Actor actor)
	{
		if (owner.Teller is null)
			return;

		foreach (SCEN.ScenePhase phase in station.Scene?.PhaseList ?? [])
		{
			List<CTDA.ConditionsStruct> conditions = (phase.Conds ?? []).Concat(phase.CompletionConds ?? []).ToList();
			if (!conditions.Any(IsRadioCondition))
				continue;

			if (!conditions.All(band => RadioConditionPasses(band, owner, actor)))
				continue;

			foreach (int stage in new int[] { phase.ParentStageOnStart, phase.ParentStageOnCompletion })
				if (stage > 0 && stage < 0xFFFF && !owner.Teller.HasStage((ushort)stage))
					TopicInfoScriptRunner.ApplyQuestStage(world, station.QuestFormId, stage, actor, $"radio scene 0x{station.Scene!.FormID:X8} tuned phase");
		}
	}

	static bool IsRadioCondition(CTDA.ConditionsStruct condition) => condition.Function
		is RadioOnFunction or RadioFrequencyFunction;

	/// <summary>Evaluates a radio-on, radio-frequency or stage-done condition for one listener; any other function fails</summary>
	bool RadioConditionPasses(CTDA.ConditionsStruct condition, Owner owner, Actor actor)
	{
		float value = condition.Function switch
		{
			RadioOnFunction => tunedFrequency.ContainsKey(actor.EntityId) ? 1 : 0,
			RadioFrequencyFunction => tunedFrequency.TryGetValue(actor.EntityId, out float dialed) ? dialed : 0,
			GetStageDoneFunction => owner.Teller!.HasStage((ushort)condition.Paramone) ? 1 : 0,
			_ => float.NaN
		};

		// A frequency is compared within the tuner's tolerance
		if (condition.Function == RadioFrequencyFunction && SameFrequency(value, condition.Comparisonvalue))
			value = condition.Comparisonvalue;

		return !float.IsNaN(value) && Compare(value, condition);
	}

	bool IsTunedTo(uint player, Station station)
		=> tunedFrequency.TryGetValue(player, out float frequency) && SameFrequency(frequency, station.Def.Frequency);

	public bool IsPlayerTunedTo(uint player, float frequency)
		=> tunedFrequency.TryGetValue(player, out float tuned) && SameFrequency(tuned, frequency);

	/// <summary>
	/// Two frequencies match when they differ by less than the tuner's tolerance.
	/// </summary>
	static bool SameFrequency(float a, float b) => Math.Abs(a - b) < FrequencyTolerance;

	sealed class Transmitter
	{
		public uint AliasId, RefForm, StationName, Flags, BaseForm;
		public float Frequency, MaxDistance;
		public Vector3 Position, Rotation;
	}

	sealed class Owner
	{
		public AccountSession? Session;
		public StoryTeller.StoryTeller? Teller;
		public bool Detected;
		public Actor? Actor => Session?.ActiveActor;
		/// <summary>
		/// A value of -1 never equals a cycle, since a program's cycle is at least 1.
		/// </summary>
		public int ListeningCycle = -1;
	}

	sealed class Line
	{
		public uint Info, Sound;
		public long DirHash, FileHash;
		public double Duration;
		public bool FirstOfInfo, LastOfInfo;
	}

	sealed class Station
	{
		public Transmitter Def = null!;
		public TesObject? Object;
		public uint EntityId, QuestFormId;
		public bool OpenToAll;
		public Func<INFO, bool>? LineFilter;
		public SCEN? Scene;
		public bool Loop, TuneGated;
		public int Cycle;
		/// <summary>
		/// BusyUntil is in world.Timestamp milliseconds.
		/// </summary>
		public uint BusyUntil, CurrentSound;
		public bool HasFile;
		public Action? OnFinished; // run once when the current program finishes
		public readonly Dictionary<uint, Owner> Owners = new();
		public readonly List<uint> Timers = new();
	}
}
