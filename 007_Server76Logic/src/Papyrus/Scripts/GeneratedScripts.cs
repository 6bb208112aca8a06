/*
 * Server-side behaviour for scripts attached to game records: each class derives from ScriptBase,
 * is built from the record's VMAD data and the shared WorldStateService, and reacts to whichever
 * entry points the base class invokes (the three Run overloads for activation, effect start and
 * finish, melee hits, trigger entry and client RMIs). Settings come from the script's properties
 * through the GetObjectProperty, GetFloatProperty, GetIntProperty and GetBooleanProperty helpers,
 * with the default given at each call, and a form ID of zero is read as "not configured". Handlers
 * then act through worldStateService by spawning NPCs, adding items, applying spells, switching
 * visual states or queueing sound messages to nearby clients. The static dictionaries hold timing
 * per hive and per target, shared by every instance of their class.
 */
using System.Numerics;
using Server76.Common;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Both the session and the actor Run overloads route to Disturb; the session form uses the
/// session's active actor as the opener, which may be null, while the object-only overload does
/// nothing.
/// </summary>
public class ObjectsBeehiveContainerScript : ScriptBase
{
    /// <summary>
    /// Maps hive EntityId to the UTC time of its last disturbance; it is static, so all beehive
    /// script instances share one reset window per hive.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<uint, DateTime> swarmed = new();
    /// <summary>
    /// Length of that window: a hive disturbed at 12:00 ignores any disturbance until 12:30.
    /// </summary>
    private static readonly TimeSpan HiveReset = TimeSpan.FromMinutes(30);

    public override void Init() { }

    public override void Run(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject)
    {
        Disturb(session?.ActiveActor, tesObject);
    }

    public override void Run(World.Classes.TesObject tesObject) { }

    public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject)
    {
        Disturb(actor, tesObject);
    }

    public override void Dispose() { }

    /// <summary>
    /// A hive was disturbed: at most once per reset period, roll for a bee swarm
    /// spawned from the BeeSwarm property and set it on the opener.
    /// </summary>
    private void Disturb(World.Classes.Actor opener, World.Classes.TesObject hive)
    {
        // A null opener is allowed past this point; it only affects targeting and the log text.
        if (hive == null) return;
        var now = DateTime.UtcNow;
        // A strict comparison, so a disturbance exactly 30 minutes after the last one already
        // counts as a new one.
        if (swarmed.TryGetValue(hive.EntityId, out var last) && now - last < HiveReset)
            return;
        // The timestamp is recorded before the chance roll, so a failed roll, a missing BeeSwarm
        // or a resolution error still uses up the hive's period.
        swarmed[hive.EntityId] = now;

        // A missing SpawnChance gives 0 and disables swarming. With a chance of 0.25 a roll of 0.4
        // is above it and stops here, while a roll of 0.25 or below goes on to spawn.
        var chance = GetFloatProperty("SpawnChance", 0f);
        if (chance <= 0f || Server76.Common.MersenneRandom.Random(0f, 1f) > chance) return;

        // Zero means no swarm form is configured, which ends the call after the period has already
        // been stamped.
        uint swarmBase = GetObjectProperty("BeeSwarm");
        if (swarmBase == 0) return;

        // The BeeSwarm form may be a levelled NPC list, resolved against the hive's location, or a
        // plain NPC record read directly.
        var levelled = worldStateService.DataService.Get<ESM.Signatures.LVLN>(swarmBase);
        var npcData = levelled != null
            ? worldStateService.NPCDataHelper.ProcessLevelledNPC(levelled, hive.LocationId)
            : worldStateService.DataService.GetNPCBaseData(swarmBase);
        // BuildNPC needs enum values, so the resolved NPC and race form IDs are turned into enum
        // member names by hex prefix; a form that has no member fails the parse and is logged
        // instead of spawned.
        if (npcData == null
            || !Enum.TryParse<Common.FormIDRemapper.FormIndexLists.NPCs>($"NPC_{npcData.FormID.ToHex()}", out var npcEnum)
            || !Enum.TryParse<Common.FormIDRemapper.FormIndexLists.RaceList>($"RACE_{npcData.RaceID.ToHex()}", out var raceEnum))
        {
            Common.Logging.Write(Common.LogLevel.Error,
                "Beehive {0} could not resolve its BeeSwarm {1}", hive.EntityId.ToHex(), swarmBase.ToHex());
            return;
        }

        // The swarm is placed 64 units above the hive in the hive's own cell, with no
        // placed-reference ID or dialogue and with the NPC record's base health.
        var angry = worldStateService.NPCDataHelper.BuildNPC(new World.Helpers.NPCDefinition
        {
            achrID = 0,
            position = hive.Position + new Vector3(0, 0, 64),
            rotation = Vector3.Zero,
            Name = npcData.FullName,
            npc = npcEnum,
            templateNPC = npcEnum,
            spawnlocationCell = hive.LocationId,
            realCellID = hive.LocationId,
            race = raceEnum,
            npcID = npcData.FormID,
            resourceId = npcData.FormID,
            oMods = null,
            dialog = new List<World.Helpers.ActorDialog>(),
            health = npcData.BaseHealth
        }, true, false);

        // Aggro the disturber.
        if (angry?.AI != null && opener != null && !opener.IsDead)
            angry.AI.SetCombatTarget(opener);

        // Logs "nobody" when there was no opener, which happens when the session had no active
        // actor.
        Common.Logging.Write(Common.LogLevel.Debug,
            "Beehive {0} swarmed ({1}) at {2}", hive.EntityId.ToHex(), npcData.FormID.ToHex(), opener?.EntityId.ToHex() ?? "nobody");
    }

    public ObjectsBeehiveContainerScript(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService)
        : base(esmData, worldStateService) { }
}

public class ObjectsLC096_LegendaryBossTrigger : ScriptBase
{
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;
    public override void Init() { if (!_stubLoggedInit) { _stubLoggedInit = true; Common.Logging.Write(Common.LogLevel.Warning, "Init called but method is not yet present."); } }

    public override void Run(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject) { if (!_stubLoggedRun) { _stubLoggedRun = true; Common.Logging.Write(Common.LogLevel.Warning, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname, session.AccountInfo.Username, session.AccountInfo.Id.ToString()); } }
    public override void Run(World.Classes.TesObject tesObject) { if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Common.Logging.Write(Common.LogLevel.Warning, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname, tesObject.EntityId.ToHex()); } }
    public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject) { if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Common.Logging.Write(Common.LogLevel.Warning, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname, actor.EntityId.ToHex()); } }
    public override void Dispose() { }

    public ObjectsLC096_LegendaryBossTrigger(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService)
        : base(esmData, worldStateService) { }
}



/// <summary>
/// Switches a placed object's visual state on when it is activated and off when the client sends a
/// TurnOff remote call.
/// </summary>
public class ObjectsLGVAnimController : ScriptBase
{
    /// <summary>
    /// State codes passed to TrapDamageHelper.SetVisualState; 2 is used for on and 1 for off.
    /// </summary>
    private const uint StateOn = 2;
    private const uint StateOff = 1;

    public override void Init() { }

    // Activation switches the visual on.
    public override void Run(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject)
    {
        // Acts only while the object is flagged as activated and an actor is known; IsActivated is
        // not reset here, so repeated calls keep setting the on state.
        if (tesObject == null || session?.ActiveActor == null || !tesObject.IsActivated) return;
        TrapDamageHelper.SetVisualState(worldStateService, tesObject, StateOn);
    }

    public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject)
    {
        if (tesObject == null || actor == null || !tesObject.IsActivated) return;
        TrapDamageHelper.SetVisualState(worldStateService, tesObject, StateOn);
    }

    public override void Run(World.Classes.TesObject tesObject) { }

    // The client's "TurnOff" RMI switches the visual to its off state.
    public override bool OnClientRMI(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject, string functionName)
    {
        // Any other function name, or a null object, returns false, which reports to the caller
        // that this script did not handle the call; the name match ignores case.
        if (tesObject == null || !string.Equals(functionName, "TurnOff", StringComparison.OrdinalIgnoreCase))
            return false;
        TrapDamageHelper.SetVisualState(worldStateService, tesObject, StateOff);
        return true;
    }

    public override void Dispose() { }

    public ObjectsLGVAnimController(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService)
        : base(esmData, worldStateService) { }
}



public class ObjectsUD002OldTunnelTerminal : ScriptBase
{
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;
    public override void Init() { if (!_stubLoggedInit) { _stubLoggedInit = true; Common.Logging.Write(Common.LogLevel.Warning, "Init called but method is not yet present."); } }

    public override void Run(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject) { if (!_stubLoggedRun) { _stubLoggedRun = true; Common.Logging.Write(Common.LogLevel.Warning, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname, session.AccountInfo.Username, session.AccountInfo.Id.ToString()); } }
    public override void Run(World.Classes.TesObject tesObject) { if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Common.Logging.Write(Common.LogLevel.Warning, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname, tesObject.EntityId.ToHex()); } }
    public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject) { if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Common.Logging.Write(Common.LogLevel.Warning, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname, actor.EntityId.ToHex()); } }
    public override void Dispose() { }

    public ObjectsUD002OldTunnelTerminal(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService)
        : base(esmData, worldStateService) { }
}



public class OBSOLETEQuestCleanupItemsOnShutdown : ScriptBase
{
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;
    public override void Init() { if (!_stubLoggedInit) { _stubLoggedInit = true; Common.Logging.Write(Common.LogLevel.Warning, "Init called but method is not yet present."); } }

    public override void Run(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject) { if (!_stubLoggedRun) { _stubLoggedRun = true; Common.Logging.Write(Common.LogLevel.Warning, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname, session.AccountInfo.Username, session.AccountInfo.Id.ToString()); } }
    public override void Run(World.Classes.TesObject tesObject) { if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Common.Logging.Write(Common.LogLevel.Warning, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname, tesObject.EntityId.ToHex()); } }
    public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject) { if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Common.Logging.Write(Common.LogLevel.Warning, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname, actor.EntityId.ToHex()); } }
    public override void Dispose() { }

    public OBSOLETEQuestCleanupItemsOnShutdown(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService)
        : base(esmData, worldStateService) { }
}

/// <summary>
/// Gives an item configured in the script properties to whoever activates the object; the
/// object-only overload takes the object's InteractingActor as the receiver.
/// </summary>
public class OnActivateAddItem : ScriptBase
{
    public override void Run(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject)
    {
        GiveItem(session?.ActiveActor, tesObject);
    }

    public override void Run(World.Classes.TesObject tesObject)
    {
        GiveItem(tesObject?.InteractingActor, tesObject);
    }

    public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject)
    {
        GiveItem(actor, tesObject);
    }

    private void GiveItem(World.Classes.Actor actor, World.Classes.TesObject source)
    {
        // Needs an actor and an object that is both flagged as activated and still allowed to be
        // activated.
        if (actor == null || source == null || !source.IsActivated || !source.CanActivate) return;
        // With PlayerOnly set, actors not bound to a session (NPCs) are ignored and the activation
        // flag is left untouched for a later activator.
        if (GetBooleanProperty("PlayerOnly", false) && !actor.IsSessionBound) return;

        // The activation is consumed before the item property is read, so one activation gives at
        // most one grant even when ItemToAdd is unset.
        source.IsActivated = false;

        uint itemId = GetObjectProperty("ItemToAdd");
        if (itemId == 0) return;

        // Without DoNotAddDuplicate the item is always added; with it, only when the inventory
        // does not already hold that form ID.
        if (!GetBooleanProperty("DoNotAddDuplicate", false) || !actor.Inventory.HasItem(itemId))
        {
            // Quantities of zero or below are raised to 1, so an ItemQuantity of 0 or -3 still
            // gives one item.
            int quantity = Math.Max(1, GetIntProperty("ItemQuantity", 1));
            worldStateService.Inventories.AddItem(
                actor,
                itemId,
                quantity,
                -2,
                false,
                Data.Snapshots.Structs.ItemTransferReason.ScriptGaveItems,
                false,
                false,
                null,
                false,
                true,
                true,
                false,
                false,
                false);
            // Story tellers hear about the pickup only when an item was actually added, and the
            // null-conditional skips this when no story teller service exists.
            worldStateService.StoryTellers?.NotifyItemPickedUp(actor, source.EntityId, itemId);
        }

        // Checked even when the duplicate rule skipped the grant, so a blocked object stops being
        // activatable after its first accepted activation.
        if (GetBooleanProperty("BlockFutureActivation", false))
            source.CanActivate = false;
    }

    public override void Dispose() { }

    public OnActivateAddItem(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService)
        : base(esmData, worldStateService) { }
}

/// <summary>
/// Applies the SpellToCast spell as an instant effect when the object is activated, with the
/// activating actor as caster.
/// </summary>
public class OnActivateCastSpell : ScriptBase
{
    public override void Run(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject) { Cast(session?.ActiveActor, tesObject); }
    public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject) { Cast(actor, tesObject); }
    public override void Run(World.Classes.TesObject tesObject) { Cast(tesObject?.InteractingActor, tesObject); }

    private void Cast(World.Classes.Actor actor, World.Classes.TesObject tesObject)
    {
        // A missing actor, VMAD data or activation flag leaves the object's activation flag set.
        if (tesObject == null || !tesObject.IsActivated || ESMData == null || actor == null) return;

        // Cleared before the spell lookup, so an activation with no spell configured is still
        // consumed.
        tesObject.IsActivated = false;

        uint spellId = GetObjectProperty("SpellToCast");
        if (spellId == 0) return;

        // SelfCast defaults to true, targeting the activating actor; when false the target ID is
        // the activated object's own EntityId.
        bool selfCast = GetBooleanProperty("SelfCast", true);
        uint target = selfCast ? actor.EntityId : tesObject.EntityId;

        // The activating actor is passed both as the actor and as the source entity ID.
        worldStateService.AddInstantEffect(
            actor, target, spellId, actor.EntityId,
            Server76.Common.Common.CastingSource.Instant);

        Common.Logging.Write(Common.LogLevel.Debug,
            "OnActivateCastSpell: {0} cast spell {1} on {2} (selfCast={3})",
            tesObject.EntityId.ToHex(), spellId.ToHex(), actor.EntityId.ToHex(), selfCast);
    }

    public override void Dispose() { }

    public OnActivateCastSpell(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService)
        : base(esmData, worldStateService) { }
}

/// <summary>
/// When the effect starts on an actor, casts SpellToCast on that actor and then on living teammates
/// in the same location within a radius read from a global value.
/// </summary>
public class Oneffectcastplayerteamspell : ScriptBase
{
    public override void OnEffectStart(World.Classes.Actor target, World.Classes.TesObject effectHost,
                                       World.Classes.Actor caster, float magnitude, uint duration)
    {
        if (target == null || target.IsDead) return;

        uint spellId = GetObjectProperty("SpellToCast");
        // The chance roll happens once per effect start and decides for the target and all
        // teammates together.
        if (spellId == 0 || !RollsChance()) return;

        // CastOnPlayer defaults to true; when no caster is given, the target is used as the caster
        // for every application.
        if (GetBooleanProperty("CastOnPlayer", true))
            worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(target, spellId, caster ?? target);

        float radius = GetRadius();
        // Team IDs 0 and uint.MaxValue are treated as "no team", and a radius of zero or below
        // limits the cast to the target alone.
        if (radius <= 0f || target.TeamId == 0 || target.TeamId == uint.MaxValue) return;

        // A team missing from TeamManager yields an empty list, so the loop simply does not run.
        foreach (var member in worldStateService.TeamManager[target.TeamId]?.GetTeamMembers() ?? [])
        {
            // The target already received the spell above, so it is skipped here to avoid a second
            // application.
            if (member.EntityId == target.EntityId) continue;
            // Members are resolved through the peer actor lookup; a member without a peer actor,
            // dead, or in another location is passed over.
            var peer = worldStateService.ActorManager.GetPeerActor(member.EntityId);
            if (peer == null || peer.IsDead || peer.LocationId != target.LocationId) continue;
            // The distance check is inclusive: a teammate exactly at the radius still receives the
            // spell.
            if (Vector3.Distance(peer.Position, target.Position) > radius) continue;
            worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(peer, spellId, caster ?? target);
        }
    }

    /// <summary>
    /// Chances of 1 or more always cast and 0 or less never do; otherwise a uniform roll must fall
    /// below the chance, so with 0.3 a roll of 0.2 casts and 0.5 does not.
    /// </summary>
    private bool RollsChance()
    {
        float chance = GetFloatProperty("ChanceToCast", 1.0f);
        return chance >= 1.0f || (chance > 0.0f && Server76.Common.MersenneRandom.RandomFloat() < chance);
    }

    // Radius comes from the GLOB named by the Radius property.
    private float GetRadius()
    {
        // A zero ID or a form that is not a GLOB record gives a radius of 0, which turns off the
        // teammate pass.
        uint globId = GetObjectProperty("Radius");
        if (globId == 0) return 0f;
        // The GLOB record is confirmed to exist before its index is looked up and cast to the
        // Globals enum to read the current value.
        if (worldStateService.DataService.Get<ESM.Signatures.GLOB>(globId) == null) return 0f;
        return worldStateService.GlobalValues.GetValue(
            (Common.FormIDRemapper.FormIndexLists.Globals)worldStateService.DataService.GetGLOBIndex(globId));
    }

    public override void Dispose() { }

    public Oneffectcastplayerteamspell(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService)
        : base(esmData, worldStateService) { }
}

/// <summary>
/// Removes all mutations from the actor that runs the script; the object-only overload has no actor
/// and does nothing.
/// </summary>
public class OnEffectCureMutationScript : ScriptBase
{
    public override void Init() { }

    public override void Run(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject)
    {
        CureFor(session?.ActiveActor);
    }

    public override void Run(World.Classes.TesObject tesObject) { }

    public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject)
    {
        CureFor(actor);
    }

    /// <summary>
    /// A null actor counts as zero removed, and only a positive count is logged.
    /// </summary>
    private static void CureFor(World.Classes.Actor actor)
    {
        int removed = actor?.CureAllMutations() ?? 0;
        if (removed > 0)
            Common.Logging.Write(Common.LogLevel.Information,
                "Decontamination cured {0} mutation(s) on actor {1}", removed, actor.EntityId.ToHex());
    }

    public override void Dispose() { }

    public OnEffectCureMutationScript(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService)
        : base(esmData, worldStateService) { }
}

/// <summary>
/// Plays the sound form named by StartSound when the script runs for an actor, and the one named by
/// FinishSound when an effect on the target ends, to clients near the target.
/// </summary>
public class OnEffectPlayAudioScript : ScriptBase
{
    /// <summary>
    /// Radius in world units around the target's position within which the sound message is queued.
    /// </summary>
    private const float SoundRange = 4096f;

    public override void Run(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject)
    {
        Play(session?.ActiveActor, "StartSound");
    }

    public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject)
    {
        Play(actor, "StartSound");
    }

    public override void OnEffectFinish(World.Classes.Actor target, World.Classes.TesObject effectHost)
    {
        Play(target, "FinishSound");
    }

    public override void Run(World.Classes.TesObject tesObject) { }

    private void Play(World.Classes.Actor target, string soundProperty)
    {
        if (target == null || ESMData == null) return;

        uint soundId = GetObjectProperty(soundProperty);
        // The property value is formatted as eight uppercase hex digits after "SNDR_" (0x1A2B
        // becomes "SNDR_00001A2B") to find the SoundDescriptors enum member; IDs with no member
        // play nothing.
        if (soundId == 0 || !Enum.TryParse<Common.FormIDRemapper.FormIndexLists.SoundDescriptors>(
                $"SNDR_{soundId:X8}", out var snd)) return;

        // The message names the target as the sound's source entity, and the target's EntityId is
        // also passed to QueueAllInRange.
        worldStateService.QueueAllInRange(target.Position, SoundRange,
            Data.Snapshots.MessageTransformer.New<Data.Snapshots.Messages.PlaySoundMsg>(item =>
            {
                item.FormID = snd;
                item.SourceEntityID = target.EntityId;
            }), null, target.EntityId);
    }

    public override void Dispose() { }

    public OnEffectPlayAudioScript(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService)
        : base(esmData, worldStateService) { }
}

/// <summary>
/// Applies a spell as an instant effect to any living actor entering the trigger, with the trigger
/// object as the caster.
/// </summary>
public sealed class OnEnterTriggerCastSpell : ScriptBase
{
    /// <summary>
    /// Selects the Footprint contact volume for deciding when an actor is inside the trigger.
    /// </summary>
    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    public override void OnTriggerEnter(World.Classes.Actor actor, World.Classes.TesObject tesObject)
    {
        if (actor == null || actor.IsDead || tesObject == null) return;

        // Three property names are tried in order; the first non-zero one wins, and if all are
        // zero nothing is cast.
        uint spellId = GetObjectProperty("SpellToCast");
        if (spellId == 0) spellId = GetObjectProperty("TriggerSpell");
        if (spellId == 0) spellId = GetObjectProperty("Spell");
        if (spellId == 0) return;

        // The trigger object's EntityId is passed both as the target ID and as the source entity
        // ID.
        worldStateService.AddInstantEffect(
            actor, tesObject.EntityId, spellId, tesObject.EntityId,
            Server76.Common.Common.CastingSource.Instant);

        Common.Logging.Write(Common.LogLevel.Debug,
            "OnEnterTriggerCastSpell: {0} applied {1} to {2}",
            tesObject.EntityId.ToHex(), spellId.ToHex(), actor.EntityId.ToHex());
    }

    public override void Dispose() { }

    public OnEnterTriggerCastSpell(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService)
        : base(esmData, worldStateService) { }
}

public partial class OnHitByMeleeCastSpell : ScriptBase
{
    /// <summary>
    /// Cooldown end times keyed by (target EntityId, hit host EntityId, or 0 when there is no host)
    /// and compared with worldStateService.Timestamp; the dictionary is static, so it is shared by
    /// every instance.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(uint, uint), uint> cooldowns = new();

    public override void OnHit(World.Classes.Actor target, World.Classes.TesObject hitHost, World.Classes.Actor attacker, uint sourceFormId, bool isMeleeHit, bool wasBlocked)
    {
        // Only melee hits whose source form passes MatchesMeleeWeapon go further, and both the
        // target and the attacker must be known.
        if (target == null || attacker == null || !isMeleeHit || !MatchesMeleeWeapon(sourceFormId)) return;

        var key = (target.EntityId, hitHost?.EntityId ?? 0);
        uint now = worldStateService.Timestamp;
        // While the timestamp is below the stored end value the hit is ignored, before any chance
        // roll.
        if (cooldowns.TryGetValue(key, out uint until) && now < until) return;

        float chance = GetFloatProperty("ChanceToCast", 1.0f);
        // A chance of 0 or less never casts and 1 or more always does; otherwise the roll must not
        // exceed the chance.
        if (chance <= 0f || (chance < 1f && Server76.Common.MersenneRandom.RandomFloat() > chance)) return;

        uint spellId = GetObjectProperty("SpellToCast");
        if (spellId == 0) return;
        bool selfCast = GetBooleanProperty("IsSelfCast", false);
        // IsSelfCast defaults to false, so the spell goes to the attacker unless set; no caster is
        // passed.
        worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(selfCast ? target : attacker, spellId, null);

        float cooldown = GetFloatProperty("Cooldown", 60f);
        // The Cooldown value is multiplied by 1000 and added to the current timestamp, so the
        // default of 60 stores now + 60000; a cooldown of zero or below stores nothing and the
        // next qualifying hit can cast again.
        if (cooldown > 0f) cooldowns[key] = now + (uint)(cooldown * 1000f);
    }

    public override void OnEffectFinish(World.Classes.Actor target, World.Classes.TesObject effectHost)
    {
        // The key matches the one used in OnHit only when a hit host was present, so a cooldown
        // stored with host ID 0 is not cleared here.
        if (target != null && effectHost != null) cooldowns.TryRemove((target.EntityId, effectHost.EntityId), out _);
    }

    public override void Run(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject) { }
    public override void Run(World.Classes.TesObject tesObject) { }
    public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject) { }
    public override void Dispose() { }

    public OnHitByMeleeCastSpell(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService)
        : base(esmData, worldStateService) { }
}

public class OverseerPersonalQuestScript : ScriptBase
{
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;
    public override void Init() { if (!_stubLoggedInit) { _stubLoggedInit = true; Common.Logging.Write(Common.LogLevel.Warning, "Init called but method is not yet present."); } }

    public override void Run(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject) { if (!_stubLoggedRun) { _stubLoggedRun = true; Common.Logging.Write(Common.LogLevel.Warning, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname, session.AccountInfo.Username, session.AccountInfo.Id.ToString()); } }
    public override void Run(World.Classes.TesObject tesObject) { if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Common.Logging.Write(Common.LogLevel.Warning, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname, tesObject.EntityId.ToHex()); } }
    public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject) { if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Common.Logging.Write(Common.LogLevel.Warning, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname, actor.EntityId.ToHex()); } }
    public override void Dispose() { }

    public OverseerPersonalQuestScript(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService)
        : base(esmData, worldStateService) { }
}

public class OverseerPersonal_PlayerConnectScript : ScriptBase
{
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;
    public override void Init() { if (!_stubLoggedInit) { _stubLoggedInit = true; Common.Logging.Write(Common.LogLevel.Warning, "Init called but method is not yet present."); } }

    public override void Run(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject) { if (!_stubLoggedRun) { _stubLoggedRun = true; Common.Logging.Write(Common.LogLevel.Warning, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname, session.AccountInfo.Username, session.AccountInfo.Id.ToString()); } }
    public override void Run(World.Classes.TesObject tesObject) { if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Common.Logging.Write(Common.LogLevel.Warning, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname, tesObject.EntityId.ToHex()); } }
    public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject) { if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Common.Logging.Write(Common.LogLevel.Warning, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname, actor.EntityId.ToHex()); } }
    public override void Dispose() { }

    public OverseerPersonal_PlayerConnectScript(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService)
        : base(esmData, worldStateService) { }
}
