/*
 * Sets up to two quest radio transmitters and keeps each player's list of audible stations
 * current. Init looks up each transmitter reference and spawns it in Appalachia. It records the
 * transmitter's frequency, range and message form in parallel lists, and builds its playlist from
 * the responses of an INFO record that have a known audio duration. A timer for each transmitter
 * schedules one RadioFileComponent update per track, at cumulative offsets. Tick runs at least a
 * second apart and compares every peer's distance to each spawned transmitter. It adds or removes
 * the station, queues the updated station list and notifies the Pip-Boy controller.
 */
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Logic.Data.Models.DBModels;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System;
using System.Numerics;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    public class RS01_Contact_RadioQuest : QuestBase
    {
        /// <summary>
        /// Parallel lists in which index a refers to the same transmitter in each list, because
        /// Init appends one entry to every list for each reference it finds. If the first reference
        /// is missing, the second transmitter sits at index 0.
        /// </summary>
        private readonly List<float> frequency = [];
        private readonly List<float> mindistance = [];
        private readonly List<float> maxdistance = [];
        private readonly List<uint> transmitterId = [];
        private readonly List<uint> messageFormID = [];
        /// <summary>
        /// Playlists for the first and second transmitter; they stay empty when the reference or
        /// its INFO record is missing.
        /// </summary>
        private List<PlayListEntry> transmitter1 = [];
        private List<PlayListEntry> transmitter2 = [];

        /// <summary>
        /// Seconds accumulated since Tick last ran its proximity pass. Starting at 10 lets the very
        /// first Tick pass the one-second check at once instead of waiting.
        /// </summary>
        private float lastUpdate = 10;

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = (FormIndexLists.Quests)308;

            base.Init(eventData);

            Common.Logging.Write(Common.LogLevel.Developer, $"Server creating instance of QUST_00399C29 - RS01_Contact_RadioQuest");

            // Transmitter setup runs only if this QUST record exists; otherwise every list stays
            // empty and the loop in Tick runs zero times.
            var here = WorldState.DataService.Get<QUST>(1923684);
            if (here != null)
            {
                var refr = WorldState.DataService.Get<REFR>(1923738);
                if (refr != null)
                {
                    frequency.Add(refr.Radio.Frequency);
                    mindistance.Add( refr.Radio.Minweakdistance);
                    maxdistance.Add(refr.Radio.Maxweakdistance);
                    transmitterId.Add(refr.FormID);
                    messageFormID.Add(1923762);
                    // Spawns a live object from the reference's record at its stored position and
                    // rotation; Tick later looks the object up by the same refr.FormID.
                    var transmitter = WorldState.ObjectManager.CreateAndSpawnObject(refr.FormID, 0, refr.Reference, 1f, refr.Rotation.ToVector3(), refr.Position.ToVector3(), WorldStateService.Appalachia, 1);
                    transmitter.EnableComponent<Data.Snapshots.Components.RadioFileComponent>();
                    transmitter1 = PopulateRadioTrackList(1923701);
                    // The summed track durations become the delay of the outer timer below; e.g.
                    // tracks of 30, 45 and 20 give 95, and an empty playlist gives 0.
                    double totalMusicLength = 0;
                    foreach (var playlistEntry in transmitter1)
                    {
                        totalMusicLength += playlistEntry.duration;
                    }
                    transmitter.EnableComponent<Data.Snapshots.Components.ExtraDataCoreSnapshotComponent>();
                    transmitter.IsQuestItem = true;

                    // Attaches text-display extra data that ties the spawned object to this
                    // quest's index and form ID.
                    transmitter.UpdateComponent<Data.Snapshots.Components.ExtraDataCoreSnapshotComponent>(item =>
                    {
                        item.AddExtraDatas(
                        [
                            new Data.Snapshots.Messages.ExtraData.ExtraDataTextDisplayData()
                                {
                                    QuestFormIndex = (uint)this.QuestIndex,
                                    MessageFormIndex1 = 431,
                                    MessageFormIndex2 = 0,
                                    QuestInstanceId = 0,
                                    ServerHandle = uint.MaxValue,
                                    EntityID = QuestFormID,
                                    ResetOverrideName = false,
                                    CustomID = 0,
                                    StreamingDataSequenceNumber = 1
                                }
                        ]);
                    });

                    // Once totalMusicLength has elapsed, the callback schedules every track at its
                    // offset from the playlist start: with durations 30, 45 and 20 the inner
                    // timers fire after 0, 30 and 75.
                    WorldState.TimerService.CreateTimer(totalMusicLength, (id) =>
                    {
                        double trackOffset = 0; // reset to 0 for radio 1
                        foreach (var track in transmitter1)
                        {
                            // Copied into a per-iteration local because trackOffset is one
                            // variable shared by all the closures; capturing it directly would
                            // hand every timer the final sum.
                            double trackDelay = trackOffset;
                            WorldState.TimerService.CreateTimer(trackDelay, (a) =>
                            {
                                SendRadioFileComponent(transmitter, track, trackDelay);
                            });
                            trackOffset += track.duration;
                        }
                    },true,false,true);


                }


                // The second transmitter repeats the same steps with its own reference, message
                // form and INFO record, whether or not the first was found.
                refr = WorldState.DataService.Get<REFR>(3866293);
                if (refr != null)
                {
                    frequency.Add(refr.Radio.Frequency);
                    mindistance.Add(refr.Radio.Minweakdistance);
                    maxdistance.Add(refr.Radio.Maxweakdistance);
                    transmitterId.Add(refr.FormID);
                    messageFormID.Add(3867634);
                    var transmitter = WorldState.ObjectManager.CreateAndSpawnObject(refr.FormID, 0, refr.Reference, 1f, refr.Rotation.ToVector3(), refr.Position.ToVector3(), WorldStateService.Appalachia, 1);
                    transmitter.EnableComponent<Data.Snapshots.Components.RadioFileComponent>();
                    transmitter2 = PopulateRadioTrackList(3866285);
                    double totalMusicLength = 0;
                    foreach (var playlistEntry in transmitter2)
                    {
                        totalMusicLength += playlistEntry.duration;
                    }
                    transmitter.EnableComponent<Data.Snapshots.Components.ExtraDataCoreSnapshotComponent>();
                    transmitter.IsQuestItem = true;

                    transmitter.UpdateComponent<Data.Snapshots.Components.ExtraDataCoreSnapshotComponent>(item =>
                    {
                        item.AddExtraDatas(new List<Data.Snapshots.Messages.ExtraData.ExtraDataBase>
                        {
                                new Data.Snapshots.Messages.ExtraData.ExtraDataTextDisplayData()
                                {
                                    QuestFormIndex = (uint)this.QuestIndex,
                                    MessageFormIndex1 = 0,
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


                    WorldState.TimerService.CreateTimer(totalMusicLength, (id) =>
                    {
                        double trackOffset = 0; // reset to 0 for radio 2
                        foreach (var track in transmitter2)
                        {
                            double trackDelay = trackOffset;
                            WorldState.TimerService.CreateTimer(trackDelay, (a) =>
                            {
                                SendRadioFileComponent(transmitter, track, trackDelay);
                            });
                            trackOffset += track.duration;
                        }
                    }, true, false, true);

                }

            }
        }

        /// <summary>
        /// Turns an INFO record's responses into playlist entries. Each response maps to a file
        /// named from the INFO form ID as eight hex digits plus the response number, e.g. form
        /// 0x0000ABCD with response 2 gives "0000ABCD_2.fuz". Its hashes and duration come from the
        /// audio-duration lookup, and a missing INFO record yields an empty list.
        /// </summary>
        private List<PlayListEntry> PopulateRadioTrackList(uint infoForm)
        {
            List<PlayListEntry> result = [];

            var info = WorldState.DataService.Get<INFO>(infoForm);
            if (info != null)
            {
                foreach (var response in info.Responses)
                {
                    var fileName = $"{info.FormID:X8}_{response.Responsedata.Responsenumber}.fuz";
                    var xref = WorldState.GetAudioDuration(fileName);
                    if (xref == null)
                    {
                        // No known duration for this file, so it can't be queued; skip only this track.
                        Common.Logging.Write(Common.LogLevel.Warning, $"RS01 radio: no audio-duration xref for {fileName} (skipping track)");
                        continue;
                    }

                    result.Add(new PlayListEntry { fileHash = xref.NameHash, directoryHash = xref.DirectoryHash, duration = xref.AudioDuration });
                }
            }

            return result;
        }

        /// <summary>
        /// Points the transmitter's RadioFileComponent at one track's directory and file hashes and
        /// restarts playback at elapsed time 0; the long hashes are narrowed to uint.
        /// </summary>
        private void SendRadioFileComponent(TesObject transmitter, PlayListEntry track, double delay)
        {
            transmitter.UpdateComponent<Data.Snapshots.Components.RadioFileComponent>(item =>
            {
                item.DirId = (uint)track.directoryHash;
                item.FileId = (uint)track.fileHash;
                item.ExtId = 0x766177; // wav
                item.ElapsedFileTime = 0;
                // Adds the track's offset to the current server timestamp; the cast drops any
                // fraction, so an offset of 30.7 adds 30.
                item.ServerTimeMS = WorldState.Timestamp + (uint)delay;
            });
        }

        /// <summary>
        /// Runs the proximity pass at most once per second of accumulated deltaTime. The counter
        /// resets to 0 rather than subtracting 1, so leftover time is dropped: 1.3 s restarts at 0,
        /// not 0.3.
        /// </summary>
        public override void Tick(float deltaTime)
        {
            lastUpdate += deltaTime;
            if (lastUpdate < 1) return;
            lastUpdate = 0;

            // Clamps the loop to the shortest of the four lists it indexes, so none of
            // transmitterId, messageFormID, frequency or maxdistance is read out of range.
            var count = transmitterId.Count;
            if (count > messageFormID.Count)
                count = messageFormID.Count;
            if (count > frequency.Count)
                count = frequency.Count;
            if (count > maxdistance.Count)
                count = maxdistance.Count;

            for (int a = 0; a < count; ++a)
            {
                var localTransmitterId = transmitterId[a];
                // Transmitters whose spawned object the ObjectManager doesn't return are skipped
                // for this pass.
                var transmitter = WorldState.ObjectManager[localTransmitterId];
                if (transmitter == null) continue;
                var transmitterPos = transmitter.Position;
                var localFrequency = frequency[a];
                var localMessageId = messageFormID[a];
                var localMaxDistance = maxdistance[a];

                var peers = WorldState.ActorManager.GetPeers();
                foreach (var session in peers)
                {
                    // Peers with no active actor or no radio map are skipped.
                    var targetActor = session?.ActiveActor;

                    if (targetActor == null)
                        continue;
                    var radios = targetActor.radioTransmitters;
                    if (radios == null)
                        continue;
                    // The comparison is strict, so a player exactly at localMaxDistance counts as
                    // out of range.
                    if (Vector3.Distance(transmitterPos, targetActor.Position) < localMaxDistance)
                    {
                        // Only a change of state sends anything; a player who already holds the
                        // station inside range, or lacks it outside, gets no message on this pass.
                        if (!radios.ContainsKey(localTransmitterId))
                        {
                            radios.TryAdd(localTransmitterId, new Data.Snapshots.Messages.AddRadioStationMessage.RadioStation()
                            {
                                StationFreq = localFrequency,
                                StationMessageID = localMessageId,
                                Stat = true,
                                TransmitterFormID = localTransmitterId,
                            });
                            // The message carries every station now in the player's map, not just
                            // the added one, with FirstUpdate false.
                            WorldState.QueueService.Queue(session, Data.Snapshots.MessageTransformer.New<Data.Snapshots.Messages.AddRadioStationMessage>(item =>
                            {
                                item.FirstUpdate = false;
                                item.AddedStationFrequencies = radios.Select(item => item.Value).ToList();
                            }));
                            WorldState.PipBoyController.TransmitterDetection(session, localTransmitterId, (FormIndexLists.MessagesForms)localMessageId, localFrequency, true, false);
                        }
                    }
                    else
                    {
                        if (radios.ContainsKey(localTransmitterId))
                        {
                            radios.Remove(localTransmitterId, out _);
                            // Resends the remaining stations, a list that is empty once the player
                            // is out of range of every transmitter.
                            WorldState.QueueService.Queue(session, Data.Snapshots.MessageTransformer.New<Data.Snapshots.Messages.AddRadioStationMessage>(item =>
                            {
                                item.FirstUpdate = false;
                                item.AddedStationFrequencies = radios.Select(item => item.Value).ToList();
                            }));
                            // Leaving range reverses the two detection flags used on entry (false,
                            // true instead of true, false).
                            WorldState.PipBoyController.TransmitterDetection(session, localTransmitterId, (FormIndexLists.MessagesForms)localMessageId, localFrequency, false, true);
                        }
                    }
                }
            }
        }

        public override void ActorJoinQuest(AccountSession session)
        {
            session.ActiveActor.GetQuestInstance(QuestIndex);

            Common.Logging.Write(Common.LogLevel.Developer, $"Actor {session.ActiveActor.EntityId.ToHex()} has joined QUST_001D5A64 - RS01_Contact_RadioQuest");
        }

        public override void QuestObjectives(QuestObjects objects, Actor actor)
        {

        }

        public override void QuestStages(QuestObjects objects, Actor actor)
        {
        }

        public override FormIndexLists.Quests GetQuestIndex() => this.QuestIndex;
        public override uint GetQuestFormID() => QuestFormID;
    }


    /// <summary>
    /// Playlist entry holding the audio file's directory and file hashes and its duration, which
    /// Init sums and uses as timer offsets.
    /// </summary>
    internal class PlayListEntry
    {
        public long fileHash { get; set; }
        public long directoryHash { get; set; }
        public double duration { get; set; }
        public double elapsed { get; set; }
        public bool playing { get; set; }
    }

}
