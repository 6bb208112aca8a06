/*
 * Script classes built from a record's VMAD data and the world state service, overriding
 * ScriptBase entry points: Init, Run for a session, a bare object or an actor, and effect or spawn
 * hooks. Several classes only write one debug line per entry point and change nothing. The rest
 * act on actors: Run applies an actor value, scale or voice type taken from script properties, and
 * OnEffectFinish reverts it; one class applies a combat style on spawn, and one kills the effect
 * target when the effect starts. The log flags and the saved voice table are static, so every
 * instance of their class shares them.
 */
using System;
using System.Collections.Generic;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

#region Vanilla

/// <summary>
/// Each entry point logs a debug message the first time it is reached in the process and is silent
/// afterwards; no world state is changed.
/// </summary>
public class DenizenSendStoryEvent(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// Static, so each flag is shared by all instances of this class: one log line per entry point
    /// per process, not per script instance. Each class below keeps its own set.
    /// </summary>
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;
    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Debug, "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // The script name comes from the first script entry in the VMAD data, and the peer is
            // identified by the session's account username and id.
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            // Objects and actors are identified in the message by their entity id in hex.
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }
    }

    public override void Dispose() { }
}

/// <summary>
/// Same one-time debug logging as DenizenSendStoryEvent, with its own static flags.
/// </summary>
public class dismemberOnDeathSCRIPT(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;
    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Debug, "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }
    }

    public override void Dispose() { }
}
#endregion

#region DLC01

/// <summary>
/// Same one-time debug logging, with its own static flags.
/// </summary>
public class DLC01AssaultronHeadModShield(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;
    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Debug, "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }
    }

    public override void Dispose() { }
}

/// <summary>
/// Sets the actor value named by the myActorValue object property when the effect runs and again
/// when it finishes; the start and finish values come from two separate float properties.
/// </summary>
public class DLC01DLC01BotSetActorValue(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    public override void Run(AccountSession session, TesObject tesObject)
    {
        // A null session gives a null actor, which SetValue ignores.
        SetValue(session?.ActiveActor, "myEffectStartValue", 1f);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        SetValue(actor, "myEffectStartValue", 1f);
    }

    public override void OnEffectFinish(Actor target, TesObject effectHost)
    {
        // The fallback of 0 means that a missing myEffectFinishValue resets the value to zero.
        SetValue(target, "myEffectFinishValue", 0f);
    }

    /// <summary>
    /// Does nothing when there is no actor or myActorValue is 0. The third argument is true for any
    /// non-zero value, and the last is the value cast to short, which truncates toward zero. With
    /// myEffectStartValue absent, value 1 gives true and 1. A value of 2.7 gives true and 2. A
    /// finish value of 0 gives false and 0.
    /// </summary>
    private void SetValue(Actor actor, string property, float fallback)
    {
        uint actorValue = GetObjectProperty("myActorValue");
        if (actor == null || actorValue == 0)
        {
            return;
        }
        float value = GetFloatProperty(property, fallback);
        actor.SetActorValue(actorValue, value, value != 0, 0, 0, 0, (short)value);
    }

    public override void Run(TesObject tesObject)
    { }
    public override void Dispose()
    { }
}

/// <summary>
/// Applies combat style data when the object spawns; no Run overload is overridden here.
/// </summary>
public sealed class DLC01DLC01BotSetCombatStyle(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    public override void OnObjectSpawn(TesObject tesObject)
    {
        // Objects that are not actors are ignored.
        if (tesObject is not Actor { } actor)
        {
            return;
        }

        // The combat style is the object property whose form has the COCT signature; 0 means none
        // was found and nothing is changed.
        uint combatStyleFormId = GetObjectPropertyBySignature(WorldSpaceSignature.COCT);
        if (combatStyleFormId != 0)
        {
            // An actor without AI is skipped by the null-conditional call.
            actor.AI?.SetCombatProperties(worldStateService.DataService.GetCombatStyleData(combatStyleFormId));
        }
    }

    public override void Dispose() { }
}

/// <summary>
/// Scales the target to the myScale property (default 1) while the effect runs and back to 1 when
/// it finishes.
/// </summary>
public class DLC01DLC01BotSetScale(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    public override void Run(AccountSession session, TesObject tesObject)
    {
        SetScale(session?.ActiveActor, GetFloatProperty("myScale", 1f));
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        SetScale(actor, GetFloatProperty("myScale", 1f));
    }

    public override void OnEffectFinish(Actor target, TesObject effectHost)
    {
        // The finish always restores 1, not any scale the actor had before the effect.
        SetScale(target, 1f);
    }

    /// <summary>
    /// Scale is clamped to at least 0.01, so a myScale of 0 or a negative value becomes 0.01, while
    /// larger values pass through unchanged. The scale is written both to the actor and to its core
    /// snapshot component, which is enabled before the update.
    /// </summary>
    private static void SetScale(Actor actor, float scale)
    {
        if (actor == null)
        {
            return;
        }
        scale = Math.Max(0.01f, scale);
        actor.Scale = scale;
        actor.EnableComponent<TESObjectREFRCoreSnapshotComponent>();
        actor.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item => item.Scale = scale);
    }

    public override void Run(TesObject tesObject)
    { }
    public override void Dispose()
    { }
}

/// <summary>
/// Overrides the target's voice type with the newVoiceType property during an effect and restores
/// the earlier voice when that effect finishes.
/// </summary>
public class DLC01DLC01BotSetVoiceType(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// Static and concurrent, so saved voices outlive a single script instance and can be reached
    /// from calls on different threads. Keyed by actor id and effect host id, so the same actor
    /// under two hosts keeps two separate saved values.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(uint ActorId, uint EffectHostId), uint> previousVoices = new();
    public override void Run(AccountSession session, TesObject tesObject)
    {
        SetVoice(session?.ActiveActor, tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        SetVoice(actor, tesObject);
    }

    public override void OnEffectFinish(Actor target, TesObject effectHost)
    {
        if (target == null || effectHost == null)
        {
            return;
        }
        // TryRemove restores and forgets the saved voice in one step. A pair with no saved entry,
        // for example because newVoiceType was 0, leaves the voice unchanged.
        if (previousVoices.TryRemove((target.EntityId, effectHost.EntityId), out uint voiceType))
        {
            target.OverrideVoiceType = voiceType;
        }
    }

    private void SetVoice(Actor actor, TesObject effectHost)
    {
        uint voiceType = GetObjectProperty("newVoiceType");
        if (actor == null || effectHost == null || voiceType == 0)
        {
            return;
        }
        // TryAdd keeps an existing entry, so a second application before the finish does not
        // overwrite the saved voice: starting from voice V, applying A twice still restores V.
        previousVoices.TryAdd((actor.EntityId, effectHost.EntityId), actor.OverrideVoiceType);
        actor.OverrideVoiceType = voiceType;
    }

    public override void Run(TesObject tesObject)
    { }
    public override void Dispose()
    { }
}

/// <summary>
/// Kills the target as soon as the effect starts, with ExplodeOnContactBodyPart as the reason; a
/// null target is ignored. The Run overloads do nothing.
/// </summary>
public class DLC01DLC01ExplodeOnContactBodyPartScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    public override void OnEffectStart(Actor target, TesObject effectHost, Actor caster, float magnitude, uint duration)
    {
        target?.SetDead("ExplodeOnContactBodyPart");
    }

    public override void Run(AccountSession session, TesObject tesObject)
    { }
    public override void Run(TesObject tesObject)
    { }
    public override void Run(Actor actor, TesObject tesObject)
    { }
    public override void Dispose()
    { }
}

/// <summary>
/// Same one-time debug logging, with its own static flags.
/// </summary>
public class DLC01DLC01TurretSpotlightRaceFXScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;
    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Debug, "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }
    }

    public override void Dispose() { }
}

/// <summary>
/// Same one-time debug logging, with its own static flags.
/// </summary>
public class DLC01DLC01WeapOnFireEffect(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;
    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Debug, "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }
    }

    public override void Dispose() { }
}
#endregion
