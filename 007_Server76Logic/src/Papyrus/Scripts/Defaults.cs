/*
 * Carries out the behaviour of several default scripts on the server. Each class reads its
 * configured properties (object form ids, booleans, ints) from the VMAD record it was built with,
 * and reacts to a hook such as activation, trigger entry, spawn or reading. Results go out through
 * WorldStateService: music or sound messages to one session, explosions, queued map-marker
 * updates, story-manager events, and sound messages to every session in range. The three
 * activation handlers clear the object's IsActivated flag before acting, so each activation yields
 * at most one effect. The one-way container rule is a static check that finds its settings in a
 * record's script list by this class's name, with no script instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

/// Reimplementations of the engine's default scripts.

namespace Server76.Logic.Papyrus.Scripts;

public class DefaultMusicActivateScript : ScriptBase
{
    /// <summary>
    /// Per instance, so once music has been sent for any actor this script sends none again. It is
    /// set only after a non-zero id resolves, so a failed lookup is retried on the next activation.
    /// </summary>
    private bool played;

    public override void Run(AccountSession session, TesObject tesObject)
    {
        Play(session?.ActiveActor);
    }

    private void Play(Actor? actor)
    {
        // Actors without a session cannot be sent a message, so they neither get music nor use up
        // the one play.
        if (played || actor?.Session == null) return;

        var musicId = ResolveMusic();
        if (musicId == 0) return;

        played = true;
        worldStateService!.MusicTypeTesting(actor.Session, musicId);
    }

    /// <summary>
    /// A non-zero MusicOverride wins outright. Otherwise PlayShortVersion picks the array property
    /// "MusicShort" or "Music", and MusicTypeToPlay indexes into it. The first property with that
    /// name across all scripts in the record is used, compared case-insensitively. Example: short
    /// version on, index 2, a three-entry MusicShort array gives the third entry's FormID. Index 3,
    /// index -1 or a missing array all give 0, which Play treats as nothing to play.
    /// </summary>
    private uint ResolveMusic()
    {
        var overrideMusic = GetObjectProperty("MusicOverride");
        if (overrideMusic != 0) return overrideMusic;

        var property = GetBooleanProperty("PlayShortVersion", false) ? "MusicShort" : "Music";
        var index = GetIntProperty("MusicTypeToPlay", 0);
        var choices = ESMData?.Scripts.SelectMany((script) => script.Properties)
            .FirstOrDefault((candidate) => string.Equals(candidate.Propertyname, property, StringComparison.OrdinalIgnoreCase))?.Data?
            .ObjectDataArray;
        return choices != null && index >= 0 && index < choices.Count ? choices[index].FormID : 0u;
    }

    public DefaultMusicActivateScript(VMAD esmData, WorldStateService worldStateService) : base(esmData,
        worldStateService)
    {
    }

    public override void Dispose()
    {
    }
}

/// <summary>
/// Selects music by the same rules as DefaultMusicActivateScript but fires on trigger entry with
/// the entering actor. Its own played flag makes each trigger instance play once in total, not once
/// per actor.
/// </summary>
public class DefaultMusicTriggerScript : ScriptBase
{
    private bool played;
    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    public override void OnTriggerEnter(Actor actor, TesObject tesObject)
    {
        Play(actor);
    }

    private void Play(Actor? actor)
    {
        // Actors without a session are skipped and do not use up the single play.
        if (played || actor?.Session == null) return;

        var musicId = ResolveMusic();
        if (musicId == 0) return;

        played = true;
        worldStateService!.MusicTypeTesting(actor.Session, musicId);
    }

    /// <summary>
    /// Same rules as the activate script: MusicOverride first, then the "Music" or "MusicShort"
    /// array indexed by MusicTypeToPlay. An out-of-range index gives 0.
    /// </summary>
    private uint ResolveMusic()
    {
        var overrideMusic = GetObjectProperty("MusicOverride");
        if (overrideMusic != 0) return overrideMusic;

        var property = GetBooleanProperty("PlayShortVersion", false) ? "MusicShort" : "Music";
        var index = GetIntProperty("MusicTypeToPlay", 0);
        var choices = ESMData?.Scripts.SelectMany((script) => script.Properties)
            .FirstOrDefault((candidate) => string.Equals(candidate.Propertyname, property, StringComparison.OrdinalIgnoreCase))?.Data?
            .ObjectDataArray;
        return choices != null && index >= 0 && index < choices.Count ? choices[index].FormID : 0u;
    }

    public DefaultMusicTriggerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData,
        worldStateService)
    {
    }

    public override void Dispose()
    {
    }
}

public sealed class DefaultNoSwarmScript(VMAD data, WorldStateService world) : ScriptBase(data, world)
{
    /// <summary>
    /// Only spawned actors are tagged. The keyword is added as "0x" plus eight uppercase hex
    /// digits, so form id 0x1A2B becomes "0x00001A2B". A zero property adds nothing.
    /// </summary>
    public override void OnObjectSpawn(TesObject tesObject)
    {
        var keyword = GetObjectProperty("GQ_SwarmIgnoreDeath");
        if (tesObject is Actor actor && keyword != 0) actor.SetKeyword($"0x{keyword:X8}");
    }

    public override void Dispose()
    {
    }
}

public class DefaultOneWayContainerScript : ScriptBase
{
    /// <summary>
    /// Decides whether a container transfer may go ahead. A record without this script, or with
    /// AllowContainerAccess true or absent, allows everything. Otherwise the direction must match
    /// GivingItems (false when absent). With GivingItems false, a transfer where the player is the
    /// source is refused. Last, a zero FilterList allows any item. A non-zero one allows only items
    /// in that form list, and a list that cannot be loaded refuses, because only a true Contains
    /// passes.
    /// </summary>
    public static bool AllowsTransfer(VMAD? vmad, WorldStateService world, bool playerIsSource, uint itemFormId)
    {
        var script = vmad?.Scripts?.FirstOrDefault((value) =>
            string.Equals(value.Scriptname, nameof(DefaultOneWayContainerScript), StringComparison.OrdinalIgnoreCase));
        if (script == null) return true;
        if (ReadBool(script, "AllowContainerAccess", true)) return true;
        if (playerIsSource != ReadBool(script, "GivingItems")) return false;

        var filter = ReadObject(script, "FilterList");
        return filter == 0 || world.DataService.Get<FLST>(filter)?.Formids?.Contains(itemFormId) == true;
    }

    /// <summary>
    /// Takes the first property with this name, compared case-insensitively. The fallback is used
    /// when the property or its data is missing.
    /// </summary>
    private static bool ReadBool(VMAD.ScriptStruct script, string name, bool fallback = false) => script.Properties?
        .FirstOrDefault((property) => string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase))
        ?.Data?.BooleanData ?? fallback;

    /// <summary>
    /// Gives 0 when the property, its data or its object is missing, which callers read as "not
    /// set".
    /// </summary>
    private static uint ReadObject(VMAD.ScriptStruct script, string name) => script.Properties?
        .FirstOrDefault((property) => string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase))
        ?.Data?.ObjectData?.FormID ?? 0;

    public DefaultOneWayContainerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData,
        worldStateService)
    {
    }

    public override void Dispose()
    {
    }
}

public class DefaultOnItemAddedScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData,
    worldStateService)
{
    private static bool _stubLoggedInit, _stubLoggedRun, _stubLoggedRun2, _stubLoggedRun3;

    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Debug,
                "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            Logging.Write(LogLevel.Debug,
                "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                ESMData.Scripts[0].Scriptname, session.AccountInfo.Username, session.AccountInfo.Id);
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Debug,
                "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname,
                tesObject.EntityId.ToHex());
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Debug,
                "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname,
                actor.EntityId.ToHex());
        }
    }

    public override void Dispose()
    {
    }
}

public class DefaultOnItemCraftedScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData,
    worldStateService)
{
    private static bool _stubLoggedInit, _stubLoggedRun, _stubLoggedRun2, _stubLoggedRun3;

    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Debug,
                "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            Logging.Write(LogLevel.Debug,
                "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                ESMData.Scripts[0].Scriptname, session.AccountInfo.Username, session.AccountInfo.Id);
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Debug,
                "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname,
                tesObject.EntityId.ToHex());
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Debug,
                "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname,
                actor.EntityId.ToHex());
        }
    }

    public override void Dispose()
    {
    }
}

public class DefaultOnPlayerConnect(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData,
    worldStateService)
{
    private static bool _stubLoggedInit, _stubLoggedRun, _stubLoggedRun2, _stubLoggedRun3;

    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Debug,
                "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            Logging.Write(LogLevel.Debug,
                "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                ESMData.Scripts[0].Scriptname, session.AccountInfo.Username, session.AccountInfo.Id);
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Debug,
                "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname,
                tesObject.EntityId.ToHex());
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Debug,
                "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname,
                actor.EntityId.ToHex());
        }
    }

    public override void Dispose()
    {
    }
}

public class DefaultOnReadAddToMap(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData,
    worldStateService)
{
    /// <summary>
    /// Needs an active actor with a session, a marker dictionary and a non-zero MapMarker.
    /// ShouldMarkDiscovered decides whether travel and hidden-visibility flags are granted along
    /// with plain visibility.
    /// </summary>
    public override void OnRead(AccountSession? session, TesObject bookHost)
    {
        var actor = session?.ActiveActor;
        var markerRef = GetObjectProperty("MapMarker");
        if (actor?.Session == null || actor.MapMarkers == null || markerRef == 0) return;

        var flags = GetBooleanProperty("ShouldMarkDiscovered")
            ? MapMarkerFlags.Visible | MapMarkerFlags.CanTravelTo | MapMarkerFlags.ShowAllHidden
            : MapMarkerFlags.Visible;
        // Returns early only when the stored flags already include the new ones. Otherwise the new
        // flags are added to any stored value, so flags already granted are kept.
        if (actor.MapMarkers.TryGetValue(markerRef, out var current) && (current & flags) == flags) return;

        // When the marker was not stored, TryGetValue left current at its default, so this OR
        // changes nothing. Example: stored Visible with ShouldMarkDiscovered on gives
        // Visible|CanTravelTo|ShowAllHidden.
        flags |= current;
        actor.MapMarkers[markerRef] = flags;
        // The actor's whole marker set, as built by GetMapMarkers, is queued to that actor's
        // session. If it returns null, nothing is sent, but the dictionary change above remains.
        var markers = actor.GetMapMarkers();
        if (markers != null) worldStateService!.QueueService.Queue(actor.Session, markers, null);
        Logging.Write(LogLevel.Info,
            "DefaultOnReadAddToMap: reading {0} gave marker {1} ({2}) to {3}.",
            bookHost?.EntityId.ToHex() ?? "0", markerRef.ToHex(), flags, actor.EntityId.ToHex());
    }

    public override void Dispose() { }
}

public class DefaultOnReadSendStoryEvent(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData,
    worldStateService)
{
    /// <summary>
    /// Raises a story-manager event when a book is read, using the MyStoryManagerKeyword property.
    /// Without an actor, a keyword or a story manager nothing happens.
    /// </summary>
    public override void OnRead(AccountSession? session, TesObject bookHost)
    {
        var actor = session?.ActiveActor;
        var keyword = GetObjectProperty("MyStoryManagerKeyword");
        if (actor == null || keyword == 0 || worldStateService?.StoryManager == null) return;

        var questKeyword = GetObjectProperty("QuestActiveKeyword");
        // When QuestActiveKeyword is set and the actor already has an active quest with it, no
        // event is sent. A missing StoryTellers service counts as no such quest.
        if (questKeyword != 0 && (worldStateService.StoryTellers?.ActorHasActiveQuestKeyword(actor, questKeyword) ?? false))
            return;

        // Uses the host's originalFormID when it is non-zero, otherwise its EntityId, and 0 when
        // there is no host.
        var host = bookHost != null && bookHost.originalFormID != 0 ? bookHost.originalFormID : bookHost?.EntityId ?? 0;
        // A non-zero akRef1 replaces the host as the first event reference. The host appears as
        // the second reference only when SendContainerAsRef2 is set, otherwise uint.MaxValue is
        // sent.
        var replacementRef = GetObjectProperty("akRef1");
        var data = new StoryManagerEventData
        {
            actor = actor,
            keywordID = keyword,
            locationId = actor.LocationId,
            objectRefID1 = replacementRef != 0 ? replacementRef : host,
            objectRefID2 = GetBooleanProperty("SendContainerAsRef2") ? host : uint.MaxValue,
            Value1 = GetIntProperty("iValue1"),
            Value2 = GetIntProperty("iValue2")
        };
        worldStateService.StoryManager.InvokeScriptEvent(data, keyword);
        Logging.Write(LogLevel.Debug, "DefaultOnReadSendStoryEvent: actor {0} read {1}, sent keyword {2}.",
            actor.EntityId.ToHex(), host.ToHex(), keyword.ToHex());
    }

    public override void Dispose() { }
}

public class DefaultPlayClientSoundOnActivate(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData,
    worldStateService)
{
    /// <summary>
    /// The three Run overloads differ only in where the actor comes from: the session's active
    /// actor, the given actor, or the object's InteractingActor.
    /// </summary>
    public override void Run(AccountSession session, TesObject tesObject)
    {
        Play(session?.ActiveActor, tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Play(actor, tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        Play(tesObject?.InteractingActor, tesObject);
    }

    private void Play(Actor? actor, TesObject? target)
    {
        // Requires an actor with a session and an object still flagged as activated. Otherwise the
        // flag is left untouched.
        if (actor?.Session == null || target == null || !target.IsActivated) return;

        // Cleared before the property lookup, so the activation is used up even when no sound is
        // configured.
        target.IsActivated = false;
        var sound = GetObjectProperty("SoundToPlay");
        if (sound == 0) return;

        // The form id is cast straight to the SoundDescriptors enum and sent only to the
        // activating actor's session.
        worldStateService!.TestSoundMsg(actor.Session, (FormIndexLists.SoundDescriptors)sound);
        Logging.Write(LogLevel.Info, "DefaultPlayClientSoundOnActivate: player {0} played {1} at {2}",
            actor.EntityId.ToHex(), sound.ToHex(), target.EntityId.ToHex());
    }

    public override void Dispose()
    {
    }
}

public class Defaultplayexplosiononactivate(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData,
    worldStateService)
{
    public override void Run(AccountSession session, TesObject tesObject)
    {
        Explode(session?.ActiveActor, tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Explode(actor, tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        Explode(tesObject?.InteractingActor, tesObject);
    }

    private void Explode(Actor? actor, TesObject? tesObject)
    {
        // Unlike the sound handler, this needs no actor. An object activated without an
        // interacting actor still explodes, using its own id and location.
        if (tesObject == null || !tesObject.IsActivated || ESMData == null) return;

        tesObject.IsActivated = false;
        var explosion = GetObjectProperty("ExplosionToPlay");
        if (explosion == 0) return;

        // An actor location of 0 or below, or no actor, falls back to the object's location. The
        // explosion is always placed at the object's position.
        var locationId = actor?.LocationId is > 0 ? actor.LocationId : tesObject.LocationId;
        worldStateService!.CreateExplosion(actor?.EntityId ?? tesObject.EntityId, locationId, explosion, tesObject.Position);
        Logging.Write(LogLevel.Info, "DefaultPlayExplosionOnActivate: {0} played explosion {1}",
            tesObject.EntityId.ToHex(), explosion.ToHex());
    }

    public override void Dispose()
    {
    }
}

public sealed class DefaultPlaySoundScript : ScriptBase
{
    /// <summary>
    /// Passed as the range to QueueAllInRange around the object's position.
    /// </summary>
    private const float SoundRange = 4096;

    public override void Run(AccountSession session, TesObject tesObject)
    {
        Play(tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Play(tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        Play(tesObject);
    }

    /// <summary>
    /// Every Run overload ends here and ignores the actor. The sound goes to everyone in range, not
    /// just the activator.
    /// </summary>
    private void Play(TesObject? tesObject)
    {
        if (tesObject == null || !tesObject.IsActivated) return;
        tesObject.IsActivated = false;

        // Fallback chain: SoundToPlay, then Sound, then the property found by the SNDR signature.
        // The first non-zero id is used.
        var sound = GetObjectProperty("SoundToPlay");
        if (sound == 0) sound = GetObjectProperty("Sound");
        if (sound == 0) sound = GetObjectPropertyBySignature(WorldSpaceSignature.SNDR);
        // The id becomes an enum member name of "SNDR_" plus eight uppercase hex digits. For
        // example 0x0001F2A3 looks up SNDR_0001F2A3. If no member has that name, no message is
        // sent, though the activation is already consumed.
        if (sound == 0 || !Enum.TryParse<FormIndexLists.SoundDescriptors>(
                $"SNDR_{sound:X8}", out var descriptor)) return;

        // One PlaySoundMsg is built per queue call, carrying the resolved descriptor and this
        // object as the sound source.
        worldStateService!.QueueAllInRange(tesObject.Position, SoundRange,
            MessageTransformer.New<PlaySoundMsg>((item) =>
            {
                item.FormID = descriptor;
                item.SourceEntityID = tesObject.EntityId;
            }), null, tesObject.EntityId);
    }

    public DefaultPlaySoundScript(VMAD esmData, WorldStateService worldStateService) : base(esmData,
        worldStateService)
    {
    }

    public override void Dispose()
    {
    }
}

public class DefaultQuestAddMapMarkerOnHolotapeEnd(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData,
    worldStateService)
{
    private static bool _stubLoggedInit, _stubLoggedRun, _stubLoggedRun2, _stubLoggedRun3;

    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Debug,
                "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            Logging.Write(LogLevel.Debug,
                "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                ESMData.Scripts[0].Scriptname, session.AccountInfo.Username, session.AccountInfo.Id);
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Debug,
                "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname,
                tesObject.EntityId.ToHex());
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Debug,
                "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname,
                actor.EntityId.ToHex());
        }
    }

    public override void Dispose()
    {
    }
}
