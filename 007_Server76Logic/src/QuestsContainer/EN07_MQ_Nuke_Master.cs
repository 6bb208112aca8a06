/*
 * Gates and records missile launches from three silos. Each silo is a SiloValues row of actor
 * value and reference forms, with parallel arrays of flee-blast ids, state globals and launch
 * deadlines sharing its index. The keypad check turns the entered number into eight digits and
 * validates them against the running Nuke_Codes hunt. On success it stores the hunt id and year in
 * the silo's actor values. The targeting computer then checks, in order, a matching hunt id,
 * finished launch prep, an available silo, an expired cooldown and an inserted card before opening
 * the map, and each refusal logs and plays a dialogue topic. RecordLaunch stamps the cooldown in
 * whole minutes, clears the card, marks the silo as launching for a time taken from the transit
 * global, and plays sounds near the exterior missile.
 */
using System;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.EventQuestsContainer;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class EN07_MQ_Nuke_Master : ENQuestPlanBase
{
    protected override uint FormId => 0x2D0F67;
    private static readonly DateTime Epoch = new(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Location is compared with MSiloStartup.ResolveSiloFor. CodeIndex, CodeYear, Cooldown and
    /// CardUsed are actor value forms written through Set, and ExteriorMissile is a reference form
    /// used for the launch sounds.
    /// </summary>
    private sealed record SiloValues(uint Location, uint CodeIndex, uint CodeYear, uint Cooldown, uint CardUsed, uint ExteriorMissile);
    internal enum SiloStatus { Available, Launching, Cooldown }

    /// <summary>
    /// A silo's position here selects its entry in FleeBlastSiloIds, SiloStateGlobals and
    /// launchingUntil, and is passed to the hunt as the silo number, so the order must stay
    /// aligned.
    /// </summary>
    private static readonly SiloValues[] Silos =
    [
        new(0x921AE, 0x3E58A8, 0x3E58AB, 0x3E58AE, 0x3E58A0, 0x44F2A),
        new(0x92213, 0x3E58A7, 0x3E58AA, 0x3E58AD, 0x3E58A1, 0x20ED2A),
        new(0x92214, 0x3E58A9, 0x3E58AC, 0x3E58AF, 0x3E58A2, 0x1D0BFE),
    ];

    private const uint TargetingComputerFurn = 0x343924;
    private const uint SiloLaunchKeypadRefType = 0x3A560F;
    private const uint LaunchCard = 0x121CBE;
    private const uint CooldownGlobal = 0x3E58B0;
    private const uint EnterCodeTopic = 0x3E5891;
    private const uint PlayerInCooldownTopic = 0x3E5894;
    private const uint LaunchCardRequiredTopic = 0x3E5895;
    private const uint CredentialsExpiredTopic = 0x3E5896;
    private const uint IncorrectCodeTopic = 0x2E9075;
    private const uint EnteredCorrectCodeTopic = 0x43ABD8;
    private const uint LaunchPrepRequiredTopic = 0x50915E;
    private const float MissileSoundRange = 20000f;
    private static readonly uint[] FleeBlastSiloIds = { 0x2E907E, 0x20ED2E, 0x2E9082 };
    private static readonly FormIndexLists.Globals[] SiloStateGlobals =
    {
        FormIndexLists.Globals.SiloOne_Status,
        FormIndexLists.Globals.SiloTwo_Status,
        FormIndexLists.Globals.SiloThree_Status,
    };

    /// <summary>
    /// Per-silo UTC deadlines until which a silo reports Launching. The array is static and shared
    /// by all callers, every access is taken under a lock on it, and the default MinValue means not
    /// launching.
    /// </summary>
    private static readonly DateTime[] launchingUntil = new DateTime[3];

    internal static bool TryEvaluateSiloKeypad(WorldStateService world, Actor? actor, uint keypadForm, uint enteredCode, out bool correct)
    {
        correct = false;
        var reference = world.DataService.Get<REFR>(keypadForm);
        // Returns false only for a null actor or a reference that is not a launch keypad; any
        // keypad entry returns true, whether it is accepted or not.
        if (actor is null || reference?.Locationreftype is null || !reference.Locationreftype.Contains(SiloLaunchKeypadRefType)) return false;
        // Left-pads to eight digits and splits them into ints, so 1234 becomes "00001234" and then
        // [0,0,0,0,1,2,3,4].
        var code = enteredCode.ToString("D8").Select(c => c - '0').ToList();
        var hunt = Nuke_Codes.Active(world);
        var silo = SiloFor(actor);
        correct = hunt is not null && silo is not null && hunt.TryValidateLaunchCode(Array.IndexOf(Silos, silo), code);
        if (correct)
        {
            // The stored hunt id is what the targeting computer compares later, so a new hunt
            // makes an older entry stale.
            Set(actor, silo!.CodeIndex, hunt!.HuntId);
            Set(actor, silo.CodeYear, DateTime.UtcNow.Year);
        }
        Say(world, actor, correct ? EnteredCorrectCodeTopic : IncorrectCodeTopic);
        Logging.Write(LogLevel.networking, "EN07_MQ_Nuke_Master: silo keypad {0:X8} code {1} from player {2:X8} -> {3}",
            keypadForm, enteredCode.ToString("D8"), actor.EntityId, correct ? "accepted" : "rejected");
        return true;
    }

    internal static bool TryUseTargetingComputer(WorldStateService world, AccountSession? session, uint furnitureBase)
    {
        Actor? actor = session?.ActiveActor;
        if (furnitureBase != TargetingComputerFurn || actor is null) return false;
        var silo = SiloFor(actor);
        var hunt = Nuke_Codes.Active(world);
        // A codeIndex of 0 means no code was ever entered and gives the enter-code topic. A
        // nonzero value that differs from HuntId came from an older hunt and gives the
        // credentials-expired topic.
        float codeIndex = silo is null ? 0 : Get(actor, silo.CodeIndex);
        if (silo is null || hunt is null || codeIndex != hunt.HuntId)
        {
            Deny(world, actor, codeIndex > 0 ? CredentialsExpiredTopic : EnterCodeTopic, "has not entered this silo's current launch code");
            return true;
        }
        if (!MSiloStartup.IsLaunchPrepComplete(world, actor))
        {
            Deny(world, actor, LaunchPrepRequiredTopic, "has not completed this silo's launch prep");
            return true;
        }
        if (GetSiloStatus(world, Array.IndexOf(Silos, silo)) != SiloStatus.Available)
        {
            Deny(world, actor, PlayerInCooldownTopic, "is at a silo whose missile is not ready");
            return true;
        }
        // Cooldown length is in minutes and defaults to 180 when the global form is missing.
        float cooldown = world.DataService.Get<GLOB>(CooldownGlobal)?.Fltv ?? 180f;
        // Takes the newest launch stamp across all silos, so the wait applies to the actor rather
        // than to one silo. Example: a stamp of 1000, a cooldown of 180 and now at 1100 leave 80
        // minutes and deny. A stamp of 0 means no launch and no wait.
        float latest = Silos.Max(s => Get(actor, s.Cooldown));
        float remaining = latest > 0 ? latest + cooldown - NowMinutes() : 0;
        if (remaining > 0)
        {
            Deny(world, actor, PlayerInCooldownTopic, $"is in launch cooldown ({remaining:0} min left)");
            return true;
        }
        if (Get(actor, silo.CardUsed) < 1)
        {
            Deny(world, actor, LaunchCardRequiredTopic, "has not inserted a launch card");
            return true;
        }
        world.NukeZones.ShowTargetingMap(session, true, false, false, true,
            0, 0, 0, "Textures\\Interface\\Pip-Boy\\Military_Map_d.dds");
        Logging.Write(LogLevel.networking, "EN07_MQ_Nuke_Master: player {0:X8} targeting map opened", actor.EntityId);
        return true;
    }

    internal static uint RecordLaunch(Actor actor)
    {
        var silo = SiloFor(actor);
        if (silo is null) return 0;
        int index = Array.IndexOf(Silos, silo);
        MSiloStartup.OnLaunched(actor.worldState, actor);
        Set(actor, silo.Cooldown, NowMinutes());
        // Clearing the card flag makes the next launch require another card insertion.
        Set(actor, silo.CardUsed, 0);
        var state = actor.worldState;
        float transit = state?.GlobalValues.GetValue(FormIndexLists.Globals.Missile_InTransit) ?? 180f;
        // The launch window is the transit value in seconds, at least 60, plus 120; a transit of
        // 180 gives 300 seconds from now.
        lock (launchingUntil) launchingUntil[index] = DateTime.UtcNow.AddSeconds(Math.Max(60, transit) + 120);
        PlayMissileLaunch(state, silo);
        // Returns the flee-blast id at the silo's index, or 0 when the actor is at no known silo.
        return FleeBlastSiloIds[index];
    }

    /// <summary>debug silotest: card, every silo's codes/cooldown/chip reset, Nuke_Codes' launch-keypad code (if running).</summary>
    internal static string DebugGrantLaunchAccess(WorldStateService world, Actor actor, int siloIndex)
    {
        var silo = Silos[siloIndex];
        var hunt = Nuke_Codes.Active(world);
        Set(actor, silo.CodeIndex, 0);
        Set(actor, silo.CodeYear, 0);
        var code = hunt?.GetCode(siloIndex);
        string codeText = code is null ? null : string.Concat(code);
        // Cooldown and card flags are cleared on every silo, but code entries only on the chosen
        // one, so its keypad has to be entered again.
        foreach (var s in Silos) { Set(actor, s.Cooldown, 0); Set(actor, s.CardUsed, 0); }
        bool had = world.Inventories.ContainerHasItem(actor.EntityId, LaunchCard);
        if (!had)
            world.Inventories.AddItem(actor, LaunchCard, 1, -2, false,
                Data.Snapshots.Structs.ItemTransferReason.IN_GAME_QUEST_SCRIPT_REFERENCE_ADD);
        string note = had ? "launch card already in inventory" : "launch card added";
        Logging.Write(LogLevel.networking, "EN07_MQ_Nuke_Master: silotest for player {0:X8} — {1}", actor.EntityId, note);
        return codeText is null ? note + " (Nuke_Codes not running: no code)" : note + ", launch keypad code " + codeText;
    }

    internal static void DebugResetSiloStatus(WorldStateService world, int silo)
    {
        if (world is null || silo < 0 || silo >= SiloStateGlobals.Length) return;
        world.GlobalValues.SetValue(SiloStateGlobals[silo], 0);
        lock (launchingUntil) launchingUntil[silo] = DateTime.MinValue;
    }

    internal static SiloStatus GetSiloStatus(WorldStateService world, int silo)
    {
        // A null world or an out-of-range index reports Available.
        if (world is null || silo < 0 || silo >= SiloStateGlobals.Length) return SiloStatus.Available;
        float status = world.GlobalValues.GetValue(SiloStateGlobals[silo]);
        if (status > 0)
        {
            // A positive state global reports Cooldown and also clears the launch deadline, so the
            // timer no longer matters once the global is set.
            lock (launchingUntil) launchingUntil[silo] = DateTime.MinValue;
            return SiloStatus.Cooldown;
        }
        lock (launchingUntil) return DateTime.UtcNow < launchingUntil[silo] ? SiloStatus.Launching : SiloStatus.Available;
    }

    internal static uint ExteriorMissileForFleeBlastSilo(uint fleeBlastSilo)
    {
        int index = Array.IndexOf(FleeBlastSiloIds, fleeBlastSilo);
        // Maps a flee-blast id back to the exterior missile at the same index; an unknown id gives
        // 0.
        return index >= 0 ? Silos[index].ExteriorMissile : 0;
    }

    internal static int SiloIndexForStateGlobal(WorldStateService world, uint globalForm)
    {
        for (int i = 0; i < SiloStateGlobals.Length; i++)
            if (world.DataService.GetGLOBForm((uint)SiloStateGlobals[i]) == globalForm) return i;
        return -1;
    }

    private static void PlayMissileLaunch(WorldStateService world, SiloValues silo)
    {
        var missile = world?.DataService.Get<REFR>(silo.ExteriorMissile);
        if (missile is null) return;
        // Prefers the live entity created from the missile's form in Appalachia, and otherwise
        // uses the raw form id as the entity id.
        uint entity = world.ObjectManager.GetByOriginalFormId(silo.ExteriorMissile, WorldStateService.Appalachia)?.EntityId
            ?? silo.ExteriorMissile;
        var position = missile.Position.ToVector3();
        // Sends two script calls, door sound first and then launch sound, to everyone within
        // MissileSoundRange of the missile.
        foreach (string function in new[] { "TriggerDoorSound", "TriggerLaunchSound" })
            world.QueueAllInRange(position, MissileSoundRange, MessageTransformer.New<ScriptRMIMsgToClient>(msg =>
            {
                msg.ScriptRMIMsg = new ScriptRMIMsg
                {
                    m_entityId = entity,
                    m_scriptName = "EN07_MissileSoundRefScript",
                    m_functionName = function
                };
            }), null, entity);
    }

    private static SiloValues SiloFor(Actor actor)
    {
        uint location = MSiloStartup.ResolveSiloFor(actor);
        // Yields null when the resolved location matches no silo, which the callers check for.
        return Silos.FirstOrDefault(silo => silo.Location == location)!;
    }

    /// <summary>
    /// Floored whole minutes since Epoch, so stamps and cooldowns compare in minutes.
    /// </summary>
    private static float NowMinutes() => (float)Math.Floor((DateTime.UtcNow - Epoch).TotalMinutes);
    private static float Get(Actor actor, uint av) => actor.TryGetDisplayValue(av, out float value) ? value : 0;
    /// <summary>
    /// The flag argument is true only for nonzero values, and the last argument is clamped to short
    /// range, so 40000 becomes 32767.
    /// </summary>
    private static void Set(Actor actor, uint av, float value) => actor.SetActorValue(av, value, value != 0, 0f, 0f, 0f, (short)Math.Clamp(value, -32768f, 32767f));
    private static void Deny(WorldStateService world, Actor actor, uint topic, string reason)
    {
        Logging.Write(LogLevel.networking, "EN07_MQ_Nuke_Master: player {0:X8} {1}", actor.EntityId, reason);
        Say(world, actor, topic);
    }

    internal static void Say(WorldStateService world, Actor actor, uint topic)
    {
        var infos = world.DataService.GetDialogueData(topic)?.InfoId;
        // Plays only the topic's first info, and only for an actor with a session; an unknown or
        // empty topic does nothing.
        if (actor?.Session is not null && infos is { Count: > 0 })
            world.DialogueManager.PlayDialog(infos[0], actor.EntityId, actor);
    }
}
