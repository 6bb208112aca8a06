using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Models.DBModels;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.ESM.SubSignatures;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Quest.Base
{
	/// <summary>
	/// A radio station quest: a story-manager quest that spawns a transmitter REFR and plays
	/// songs / talk scenes from the quest's script (songsData).
	///
	///   station     TryGetStation hands out the AddRadioStationMessage entry for this station.
	///   broadcast   RadioSoundComponent + RadioFileComponent, written straight onto the
	///               server transmitter; the component snapshot is what clients receive.
	///   rotation    a random track at a time, scheduled on WorldState.TimerService.
	/// </summary>
	public abstract class RadioStationQuestBase : QuestBase
	{
		/// <summary>The transmitter REFR this station broadcasts through (null until Init spawns it).</summary>
		protected TesObject transmitter;
		/// <summary>The transmitter's form id.</summary>
		protected uint transmitterFormId;
		/// <summary>Station frequency, straight from the transmitter's radio data.</summary>
		protected float frequency;
		/// <summary>Radio data inner distance; forwarded as minWeakDistance.</summary>
		protected float minWeakDistance;
		/// <summary>Radio data outer distance; forwarded as maxWeakDistance.</summary>
		protected float maxWeakDistance;

		/// <summary>Master quest script whose songsData property lists the station's scenes.</summary>
		protected virtual string MasterScriptName => "RadioGeneral_MasterScript";
		/// <summary>RefAlias name of the transmitter reference in the quest.</summary>
		protected virtual string TransmitterAliasName => "Host";
		/// <summary>The sound currently on the air; 0 while talk is playing.</summary>
		public uint CurrentSong { get; private set; }

		/// <summary>True when this station owns the given transmitter form.</summary>
		public bool OwnsTransmitter(uint formId)
		{
			// Before the spawn, transmitter is null, so no form id matches, including the default
			// 0.
			return transmitter != null && transmitterFormId == formId;
		}

		/// <summary>
		/// A spawned transmitter with an empty playlist is not on air.
		/// </summary>
		public bool OnAir => transmitter != null && Playlist.Count > 0;

		protected readonly List<RadioTrack> Playlist = new();
		uint songTimerId = 0;
		int playRun = 0;

		public override void Init(StoryManagerEventData eventData)
		{
			QuestIndex = RadioQuestIndex;
			base.Init(eventData);
			Logging.Write(LogLevel.DEBUG, "Server creating instance of {0} <{1}> (radio station)", TypeHelpers.ToHex(QuestFormID), GetType().Name);

			uint transmitterRef = ResolveTransmitterReference();
			if (transmitterRef == 0)
			{
				Logging.Write(LogLevel.ERROR, "Radio quest {0} has no '{1}' transmitter alias - station will not spawn", TypeHelpers.ToHex(QuestFormID), TransmitterAliasName);
				return;
			}
			// On failure no playlist is built, so OnAir stays false and PlaySong does nothing.
			if (!SpawnTransmitter(transmitterRef))
			{
				return;
			}
			// An empty playlist is not an error. The station still reports through TryGetStation
			// but never airs anything.
			BuildPlaylist();
			PlaySong();
		}

		/// <summary>
		/// The transmitter reference alias: the one named TransmitterAliasName, or - when that
		/// alias is missing - the quest's first reference alias.
		/// </summary>
		uint ResolveTransmitterReference()
		{
			Server76.Logic.ESM.Signatures.QUST quest = getQuest;
			// If the named alias is missing, the first reference alias is used. No aliases, or an
			// alias with no forced reference, yields 0, which Init treats as no transmitter.
			return ((quest?.RefAliases?.FirstOrDefault(a => a.Name == TransmitterAliasName)
				?? quest?.RefAliases?.FirstOrDefault())?.ForcedReference ?? 0u);
		}

		bool SpawnTransmitter(uint transmitterRef)
		{
			Server76.Logic.ESM.Signatures.REFR transmitterRefr = WorldState.DataService.Get<Server76.Logic.ESM.Signatures.REFR>(transmitterRef);
			if (transmitterRefr == null)
			{
				Logging.Write(LogLevel.ERROR, "Radio quest {0} transmitter REFR {1} not found", TypeHelpers.ToHex(QuestFormID), TypeHelpers.ToHex(transmitterRef));
				return false;
			}
			// Without radio data, frequency and both distances stay 0.
			frequency = transmitterRefr.Radio?.Frequency ?? 0f;
			minWeakDistance = transmitterRefr.Radio?.Minweakdistance ?? 0f;
			maxWeakDistance = transmitterRefr.Radio?.Maxweakdistance ?? 0f;
			transmitterFormId = transmitterRefr.FormID;

			// An object already known to the ObjectManager is reused rather than spawned a second
			// time.
			transmitter = WorldState.ObjectManager.Contains(transmitterRefr.FormID)
				? WorldState.ObjectManager[transmitterRefr.FormID]
				: WorldState.ObjectManager.CreateAndSpawnObject(transmitterRefr.FormID, 0, transmitterRefr.Reference, 1.0f,
					transmitterRefr.Rotation.ToVector3(), transmitterRefr.Position.ToVector3(), Services.ServiceClasses.WorldStateService.Appalachia);
			transmitter.EnableComponent<RadioSoundComponent>();
			transmitter.EnableComponent<RadioFileComponent>();
			transmitter.EnableComponent<ExtraDataCoreSnapshotComponent>();
			transmitter.IsQuestItem = true;

			// ServerTimeMS on both synced components: observers estimate the broadcast's
			// playback progress from the send time.
			transmitter.UpdateComponent<RadioSoundComponent>(item =>
			{
				// The transmitter starts silent. PlaySong, called next in Init, puts the first
				// segment on the air.
				item.PlayingSound = 0;
				item.ElapsedSoundTime = 0;
				item.ServerTimeMS = WorldState.Timestamp;
			});
			// Floats this station's StationName (messages entry) on the transmitter for
			// clients in range.
			transmitter.UpdateComponent<ExtraDataCoreSnapshotComponent>(item =>
			{
				item.AddExtraDatas(new List<ExtraDataBase>()
				{
					new ExtraDataTextDisplayData
					{
						QuestFormIndex = (uint)QuestIndex,
						MessageFormIndex1 = (uint)StationName,
						MessageFormIndex2 = 0,
						QuestInstanceId = 0,
						ServerHandle = uint.MaxValue,
						EntityID = QuestFormID,
						ResetOverrideName = false,
						CustomID = 0,
						StreamingDataSequenceNumber = 1
					}
				});
			});
			Logging.Write(LogLevel.DEBUG, "Radio quest {0} spawned transmitter {1} freq {2} (weak {3}-{4})", TypeHelpers.ToHex(QuestFormID), TypeHelpers.ToHex(transmitterFormId), frequency, minWeakDistance, maxWeakDistance);
			return true;
		}

		/// <summary>The quest index this station runs as.</summary>
		protected abstract Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests RadioQuestIndex { get; }
		/// <summary>
		/// The station's message form - the station entry's message id and the floating name
		/// shown on the transmitter.
		/// </summary>
		protected abstract Server76.Logic.Common.FormIDRemapper.FormIndexLists.MessagesForms StationName { get; }

		/// <summary>The AddRadioStationMessage entry for this station; false until the transmitter is spawned.</summary>
		public bool TryGetStation(out AddRadioStationMessage.RadioStation station)
		{
			if (transmitter == null)
			{
				station = null;
				return false;
			}
			station = new AddRadioStationMessage.RadioStation
			{
				Stat = true, // serverSide: the invisible server-placed station, not a static to adopt
				StationFreq = frequency,
				StationMessageID = StationName.GetFormID(),
				TransmitterFormID = transmitterFormId
			};
			return true;
		}

		/// <summary>Builds the playlist from the "Track" scenes in the master script's songsData property.</summary>
		void BuildPlaylist()
		{
			VMAD virtualMachineAdapter = getQuest?.Virtualmachineadapter;
			if (virtualMachineAdapter == null)
			{
				return;
			}
			foreach (VMAD.ScriptStruct script in virtualMachineAdapter.Scripts)
			{
				if (script.Scriptname != MasterScriptName)
				{
					continue;
				}
				foreach (VMAD.VmadPropertyStruct playlistProperty in script.Properties)
				{
					if (playlistProperty.Propertyname != "songsData")
					{
						continue;
					}
					foreach (VMAD.ScriptpropertiesStruct row in playlistProperty.Data.ScriptArray)
					{
						foreach (VMAD.VmadPropertyStruct rowProperty in row.Properties)
						{
							if (rowProperty.Propertyname != "Track")
							{
								continue;
							}
							AddTrackFromScene(rowProperty.Data.ObjectData.FormID);
						}
					}
				}
			}
			Logging.Write(LogLevel.DEBUG, "Radio quest {0} built playlist of {1} tracks", TypeHelpers.ToHex(QuestFormID), Playlist.Count);
		}

		/// <summary>
		/// Turns one scene into a track: its song radio action with the talk topics in the phases
		/// before and after it, or - without a song - all its talk topics in authored order.
		/// </summary>
		void AddTrackFromScene(uint sceneFormId)
		{
			// A zero form id or a scene that can't be found adds no track.
			if (sceneFormId == 0)
			{
				return;
			}
			Server76.Logic.ESM.Signatures.SCEN scene = WorldState.DataService.Get<Server76.Logic.ESM.Signatures.SCEN>(sceneFormId);
			if (scene == null)
			{
				return;
			}
			List<SceneAction> radioActions = scene.Actions.Where(action => action.Type == SceneActionType.RadioActions).ToList();
			// Only the first radio action with a sound becomes the song. Any other sounds in the
			// scene are not played.
			SceneAction song = radioActions.FirstOrDefault(action => (action.RadioActionPayload?.PlaySound ?? 0u) != 0u);
			if (song == null)
			{
				// a talk-only segment is just its topics in authored phase order
				List<uint> endtableTopics = radioActions
					.Where(action => (action.RadioActionPayload?.Topic ?? 0u) != 0u)
					.OrderBy(action => action.StartPhase).ThenBy(action => action.Index)
					.Select(action => action.RadioActionPayload.Topic).ToList();
				if (endtableTopics.Count > 0)
				{
					Playlist.Add(new RadioTrack { TalkTopics = endtableTopics });
				}
				return;
			}
			// the intro/outro segments are whatever RadioActions topics sit in the phases
			// before/after the song phase.
			SceneAction intro = radioActions.FirstOrDefault(action => (action.RadioActionPayload?.Topic ?? 0u) != 0u && action.StartPhase < song.StartPhase);
			SceneAction outro = radioActions.FirstOrDefault(action => (action.RadioActionPayload?.Topic ?? 0u) != 0u && action.StartPhase > song.StartPhase);
			uint soundForm = song.RadioActionPayload.PlaySound;
			Playlist.Add(new RadioTrack
			{
				Sound = soundForm,
				Length = ResolveSoundLength(soundForm),
				IntroTopic = intro?.RadioActionPayload.Topic ?? 0,
				IntroActionIndex = intro?.Index ?? 0,
				IntroConditions = PhaseConditions(scene, intro),
				OutroTopic = outro?.RadioActionPayload.Topic ?? 0,
				OutroConditions = PhaseConditions(scene, outro)
			});
		}

		static List<Server76.Logic.ESM.SubSignatures.CTDA.ConditionsStruct> PhaseConditions(Server76.Logic.ESM.Signatures.SCEN scene, SceneAction action)
		{
			// The phase is looked up by the action's StartPhase. A missing phase list or an
			// out-of-range index gives no conditions, which always passes.
			return action == null ? new List<Server76.Logic.ESM.SubSignatures.CTDA.ConditionsStruct>()
				: scene.PhaseList?.ElementAtOrDefault((int)action.StartPhase)?.Conds
				?? new List<Server76.Logic.ESM.SubSignatures.CTDA.ConditionsStruct>();
		}

		/// <summary>
		/// Interprets a SCEN conditions block against server state. Only GetRandomPercent
		/// (77) and GetEventData (550) are modelled; conditions on any other function are skipped.
		/// </summary>
		bool PhasePasses(List<Server76.Logic.ESM.SubSignatures.CTDA.ConditionsStruct> conditions, bool introPlayed, uint introActionIndex)
		{
			foreach (Server76.Logic.ESM.SubSignatures.CTDA.ConditionsStruct condition in conditions)
			{
				float current;
				switch ((Server76.Logic.Papyrus.Enums.PapyrusFunctionIndex)condition.Function)
				{
				case Server76.Logic.Papyrus.Enums.PapyrusFunctionIndex.GetRandomPercent:
					// A fresh number is drawn for each evaluation, so the same track can take a
					// different branch on each airing.
					current = MersenneRandom.Random(0, 100);
					break;
				case Server76.Logic.Papyrus.Enums.PapyrusFunctionIndex.GetEventData:
					// true when the intro played and its action index is the one tested
					current = introPlayed && condition.Paramtwo == introActionIndex ? 1f : 0f;
					break;
				// An unmodelled function neither fails nor passes the phase. A list of only such
				// conditions, or an empty list, returns true.
				default:
					continue;
				}
				// Bit 0x04 of Type makes the condition compare against a global instead of the
				// literal value. A missing global compares as 0.
				float comparison = (condition.Type & 0x04) == 0 ? condition.Comparisonvalue : WorldState.DataService.Get<Server76.Logic.ESM.Signatures.GLOB>(condition.Comparisonglobal)?.Fltv ?? 0;
				// The top three bits of Type select the operator: 0 is ==, 1 is !=, 2 is >, 3 is
				// >=, 4 is <, 5 is <=. Any other code passes.
				bool passes = (condition.Type >> 5) switch
				{
					0 => current == comparison,
					1 => current != comparison,
					2 => current > comparison,
					3 => current >= comparison,
					4 => current < comparison,
					5 => current <= comparison,
					_ => true
				};
				// Conditions are ANDed: the first one that fails rejects the whole phase.
				if (!passes)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>Voice segments for one radio topic: one randomly picked INFO, each of its responses resolved to its .fuz file.</summary>
		List<RadioSegment> VoiceSegments(uint topic)
		{
			List<RadioSegment> segments = new();
			// A topic without dialogue data adds no segment.
			List<uint> infoIds = WorldState.DataService.GetDialogueData(topic)?.InfoId;
			if (infoIds == null || infoIds.Count == 0)
			{
				return segments;
			}
			// One INFO is drawn per call, so the same topic can air different lines each time.
			uint chosenInfo = infoIds[MersenneRandom.Random(0, infoIds.Count)];
			IEnumerable<Server76.Logic.ESM.Signatures.INFO.ResponsesStruct> responses = WorldState.DataService.Get<Server76.Logic.ESM.Signatures.INFO>(chosenInfo)?.Responses;
			foreach (Server76.Logic.ESM.Signatures.INFO.ResponsesStruct response in responses ?? Enumerable.Empty<Server76.Logic.ESM.Signatures.INFO.ResponsesStruct>())
			{
				// The voice file name is the INFO form id as 8 uppercase hex digits, an underscore
				// and the response number. For example, INFO 0x0001A2B3 response 1 gives
				// "0001A2B3_1.fuz". Responses with no audio entry are dropped, so a topic can
				// yield fewer segments than responses, or none.
				BA2HashXRef path = WorldState.GetAudioDuration(chosenInfo.ToString("X8") + "_" + response.Responsedata.Responsenumber.ToString() + ".fuz");
				if (path != null)
				{
					segments.Add(new RadioSegment { DirHash = path.DirectoryHash, FileHash = path.NameHash, Seconds = path.AudioDuration });
				}
			}
			return segments;
		}

		double ResolveSoundLength(uint soundForm)
		{
			Server76.Logic.ESM.Signatures.SNDR sound = WorldState.DataService.Get<Server76.Logic.ESM.Signatures.SNDR>(soundForm);
			if (sound == null || string.IsNullOrEmpty(sound.Soundfiles))
			{
				return 0;
			}
			// the esm names the .wav; the xwm is what ships and what the client plays
			string fileName = System.IO.Path.GetFileName(sound.Soundfiles).Replace(".wav", ".xwm").ToLower();
			return WorldState.GetAudioDuration(fileName)?.AudioDuration ?? 0;
		}

		const uint FuzExtensionHash = 0x766177;

		/// <summary>
		/// Starts a random track: its talk topics, or optional intro talk, the song and optional
		/// outro talk. A song without a known length airs for 180 seconds.
		/// </summary>
		void PlaySong()
		{
			if (transmitter == null || Playlist.Count == 0)
			{
				return;
			}
			// Every call makes a new run, so pending segment and next-track timers from any
			// earlier call are dropped.
			int run = ++playRun; // superseded runs stand down
			// Tracks are drawn independently, so the same track can repeat back to back.
			RadioTrack track = Playlist[MersenneRandom.Random(0, Playlist.Count)];
			List<RadioSegment> schedule = new();
			// Song tracks have no TalkTopics, so this loop only fills talk-only tracks.
			foreach (uint topic in track.TalkTopics)
			{
				schedule.AddRange(VoiceSegments(topic));
			}
			if (track.Sound == 0)
			{
				// an empty schedule would re-enter PlaySong right away; a one-second beat keeps
				// the rotation paced.
				if (schedule.Count == 0)
				{
					schedule.Add(new RadioSegment { Seconds = 1 });
				}
				ScheduleSegments(schedule, run);
				return;
			}
			bool introPlayed = false;
			// The intro is tested with introPlayed false, so a GetEventData condition on the intro
			// phase always compares 0.
			if (track.IntroTopic != 0 && PhasePasses(track.IntroConditions, false, 0))
			{
				List<RadioSegment> introSegments = VoiceSegments(track.IntroTopic);
				schedule.AddRange(introSegments);
				// the outro's conditions test whether the intro action actually played
				introPlayed = introSegments.Count > 0;
			}
			// A length of 1 second or less counts as unknown. Lengths 0 and 1 both air for 180 s,
			// while 1.5 airs as 1.5.
			schedule.Add(new RadioSegment { Sound = track.Sound, Seconds = track.Length > 1 ? track.Length : 180 });
			if (track.OutroTopic != 0 && PhasePasses(track.OutroConditions, introPlayed, track.IntroActionIndex))
			{
				schedule.AddRange(VoiceSegments(track.OutroTopic));
			}
			ScheduleSegments(schedule, run);
		}

		/// <summary>
		/// Airs the first segment now and each following one on its own timer, offset by the
		/// segments before it; a final timer starts the next track. Timers of a superseded run
		/// do nothing.
		/// </summary>
		void ScheduleSegments(List<RadioSegment> segments, int run)
		{
			double offset = 0;
			foreach (RadioSegment segment in segments)
			{
				RadioSegment scheduled = segment;
				// Only the first segment has offset 0, because each step adds at least 0.5, so it
				// airs immediately and the rest go on timers.
				if (offset <= 0)
				{
					Air(scheduled);
				}
				else
				{
					WorldState.TimerService.CreateTimer(offset, _ =>
					{
						// playRun only grows. Once a later PlaySong call bumps it, every timer
						// from this run returns without airing anything.
						if (run == playRun)
						{
							Air(scheduled);
						}
					}, false, true);
				}
				// Each segment takes at least half a second of the timeline, so zero-length
				// segments never share an offset. For example, segments of 4 s, 0 s and 200 s air
				// at 0, 4 and 4.5 s, and the next track starts at 204.5 + 0.5 = 205 s.
				offset += Math.Max(0.5, segment.Seconds);
			}
			// The extra half second leaves a gap after the last segment before the next random
			// track starts.
			songTimerId = WorldState.TimerService.CreateTimer(offset + 0.5, _ =>
			{
				if (run == playRun)
				{
					PlaySong();
				}
			});
		}

		void Air(RadioSegment segment)
		{
			bool song = segment.Sound != 0;
			CurrentSong = segment.Sound;
			// a voice file carries the .fuz extension hash; a song clears the file fields.
			transmitter.UpdateComponent<RadioFileComponent>(item =>
			{
				// The hashes are held as long, and the cast keeps only the low 32 bits for the
				// component.
				item.DirId = song ? 0 : (uint)segment.DirHash;
				item.FileId = song ? 0 : (uint)segment.FileHash;
				item.ExtId = song ? 0 : FuzExtensionHash;
				item.ElapsedFileTime = 0;
				item.ServerTimeMS = WorldState.Timestamp;
			});
			transmitter.UpdateComponent<RadioSoundComponent>(item =>
			{
				item.PlayingSound = segment.Sound;
				item.ElapsedSoundTime = 0;
				item.ServerTimeMS = WorldState.Timestamp;
			});
		}

		public override void Tick(float deltaTime)
		{
			// schedule lives in WorldState.TimerService; nothing to advance in the quest itself.
		}

		/// <summary>
		/// Joining a station only logs; the live state reaches the actor through the
		/// transmitter's components.
		/// </summary>
		public override void ActorJoinQuest(AccountSession session)
		{
			Logging.Write(LogLevel.DEBUG, "Actor {0} sees radio station {1} <{2}>", TypeHelpers.ToHex(session.ActiveActor.EntityId), TypeHelpers.ToHex(QuestFormID), GetType().Name);
		}

		public override void QuestObjectives(QuestObjects objects, Server76.Logic.World.Classes.Actor actor)
		{
			// radio stations have no objectives to show
		}

		public override void QuestStages(QuestObjects objects, Server76.Logic.World.Classes.Actor actor)
		{
			// radio stations have no stage progression
		}

		public override FormIndexLists.Quests GetQuestIndex() => QuestIndex;
		public override uint GetQuestFormID() => QuestFormID;
	}

	/// <summary>
	/// One playable track: the song (0 for a talk-only segment) and the talk topics that open,
	/// close, or make up the segment. The phase conditions are captured at build time.
	/// </summary>
	public sealed class RadioTrack
	{
		/// <summary>RadioActionPayload.PlaySound - the SNDR form; 0 for a talk-only segment.</summary>
		public uint Sound { get; set; }
		/// <summary>Song length in seconds; 0 when unknown.</summary>
		public double Length { get; set; }
		/// <summary>The topic played before the song; 0 for none.</summary>
		public uint IntroTopic { get; set; }
		/// <summary>The intro's SCEN action index, which the outro's conditions test GetEventData against.</summary>
		public uint IntroActionIndex { get; set; }
		public List<Server76.Logic.ESM.SubSignatures.CTDA.ConditionsStruct> IntroConditions { get; set; } = new();
		public uint OutroTopic { get; set; }
		public List<Server76.Logic.ESM.SubSignatures.CTDA.ConditionsStruct> OutroConditions { get; set; } = new();
		/// <summary>Topics with no song phase, played as one segment in authored order.</summary>
		public List<uint> TalkTopics { get; set; } = new();
	}

	/// <summary>One contiguous stretch of the station's broadcast.</summary>
	sealed class RadioSegment
	{
		public long DirHash { get; set; }
		public long FileHash { get; set; }
		/// <summary>0 for a voice segment.</summary>
		public uint Sound { get; set; }
		public double Seconds { get; set; }
	}

	/// <summary>
	/// A class can carry several node attributes, and subclasses do not inherit them.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
	public sealed class StoryManagerQuestNodeAttribute : Attribute
	{
		public StoryManagerQuestNodeAttribute(string nodeEditorId, uint questFormId)
		{
			NodeEditorId = nodeEditorId;
			QuestFormId = questFormId;
		}

		public string NodeEditorId { get; }
		public uint QuestFormId { get; }

		/// <summary>
		/// Max cell-grid distance (XY) between the player's cell and the node's
		/// location cell. 0 = exact.
		/// </summary>
		public int LocationCellTolerance { get; set; }
	}
}
