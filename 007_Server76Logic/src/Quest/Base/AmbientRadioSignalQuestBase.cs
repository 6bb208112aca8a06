using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.Quest.Base;

/// <summary>
/// Base class for ambient, radio-broadcast quests. A concrete quest only names the alias of its
/// transmitter reference; frequency, range, station name and the broadcast lines are read off the ESM.
///
/// Lifecycle: Init resolves the transmitter (alias → forced ref, or alias-ref-type → location →
/// CELL marker), spawns it, builds a playlist of the quest's SCEN radio lines with their audio
/// durations and starts playback. Tick tracks which players are in range and tells each client
/// when it gains or loses the signal.
/// </summary>
public abstract class AmbientRadioSignalQuestBase : QuestBase
{
    private const uint XrdoIgnoresDistance = 0x01;   // RadioData.Flags
    private const string DetectScript = "DefaultQuestOnRadioDetectedSendEvent";

    /// <summary>SCEN → RADIO action's NPC alias name (e.g. "Transmitter").</summary>
    protected abstract string TransmitterAliasName { get; }

    /// <summary>
    /// Subclass hook: quest-specific gate for the detection event. Returning false suppresses the
    /// DefaultQuestOnRadioDetectedSendEvent keyword for this player even though the signal is
    /// detected. Default true.
    /// </summary>
    protected virtual bool CanSendDetectionEvent(Actor actor) => true;

    // Playlist: SCEN dialogue lines, each with its audio duration, played round-robin.
    private sealed class RadioTrack
    {
        public long FileHash { get; set; }
        public long DirectoryHash { get; set; }
        public double Duration { get; set; }
    }

    private readonly List<RadioTrack> playlist = new();

    // Transmitter
    private TesObject? transmitter;
    private uint transmitterFormId;
    private uint stationName;            // MESG display name
    private float frequency;
    private float maxDistance;
    private bool ignoresDistance;

    /// <summary>
    /// Holds the players who were told they gained the signal. Tick compares against it to send
    /// only transitions.
    /// </summary>
    private readonly HashSet<uint> inRangePeers = new();   // entity ids currently getting the signal

    // DefaultQuestOnRadioDetectedSendEvent VMAD property pairs — read off the ESM at Init
    private uint detectionKeyword;      // MyStoryManagerKeyword — SM keyword fired on first pickup
    private uint completedActorValue;   // QuestCompletedActorValue — AVIF whose nonzero value latches "already detected"
    private uint activeKeyword;         // QuestActiveKeyword — KYWD whose presence mutes detection

    // Per-peer first-fire guard for the detection keyword while the peer stays in range.
    private readonly HashSet<uint> keywordFiredPeers = new();

    /// <summary>
    /// Subclass hook that narrows who can receive the signal. Returning false keeps a player out of
    /// range regardless of distance.
    /// </summary>
    protected virtual bool IsAudience(Actor actor) => true;

    public override void Init(StoryManagerEventData eventData)
    {
        base.Init(eventData);

        var transmitterAlias = getQuest?.RefAliases?.FirstOrDefault(a => a.Name == TransmitterAliasName);
        uint transmitterRef = ResolveTransmitterReference(transmitterAlias);
        // An early return leaves transmitter null, which makes PlayNextTrack and Tick do nothing.
        if (transmitterRef == 0)
        {
            Logging.Write(LogLevel.Debug, "{0}: could not resolve transmitter alias '{1}' — signal will not spawn",
                GetType().Name, TransmitterAliasName);
            return;
        }
        // The station name comes from the alias display name and is 0 when the alias has none.
        stationName = transmitterAlias?.DisplayName ?? 0;

        ReadDetectionScript();

        // The spawn must come before PlayNextTrack, which returns without scheduling anything
        // while transmitter is null.
        SpawnTransmitter(transmitterRef);
        BuildPlaylistFromScenes();
        PlayNextTrack();
    }

    // ----- Condition helpers (shared by concrete quests) -----

    /// <summary>VMAD property form by script+property name on the quest. 0 if missing.</summary>
    protected uint ScriptFormProperty(string scriptName, string propertyName)
    {
        // Returns 0 when the script, the property or its object data is absent.
        return getQuest?.Virtualmachineadapter?.Scripts?
            .FirstOrDefault(s => s.Scriptname == scriptName)?.Properties?
            .FirstOrDefault(p => p.Propertyname == propertyName)?.Data?.ObjectData?.FormID ?? 0;
    }

    /// <summary>
    /// The keyword is passed as "0x" plus eight uppercase hex digits, e.g. 0x1F2A3 becomes
    /// "0x0001F2A3". A zero keyword is never looked up.
    /// </summary>
    protected static bool HasKeywordForm(Actor actor, uint keyword) =>
        keyword != 0 && actor.HasKeyword($"0x{keyword:X8}");

    private void ReadDetectionScript()
    {
        // Optional — a quest without the attached fragment simply no-ops each gate.
        detectionKeyword = ScriptFormProperty(DetectScript, "MyStoryManagerKeyword");
        completedActorValue = ScriptFormProperty(DetectScript, "QuestCompletedActorValue");
        activeKeyword = ScriptFormProperty(DetectScript, "QuestActiveKeyword");
    }

    // ----- Transmitter resolution -----

    /// <summary>RefAlias → transmitter REFR form, via its forced reference or its location type's CELL marker.</summary>
    private uint ResolveTransmitterReference(RefAlias? alias)
    {
        // A forced reference takes precedence, so the location lookup below runs only when the
        // alias has none.
        if (alias?.ForcedReference is { } forced && forced != 0) return forced;
        // The location path needs both a location alias id and a nonzero location ref type;
        // without either the alias resolves to 0.
        if (alias?.AliasReference is not { } locAliasId || alias.AliasLocationRefType is not { } locType || locType == 0)
            return 0;

        var specificLocation = getQuest?.LocAliases?.FirstOrDefault(l => (int)l.Id == locAliasId)?.SpecificLocation ?? 0;
        var location = specificLocation == 0 ? null : WorldState.DataService.Get<Server76.Logic.ESM.Signatures.LCTN>(specificLocation);
        if (location == null) return 0;

        // The lists are searched in this order and the first child matching the ref type with a
        // nonzero marker wins.
        foreach (var part in new[] {
                     location.Locationcellstaticreferences, location.Actorcellstaticreferences, location.Referencecellstaticreferences })
        {
            if (part == null) continue;
            foreach (var child in part)
            {
                if (child.Locationreferencetype == locType && child.Marker != 0)
                    return child.Marker;
            }
        }
        return 0;
    }

    // ----- Transmitter spawn -----

    private void SpawnTransmitter(uint transmitterRef)
    {
        var refr = WorldState.DataService.Get<REFR>(transmitterRef);
        if (refr == null)
        {
            Logging.Write(LogLevel.Debug, "{0}: transmitter REFR {1} not found", GetType().Name, transmitterRef.ToHex());
            return;
        }

        frequency = refr.Radio?.Frequency ?? 0;
        maxDistance = refr.Radio?.Maxweakdistance ?? 0;
        // XRDO flags bit 0 ("Ignores Distance") OR zero max-weak-distance → heard anywhere.
        ignoresDistance = ((refr.Radio?.Flags ?? 0) & XrdoIgnoresDistance) != 0 || maxDistance <= 0;
        transmitterFormId = refr.FormID;

        transmitter = WorldState.ObjectManager.CreateAndSpawnObject(
            refr.FormID,
            0u, // server-driven REFR — spawned at the real world radio, but client-visible
            refr.Reference,
            1f,
            refr.Rotation.ToVector3(),
            refr.Position.ToVector3(),
            WorldStateService.Appalachia);

        // Radio file + a transmitter name — RadioFileComponent drives the playing audio,
        // ExtraDataCoreSnapshotComponent names the transmitter for the client.
        transmitter.EnableComponent<RadioFileComponent>();
        transmitter.EnableComponent<ExtraDataCoreSnapshotComponent>();
        transmitter.IsQuestItem = true;
        transmitter.UpdateComponent<ExtraDataCoreSnapshotComponent>(item =>
        {
            item.AddExtraDatas(
            [
                new ExtraDataTextDisplayData
                {
                    QuestFormIndex = (uint)QuestIndex,
                    MessageFormIndex1 = WorldState.DataService.GetMESGIndex(stationName),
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

        Logging.Write(LogLevel.Info, "{0}: spawned transmitter {1} freq {2} ({3})",
            GetType().Name, transmitterFormId.ToHex(), frequency,
            ignoresDistance ? "heard anywhere" : $"range {maxDistance}");
    }

    // ----- Playlist -----

    private void BuildPlaylistFromScenes()
    {
        // Only scenes whose parent quest is this quest are used. Ordering by FormID, then by phase
        // and index below, fixes the playlist order.
        var scens = (WorldState.ESM?.GetRawFormIdsByType("SCEN")
                        .Select(id => WorldState.ESM.GetRawTyped<SCEN>(id, "SCEN"))
                        .Where(s => s?.Parentquest == QuestFormID)
                        .OrderBy(s => s.FormID)
                    ?? Enumerable.Empty<SCEN>()).ToList();

        foreach (var scene in scens)
        {
            foreach (var action in scene.Actions!.OrderBy(a => a.StartPhase).ThenBy(a => a.Index))
            {
                if (action.Type != SceneActionType.Radio) continue;

                // INAM normally names a topic: take its first INFO. If that misses, treat the
                // raw id as an INFO itself when such a record exists.
                var topicId = action.RadioActionPayload?.Topic ?? 0;
                // A topic with no INFO ids yields 0 here, which lets the fallback below try the
                // raw id as an INFO.
                var infoId = topicId == 0 ? 0u
                    : WorldState.DataService.GetDialogueData(topicId)?.InfoId?.FirstOrDefault() ?? 0;
                if (infoId == 0 && topicId != 0
                                && WorldState.DataService.Get<Server76.Logic.ESM.Signatures.INFO>(topicId) != null)
                    infoId = topicId;

                var info = infoId == 0 ? null : WorldState.DataService.Get<Server76.Logic.ESM.Signatures.INFO>(infoId);
                if (info?.Responses == null) continue;

                // One playlist entry per response, looked up by its voice file name
                // `<info:X8>_<responseNumber>.fuz`.
                foreach (var response in info.Responses)
                {
                    // For example, info 0x0001ABCD with response number 2 gives "0001ABCD_2.fuz".
                    var manifestKey = infoId.ToString("X8") + "_" + response.Responsedata.Responsenumber + ".fuz";
                    var file = WorldState.GetAudioDuration(manifestKey);
                    if (file == null)
                    {
                        Logging.Write(LogLevel.Warning, "{0}: no audio-duration xref for {1} (skipping line)",
                            GetType().Name, manifestKey);
                        continue;
                    }
                    playlist.Add(new RadioTrack
                    {
                        FileHash = file.NameHash,
                        DirectoryHash = file.DirectoryHash,
                        Duration = file.AudioDuration
                    });
                }
            }
        }

        Logging.Write(playlist.Count == 0 ? LogLevel.Debug : LogLevel.Warning,
            "{0}: built playlist of {1} line(s) from {2} scene(s)",
            GetType().Name, playlist.Count, scens.Count);
    }

    /// <summary>
    /// Schedules every playlist line on the transmitter back to back, each after the previous
    /// line's duration, and re-schedules itself once the whole cycle has played.
    /// </summary>
    private void PlayNextTrack()
    {
        if (transmitter == null || playlist.Count == 0) return;

        // Fall back to a 30s cycle when no line has a duration.
        double cycleDuration = playlist.Sum(t => t.Duration);
        // With every duration zero, all lines are scheduled at delay 0 and the cycle still repeats
        // every 31 seconds.
        if (cycleDuration <= 0) cycleDuration = 30;

        // Start times are cumulative. For durations 4.5, 3.0 and 6.0, lines start at 0, 4.5 and
        // 7.5, the cycle is 13.5 and the next cycle is scheduled at 14.5.
        double delay = 0;
        foreach (var track in playlist)
        {
            var scheduledTrack = track;
            WorldState.TimerService.CreateTimer(delay, (_) =>
            {
                transmitter.UpdateComponent<RadioFileComponent>(item =>
                {
                    // Only the low 32 bits of each stored hash reach the component.
                    item.DirId = (uint)scheduledTrack.DirectoryHash;
                    item.FileId = (uint)scheduledTrack.FileHash;
                    item.ExtId = 0x00766177u; // "wav" in 4cc
                    // Each line restarts from zero, stamped with the current server time.
                    item.ElapsedFileTime = 0f;
                    item.ServerTimeMS = WorldState.Timestamp;
                });
            }, false, true, false, 0);
            // The delay grows by this track's duration after its timer is created, so the first
            // track always starts at 0.
            delay += track.Duration;
        }

        // After the broadcast, schedule the next one.
        WorldState.TimerService.CreateTimer(cycleDuration + 1, (_) => PlayNextTrack(), false, true,
            false, 0);
    }

    // ----- Per-peer detection -----

    public override void Tick(float deltaTime)
    {
        base.Tick(deltaTime);
        if (transmitter == null) return;

        foreach (var peer in WorldState.ActorManager.GetPeers())
        {
            var actor = peer?.ActiveActor;
            if (actor == null || actor.IsInCharGen) continue;

            // IsAudience is checked first, so a player it rejects never counts as in range, even
            // when the signal ignores distance. Distance counts only inside Appalachia, where the
            // transmitter was spawned.
            bool inRange = IsAudience(actor) &&
                           (ignoresDistance ||
                            (actor.LocationId == WorldStateService.Appalachia &&
                             Vector3.Distance(transmitter.Position, actor.Position) <= maxDistance));

            bool wasInRange = inRangePeers.Contains(actor.EntityId);
            if (inRange && !wasInRange)
            {
                inRangePeers.Add(actor.EntityId);
                // Record the station (name + freq) for this actor.
                actor.radioTransmitters[transmitterFormId] = new AddRadioStationMessage.RadioStation
                {
                    Stat = true,
                    StationFreq = frequency,
                    StationMessageID = stationName,
                    TransmitterFormID = transmitterFormId
                };
                WorldState.PipBoyController.TransmitterDetection(peer, transmitterFormId, (FormIDRemapper.FormIndexLists.MessagesForms)stationName, frequency, true,
                    false);
                // Fire-once SM keyword, subject to the detection gates in ShouldSendDetectionEvent.
                if (detectionKeyword != 0 && keywordFiredPeers.Add(actor.EntityId)
                    && ShouldSendDetectionEvent(actor))
                {
                    // keywordFiredPeers.Add runs before the gates. A player turned away by
                    // ShouldSendDetectionEvent is therefore not re-checked until they leave range
                    // and come back.
                    WorldState.StoryManager.InvokeScriptEvent(new StoryManagerEventData
                    {
                        actor = actor,
                        keywordID = detectionKeyword
                    }, 0);
                    Logging.Write(LogLevel.Info, "{0}: player {1} detected the signal — sent SM keyword {2}",
                        GetType().Name, actor.EntityId.ToHex(), detectionKeyword.ToHex());
                }
            }
            else if (!inRange && wasInRange)
            {
                // Both sets are cleared together, so a player who comes back into range gets the
                // station entry, the detection call and the keyword check again.
                inRangePeers.Remove(actor.EntityId);
                // Left the broadcast — re-arm so the next re-detect re-fires the keyword.
                keywordFiredPeers.Remove(actor.EntityId);
                // Mirror: drop the directory entry so the next gain fires TransmitterDetection again.
                actor.radioTransmitters.Remove(transmitterFormId);
                WorldState.PipBoyController.TransmitterDetection(peer, transmitterFormId, (FormIDRemapper.FormIndexLists.MessagesForms)stationName, frequency, false,
                    true);
            }
        }
    }

    /// <summary>
    /// Detection-event gate: suppressed once the quest's completed actor value is set on the
    /// player or the player carries the quest-active keyword; otherwise the subclass decides via
    /// CanSendDetectionEvent.
    /// </summary>
    private bool ShouldSendDetectionEvent(Actor actor)
    {
        // Any nonzero value of the completed actor value counts as already detected. A zero form
        // id skips this check.
        if (completedActorValue != 0 && actor.TryGetDisplayValue(completedActorValue, out float completedValue)
                                     && completedValue != 0f)
            return false;

        // HasKeywordForm returns false for a zero keyword, so a quest without QuestActiveKeyword
        // never mutes here.
        if (HasKeywordForm(actor, activeKeyword))
            return false;

        return CanSendDetectionEvent(actor);
    }

    // No per-player state — live "tuned" state is in actor.radioTransmitters.
    public override void ActorJoinQuest(AccountSession session) { }
    public override void QuestObjectives(QuestObjects objects, Actor actor) { }
    public override void QuestStages(QuestObjects objects, Actor actor) { }

    public override FormIDRemapper.FormIndexLists.Quests GetQuestIndex() => QuestIndex;
    public override uint GetQuestFormID() => QuestFormID;
}
