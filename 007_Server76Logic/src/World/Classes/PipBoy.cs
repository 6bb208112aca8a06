/*
 * Runs the server side of the Pip-Boy radio. One object spawned in the constructor carries the
 * receiver, sound, file and text-display components that the handlers write to. PickSong starts a
 * self-renewing timer loop that draws a random entry from a fixed song pool and restarts the sound
 * on that object. AddRadioDataToPipboy fills the actor's radioTransmitters dictionary and sends
 * the station list. TunePipboyReceiverResponse later looks a frequency up in that dictionary,
 * restarts the matching transmitter's sound or file, and advances quests whose tune-radio script
 * matches. The remaining handlers copy Pip-Boy on/off, light and activity state into outgoing
 * messages or snapshot components.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Server76.Common.Common;
using static Server76.Logic.Data.Snapshots.Messages.AddRadioStationMessage;


namespace Server76.Logic.World.Classes {
    /// <summary>
    /// Holds the world state it was built with and the one object it spawns. All receiver, sound
    /// and file updates made by the methods below go to that object, except those the tune handler
    /// sends to transmitter objects.
    /// </summary>
    public class PipBoy {
        private readonly WorldStateService worldState;
        
        /// <summary>
        /// Song chosen by the latest PickSong call, or 0 until PickSong first runs.
        /// GetCurrentSongForTransmitter returns it for transmitter 576669, and AddRadioDataToPipboy
        /// replays it when no quest station owns that transmitter.
        /// </summary>
        public uint AppalachiaRadioSongID;
        /// <summary>
        /// Id of the timer created by the most recent PickSong call; each new pick overwrites it.
        /// </summary>
        public uint RadioTimerID;
        /// <summary>
        /// Reset to zero on every tune request.
        /// </summary>
        public uint SongElapsedTime;
        
        /// <summary>
        /// Pool PickSong draws from; each entry pairs a sound id with the length passed to the
        /// timer that triggers the next pick.
        /// </summary>
        private readonly List<RadioSongObj> radiosongs;
        /// <summary>
        /// Filled in step with radiosongs, one entry per song added in the constructor.
        /// </summary>
        private readonly List<RadioDJ> radiointrooutro;
        
        /// <summary>
        /// Spawned once in the constructor and never replaced, so every method here updates the
        /// same object.
        /// </summary>
        private readonly TesObject pipboyBase;
        
        public PipBoy(WorldStateService service) {
            worldState = service;
            // The first argument, 576669, is the same value that later methods treat as this
            // radio's base transmitter id.
            pipboyBase = worldState.ObjectManager.CreateAndSpawnObject(576669, 202803859, 247340, 1f, new Vector3(0f, 0f, 4.18f), new Vector3(-105522.8f, 92578.49f, 14356.71f), WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false, LockLevel.Invalid, false, false, false, 0, WorldSpaceSignature.Commonwealth, null, null, 0, true, false, 0f, false, 0, false, 0, false, false, false, false, false, 1f, false, 0, false);
            // The next four components are the ones later methods update on this object: receiver,
            // file, sound and extra text data.
            pipboyBase.EnableComponent<RadioReceiverComponent>();
            pipboyBase.EnableComponent<RadioFileComponent>();
            pipboyBase.EnableComponent<RadioSoundComponent>();
            pipboyBase.EnableComponent<ExtraDataCoreSnapshotComponent>();
            pipboyBase.IsQuestItem = true;

            radiosongs = new List<RadioSongObj>();
            radiointrooutro = new List<RadioDJ>();

            // Each song line is followed by a matching intro/outro line, so both lists keep the
            // same length and order.
            radiosongs.Add(new RadioSongObj { song = 4109916, length = 145 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4682154, length = 151 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109904, length = 197 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109877, length = 185 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109906, length = 182 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109878, length = 181 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109895, length = 189 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109879, length = 129 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 3729186, length = 136 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109920, length = 152 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109908, length = 157 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109910, length = 177 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109900, length = 149 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109909, length = 143 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109917, length = 140 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109880, length = 189 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109892, length = 133 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 5227537, length = 179 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 5601330, length = 176 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109901, length = 188 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109881, length = 182 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109911, length = 146 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109921, length = 124 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109912, length = 238 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109888, length = 136 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109889, length = 183 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109890, length = 174 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109891, length = 180 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109913, length = 184 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109914, length = 185 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109882, length = 186 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878968, outro = 0xFFFFFFFF });

            radiosongs.Add(new RadioSongObj { song = 4109884, length = 167 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878901, outro = 5878900 });

            radiosongs.Add(new RadioSongObj { song = 4109883, length = 185 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109918, length = 200 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 3729188, length = 159 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109928, length = 166 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109929, length = 95 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 3729192, length = 173 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109915, length = 152 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 3729189, length = 177 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109930, length = 153 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109885, length = 152 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 3729190, length = 158 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109886, length = 148 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109896, length = 141 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109899, length = 168 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109894, length = 158 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 3729193, length = 155 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });

            radiosongs.Add(new RadioSongObj { song = 4109902, length = 173 });
            radiointrooutro.Add(new RadioDJ { song = 4109885, intro = 5878886, outro = 5878953 });
        }
        
        /// <summary>
        /// Resets the elapsed counter and tells QuestRadio about the tune before looking anything
        /// up. A station matches only if its StationFreq equals the requested frequency exactly as
        /// a float. When nothing matches, no component or tuning message is sent, but quests are
        /// still notified.
        /// </summary>
        public void TunePipboyReceiverResponse(AccountSession session, TunePipboyReceiverRequest msg) {
            var actor = session.ActiveActor;


            SongElapsedTime = 0;
            worldState.QuestRadio?.NotifyTuned(actor, msg.Frequency);
            // FirstOrDefault on the dictionary yields a default pair (Key 0, Value null) when no
            // station matches, which the null check below relies on.
            var getTransmitter = session.ActiveActor.radioTransmitters.Where(item => item.Value.StationFreq == msg.Frequency).FirstOrDefault();
            if (getTransmitter.Value is not null) {
                pipboyBase.UpdateComponent<RadioReceiverComponent>(item => {
                    item.BestTransmitter = getTransmitter.Key;
                    item.Frequency = msg.Frequency;
                    item.Active = true;
                });
                // A result of 0 means none of the song sources owns this transmitter, so the file
                // branch below is tried instead.
                var song = GetCurrentSongForTransmitter(getTransmitter.Key);
                if (song != 0 && worldState.ObjectManager.Contains(getTransmitter.Key)) {
                    // Restarts the transmitter's sound from zero, stamped with the current server
                    // time.
                    worldState.ObjectManager[getTransmitter.Key].UpdateComponent<RadioSoundComponent>(item => {
                        item.PlayingSound = song;
                        item.ElapsedSoundTime = 0;
                        item.ServerTimeMS = worldState.Timestamp;
                    });
                } else if (worldState.ObjectManager.Contains(getTransmitter.Key)) {
                    // Voice-style transmitters carry a file rather than a sound; the log records
                    // whether that component is missing, empty or present.
                    var currentFile = worldState.ObjectManager[getTransmitter.Key].GetComponent<RadioFileComponent>();
                    Logging.Write(LogLevel.Information, "Radio tune: voice transmitter {0} freq {1} — RadioFileComponent {2} (Dir {3} File {4} Ext {5})",
                        getTransmitter.Key.ToHex(), msg.Frequency,
                        currentFile == null ? "MISSING" : (currentFile.FileId == 0 ? "EMPTY (playlist never populated it)" : "present"),
                        currentFile?.DirId ?? 0, currentFile?.FileId ?? 0, currentFile?.ExtId ?? 0);
                    // Only a populated file (FileId not 0) is rewritten. It keeps the same ids but
                    // restarts its elapsed time at zero with a fresh timestamp.
                    if (currentFile != null && currentFile.FileId != 0) {
                        worldState.ObjectManager[getTransmitter.Key].UpdateComponent<RadioFileComponent>(item => {
                            item.DirId = currentFile.DirId;
                            item.FileId = currentFile.FileId;
                            item.ExtId = currentFile.ExtId;
                            item.ElapsedFileTime = 0;
                            item.ServerTimeMS = worldState.Timestamp;
                        });
                    }
                }
                // Confirms the tuning to the client only when a matching station was found.
                worldState.QueueService.Queue(session.ActiveActor.Session, MessageTransformer.New<ServerSetPipboyTuningMessage>(item => { item.PipboyTunedFrequency = msg.Frequency; }));
            }
            NotifyQuestsOfRadioTune(actor, msg.Frequency);
            Logging.Write(LogLevel.Debug, "Actor {0}, radio freq set to {1}", actor.EntityId.ToHex(), msg.Frequency.ToString());
        }
        
        
        /// <summary>
        /// Advances every quest whose DefaultQuestOnTuneRadioScript matches the tuned frequency
        /// to the script's target stage, then notifies the story tellers of the tune.
        /// </summary>
        private void NotifyQuestsOfRadioTune(Actor actor, float frequency) {
            // Without quest instances there is nothing to advance, and story tellers are not told
            // of the tune either.
            if (actor?.QuestInstances == null) {
                return;
            }

            // Copying the keys keeps the loop valid even if the collection changes while stages
            // are being set.
            foreach (Quests questkey in actor.QuestInstances.Keys.ToList()) {
                // A zero form means the quest has no QUST record, so it is skipped.
                uint questform = worldState.DataService.GetQUSTForm((uint)questkey);
                if (questform == 0) {
                    continue;
                }

                List<ScriptStruct> scripts = worldState.DataService.Get<Server76.Logic.ESM.Signatures.QUST>(questform)?.Virtualmachineadapter?.Scripts;
                if (scripts == null) {
                    continue;
                }

                foreach (ScriptStruct script in scripts) {
                    if (!string.Equals(script.Scriptname, "DefaultQuestOnTuneRadioScript", StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }

                    float? radioFrequency = null;
                    int? stageToSet = null;
                    int? requiredStage = null;
                    int? disableStage = null;
                    // Missing properties stay null, so the checks below can tell an unset value
                    // from zero.
                    foreach (VmadPropertyStruct property in script.Properties) {
                        switch (property.Propertyname) {
                            case "RadioFrequency": radioFrequency = property.Data.FloatData; break;
                            case "StageToSet": stageToSet = property.Data.Int32Data; break;
                            case "preReqStage": requiredStage = property.Data.Int32Data; break;
                            case "TurnOffStage": disableStage = property.Data.Int32Data; break;
                        }
                    }

                    // Both values are cut to whole numbers before comparing. For example, 96.2 and
                    // 96.8 both become 96 and match, while 95.9 and 96.0 do not.
                    if (!radioFrequency.HasValue || !stageToSet.HasValue || (int)radioFrequency.Value != (int)frequency) {
                        continue;
                    }

                    Server76.Logic.StoryTeller.StoryTeller story = worldState.StoryTellers.Get(actor.EntityId, questkey);
                    // Prefers the story teller's stage; the quest instance's stage is used only
                    // when no story teller exists for this actor and quest.
                    ushort current = story?.CurrentStage ?? (ushort)actor.QuestInstances[questkey].CurrentStage;
                    // preReqStage must equal the current stage exactly; being past it is not
                    // enough.
                    if (requiredStage.HasValue && current != requiredStage.Value) {
                        continue; // gating stage not reached yet
                    }

                    // For example, with TurnOffStage 50 the script fires at stage 40 but not at 50
                    // or 60.
                    if (disableStage.HasValue && current >= (uint)disableStage.Value) {
                        continue; // stage is past the disable point
                    }

                    // A matching script whose quest has no story teller passes every check but
                    // changes nothing.
                    if (story != null) {
                        story.SetStage((ushort)stageToSet.Value, true);
                        Server76.Logic.Common.Logging.Write(
                            Server76.Logic.Common.LogLevel.Verbose,
                            "DefaultQuestOnTuneRadioScript: actor {0} tuned to {1}, advancing {2} to stage {3}",
                            actor.EntityId.ToHex(), frequency, questkey, stageToSet.Value);
                    }
                }
            }

            // Runs once after all quests are checked, whether or not any stage was set.
            worldState.StoryTellers?.NotifyRadioTuned(actor, frequency);
        }
        
        
        /// <summary>
        /// Queues one detection message to the session. With the defaults, the station is reported
        /// as not detected and not fully removed.
        /// </summary>
        public void TransmitterDetection(AccountSession session, uint stationFormID, MessagesForms stationmsgid, float frequency, bool detected = false, bool remove = false) {
            worldState.QueueService.Queue(session, MessageTransformer.New<TransmitterDetectionMessage>(item => {
                item.StationDetected = detected;
                item.StationSourceFormID = stationFormID;
                item.StationNameID = (uint)stationmsgid;
                item.StationFreq = frequency;
                item.StationFullRemove = remove;
            }));
        }
        
    
        
        /// <summary>
        /// Sources are checked in a fixed order. A quest music station that owns the transmitter
        /// comes first, then the built-in transmitter 576669, then QuestRadio. Returns 0 when none
        /// of them applies.
        /// </summary>
        private uint GetCurrentSongForTransmitter(uint transmitterFormId) {
            var musicStation = MusicStationOwning(transmitterFormId);
            if (musicStation != null) {
                return musicStation.CurrentSong;            // quest-driven BGM
            }
            if (transmitterFormId == 576669u) {
                return AppalachiaRadioSongID;
            }
            if (worldState.QuestRadio?.OwnsTransmitter(transmitterFormId) == true) {
                return worldState.QuestRadio.CurrentSound(transmitterFormId);
            }
            return 0;
        }

        /// <summary>
        /// Returns the first active private radio-station quest that claims the transmitter, or
        /// null when none does.
        /// </summary>
        private RadioStationQuestBase MusicStationOwning(uint transmitterFormId) =>
            worldState.QuestManager.ActivePrivateQuests.Values.OfType<RadioStationQuestBase>().FirstOrDefault(q => q.OwnsTransmitter(transmitterFormId));

        
        /// <summary>
        /// Each call schedules its own follow-up for the chosen song's length, and the timer
        /// callback calls PickSong again. One call therefore keeps the loop running. Calling it
        /// again while a timer is pending starts a second chain, and RadioTimerID keeps only the
        /// newest id.
        /// </summary>
        public void PickSong() {
            // The drawn index is used for the id, the sound update and the timer length alike, so
            // all three refer to the same entry.
            var songnum = MersenneRandom.Random(0,radiosongs.Count);

            AppalachiaRadioSongID = radiosongs[songnum].song;

            pipboyBase.UpdateComponent<RadioSoundComponent>(item => {
                item.PlayingSound = radiosongs[songnum].song;
                item.ElapsedSoundTime = 0;
                item.ServerTimeMS = worldState.Timestamp;
            });

            RadioTimerID = worldState.TimerService.CreateTimer(radiosongs[songnum].length, id => {
                PickSong();
            });
        }
        
        /// <summary>
        /// Sends the requested enable flag back as both the on/off sound flag and the enabled
        /// state; the actor is read only for the log line.
        /// </summary>
        public void EnablePlayerPipboyResponse(AccountSession session, EnablePlayerPipboyRequest msg) {
            var actor = session.ActiveActor;


            worldState.QueueService.Queue(session, MessageTransformer.New<UpdatePipboyStatus>(item => {
                item.PlayOnOffSound = msg.Enable;
                item.Enable = msg.Enable;
            }));
            Logging.Write(LogLevel.Debug, "Actor {0}, EnablePlayerPipboyRequest received. PlayOnOffSound set to {1} ", actor.EntityId.ToHex(), msg.Enable);
        }
        
        /// <summary>
        /// Copies the client's light flag into the player snapshot component.
        /// </summary>
        public void RequestShowPipboyLight(AccountSession session, RequestShowPipboyLightFromServerMsg msg) {
            session.ActiveActor.UpdateComponent<PlayerCoreSnapshotComponent>(item => {
                item.PipboyLightOn = msg.m_showLight;
            });
        }
        /// <summary>
        /// Marks the Pip-Boy active whenever this message arrives; nothing in the message is read.
        /// </summary>
        public void UpdatePipboyActivityMsg(AccountSession session, UpdatePipboyActivityMsg msg) {
            session.ActiveActor.UpdateComponent<RemoteServerActorBehaviorComponent>(item => {
                item.BehaviorComponent.PipboyActive = true;
            });
            Logging.Write(LogLevel.Debug, "Actor {0}, UpdatePipboyActivityMsg received. Update Actor Behavior Pipboy Active", session.ActiveActor.EntityId.ToHex());
        }
        
        /// <summary>
        /// Entries are merged in a set order. TryAdd keeps any existing entry, so the base station
        /// and stations already present win over quest stations with the same id. QuestRadio
        /// stations are assigned by index and overwrite whatever was there. The full list, one
        /// detection message per station, and the receiver state are then sent in that order.
        /// </summary>
        public void AddRadioDataToPipboy(AccountSession session) {

            var transmitterBase = new AddRadioStationMessage.RadioStation {
                StationFreq = 109f,
                TransmitterFormID = 576669u,
                StationMessageID = 1670763u,
                Stat = true,
            };
            
            session.ActiveActor.radioTransmitters.TryAdd(transmitterBase.TransmitterFormID, transmitterBase);
            
            // Quests whose TryGetStation fails yield null and are filtered out before the merge.
            var questStations = worldState.QuestManager.ActivePrivateQuests.Values.OfType<RadioStationQuestBase>().Select(q => q.TryGetStation(out var s) ? s : null).Where(s => s is not null).ToList();
            foreach (var s in questStations) {
                session.ActiveActor.radioTransmitters.TryAdd(s.TransmitterFormID, s);
            }

            
            foreach (var r in worldState.QuestRadio?.StationsFor(session.ActiveActor) ?? Enumerable.Empty<AddRadioStationMessage.RadioStation>()) {
                session.ActiveActor.radioTransmitters[r.TransmitterFormID] = r;
            }

            // Sends every station the actor now has, not just the ones added in this call.
            worldState.QueueService.Queue(session, MessageTransformer.New<AddRadioStationMessage>(item => {
                item.FirstUpdate = true;
                item.AddedStationFrequencies = session.ActiveActor.radioTransmitters.Select(a => a.Value).ToList();
            }));

            // Iterating a copy of the values; each station is reported as detected.
            foreach (var transmitter in session.ActiveActor.radioTransmitters.Values.ToList()) {
                TransmitterDetection(session, transmitter.TransmitterFormID, (MessagesForms)transmitter.StationMessageID, transmitter.StationFreq, true);
            }

            // Tunes the receiver to the base station at 109 no matter what the actor had before.
            pipboyBase.UpdateComponent<RadioReceiverComponent>(item => {
                item.SoundOutputModelIndex = 597u;
                item.BestTransmitter = 576669u;
                item.Frequency = 109f;
                item.Volume = 5;
                item.Active = true;
            });
            
            // True only when a radio-station quest owns 576669 and reports itself on air.
            var questStationOnAir = MusicStationOwning(576669)?.OnAir ?? false;
            
            // When a quest station is on air, its sound is left as it is. Otherwise the sound
            // restarts at the last picked song and the file ids are cleared to 0. Both paths add
            // the text display.
            if (questStationOnAir) {
                AddAppalachiaTextDisplay();
            } else {
                pipboyBase.UpdateComponent<RadioSoundComponent>(item => {
                    item.PlayingSound = AppalachiaRadioSongID;
                    item.ElapsedSoundTime = 0;
                    item.ServerTimeMS = worldState.Timestamp;
                });
                pipboyBase.UpdateComponent<RadioFileComponent>(item => {
                    item.ExtId = 0u;
                    item.FileId = 0u;
                    item.DirId = 0u;
                    item.ServerTimeMS = worldState.Timestamp;
                    item.ElapsedFileTime = 0f;
                });
                AddAppalachiaTextDisplay();
            }
        }
        
        /// <summary>
        /// Adds one text-display extra data entry tied to entity 576669 to this object's extra data
        /// component.
        /// </summary>
        private void AddAppalachiaTextDisplay() {
            pipboyBase.UpdateComponent<ExtraDataCoreSnapshotComponent>(item => {
                item.AddExtraDatas(
                    new List<ExtraDataBase> {
                        new ExtraDataTextDisplayData {
                            QuestFormIndex = 297,
                            MessageFormIndex1 = 354,
                            MessageFormIndex2 = 0,
                            QuestInstanceId = 99,
                            ServerHandle = 4294967295,
                            EntityID = 576669,
                            ResetOverrideName = false,
                            CustomID = 0,
                            StreamingDataSequenceNumber = 1,
                        }
                    }
                );
            });
        }
        
        /// <summary>
        /// Overrides the sound until the next PickSong timer fires, because AppalachiaRadioSongID
        /// and the pending timer are left as they are. The session argument is not read.
        /// </summary>
        public void ForcePipboyRadioMusic(AccountSession session, uint formid) {
            pipboyBase.UpdateComponent<RadioSoundComponent>(item => {
                item.PlayingSound = formid;
                item.ElapsedSoundTime = 0;
                item.ServerTimeMS = worldState.Timestamp;
            });
        }
    }
}
