/*
 * Part of the actor class that reads and writes actor values and runs the death flow. SetDead is
 * the entry point for death: it diverts an essential actor into a held-down state, diverts a
 * teamed player or Babylon bot into a timed bleedout, or marks the actor dead. A real death
 * updates the core snapshot component, starts timers that move the life state from DYING to DEAD,
 * and for NPCs turns the corpse into a loot bag before removing it. Bleedout keeps its own clock
 * (expiry timestamp, paused remainder, timer id and a serial number), and each scheduled callback
 * checks that clock before acting. BleedOutNow ends a bleedout by forcing an immediate death and
 * crediting whoever downed the actor.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.AI;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Common.FormTypes;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.World.Classes
{
    public partial class Actor : TesObject
    {
        /// <summary>
        /// Writes one actor value by form ID. The value type of the stored component entry decides
        /// which argument is used: floatVal for float values, shortVal for short values, boolVal
        /// for bool values. permVal, tempVal and damageVal are applied only when that entry carries
        /// modifiers. Does nothing on a disabled actor, and logs any exception instead of throwing
        /// it.
        /// </summary>
        public void SetActorValue(uint AVIF, float floatVal = 0.0f, bool boolVal = false, float permVal = 0.0f, float tempVal = 0.0f, float damageVal = 0.0f, short shortVal = 0)
        {
            if (Disabled)
                return;

            try
            {
                if (AVIF == 730) // SpeedMult
                {
                    AVIF = 722; // AnimMult
                    Logging.Write(LogLevel.Debug, "Request to modify SpeedMult, modifying AnimMult for actor {0}", EntityId.ToHex());
                }

                // A null result means no snapshot component holds this value, so it is kept in
                // nonComponentActorValues instead and nothing is pushed to the components.
                var actorValue = GetActorValue(AVIF);
                if (actorValue == null)
                {
                    var avif = worldState.DataService.Get<AVIF>(AVIF);

                    if (avif != null)
                    {
                        // Both branches store floatVal in the same way. Only the log level and
                        // message depend on whether a data record exists for this form ID.
                        nonComponentActorValues[AVIF] = floatVal;
                        Logging.Write(LogLevel.Info, "AVIF not found, creating Non component AVIF {1} for actor {0}  - value {2}", EntityId.ToHex(), AVIF.ToString(), floatVal);
                    }
                    else
                    {
                        nonComponentActorValues[AVIF] = floatVal;
                        Logging.Write(LogLevel.Debug, "Non component AVIF {1} set for actor {0}  - value {2}", EntityId.ToHex(), AVIF.ToString(), floatVal);
                    }

                    return;
                }

                Logging.Write(LogLevel.Debug, "AVIF type selected {0} for AVIF {1} ({3}), actor {2}", actorValue.ComponentValueType, AVIF.ToString(), EntityId.ToHex(), actorValue.EditorID);

                // The casts below assume ComponentValueType matches the concrete class. A mismatch
                // throws InvalidCastException, which the catch block logs.
                switch (actorValue.ComponentValueType)
                {
                    case ActorValueComponentValueType.ActorValueComponentValueType_Float: // Float
                        var actorValueFloat = (FloatActorValue)actorValue;
                        actorValueFloat.Value = floatVal;

                        if (actorValueFloat.valueData.HasModifiers)
                        {
                            var modifiers = (ActorValueFloatModifierValues)actorValueFloat.valueData;

                            modifiers.PermanentMod = permVal;
                            modifiers.TempMod = tempVal;
                            modifiers.DamageMod = damageVal;
                        }
                        break;
                    case ActorValueComponentValueType.ActorValueComponentValueType_Short: // Short
                        var actorValueShort = (ShortActorValue)actorValue;
                        actorValueShort.Value = shortVal;

                        if (actorValueShort.valueData.HasModifiers)
                        {
                            var modifiers = (ActorValueShortModifierValues)actorValueShort.valueData;

                            // The float modifier arguments are narrowed by truncation toward zero,
                            // so a permVal of 2.7 stores 2 and -2.7 stores -2.
                            modifiers.PermanentMod = (short)permVal;
                            modifiers.TempMod = (short)tempVal;
                            modifiers.DamageMod = (short)damageVal;
                        }
                        break;
                    // Bool values have no modifier block, so permVal, tempVal and damageVal are
                    // ignored here.
                    case ActorValueComponentValueType.ActorValueComponentValueType_Bool: // Bool
                        var actorValueBool = (BoolActorValue)actorValue;
                        actorValueBool.Value = boolVal;
                        break;
                    default:
                        break;
                }

                // Called after the switch so the new value and its modifiers are pushed together.
                // It still runs for an unrecognised value type, with nothing changed.
                UpdateActorValue(actorValue);
            }
            catch (Exception ex)
            {
                // Failures are only logged, so a caller cannot tell that the value was not
                // written.
                Logging.Write(LogLevel.Error, "AVIF Update Error on actor {0}, {1}", EntityId.ToHex(), ex);
            }
        }

        /// <summary>
        /// A disabled actor reports RECYCLE without reading its core snapshot component.
        /// </summary>
        public ActorLifeState GetActorLifeState()
        {
            if (Disabled)
                return ActorLifeState.ACTOR_LIFE_STATE_RECYCLE;

            return GetComponent<ActorCoreSnapshotComponent>().ActorLifeState;

        }

        /// <summary>
        /// Same lookup as GetActorValue, except that it returns null for a disabled actor.
        /// </summary>
        public ActorValue GetActorValueValue(uint formId)
        {
            if (Disabled)
                return null;

            return GetActorValue(formId);
        }

        // Server-truth scalar a status effect displays/updates against — current health,
        // a limb's HP, damage resistance, etc. Rads is its own floor, not an AVIF. Returns false
        // when the AV is not one this server tracks.
        public bool TryGetDisplayValue(uint formId, out float value)
        {
            // value stays 0 on every path that returns false.
            value = 0f;
            if (Disabled)
                return false;

            if (formId == RadsActorValue)
            {
                value = currentRads;
                return true;
            }

            // A form ID counts as component-backed only when both the component type and its index
            // in that list resolve. Otherwise the non-component dictionary is the only place to
            // look.
            var componentType = FormIndexLists.ActorValueComponentLists.GetComponentTypeFromActorValue(formId);
            var avIndex = FormIndexLists.ActorValueComponentLists.GetActorValueIndexFromList(formId);
            if (componentType != -1 && avIndex != -1)
            {
                switch (GetActorValue(formId))
                {
                    case FloatActorValue f:
                        value = f.Value;
                        return true;
                    case ShortActorValue s:
                        value = s.Value;
                        return true;
                    case BoolActorValue b:
                        // Bool values are reported as 1 or 0 so every tracked value fits the same
                        // float output.
                        value = b.Value ? 1f : 0f;
                        return true;
                }
                return false;
            }

            // A null dictionary counts as not tracked. TryGetValue sets value to 0 when the key is
            // missing.
            return nonComponentActorValues != null && nonComponentActorValues.TryGetValue(formId, out value);
        }

        // Damage → 0 transition. Honours GodMode and re-entrancy. NPCs drop into
        // DYING with a 3 s corpse-cleanup timer; players get full death (respawn timer,
        // perma-death handling).
        public void SetDead(string reason, bool disable = false, bool immediateDead = false, bool dontDispose = false, bool matchBlast = false)
        {
            // Stops a second call on an already dead actor, and any call on a disabled one.
            // GodMode blocks the death unless the source is a match blast.
            if (Disabled || GodMode && !matchBlast || IsDead)
                return;

            // Essential actors never reach the death code unless the source is a match blast. They
            // go to the held-down state instead.
            if (Essential && !matchBlast)
            {
                EnterEssentialBleedout(reason);
                return;
            }

            // Teamed session players and Babylon bots go through the bleedout hold first.
            // immediateDead (the hold running out) skips it and dies for real.
            if (PlayerBleedoutEnabled && (IsSessionBound || IsBabylonBot)
                && TeamId is not 0u and not uint.MaxValue
                && !immediateDead
                && CanBleedOut() && EnterBleedout(reason))
                return;

            try
            {
                // Set first so that a re-entrant SetDead from the handlers below returns at the
                // guard. It also means this actor no longer counts as a standing teammate in
                // FinishDownedTeammates.
                IsDead = true;

                // On Nuclear Winter, session players skip the AI death-weapon capture and
                // death-loot step below.
                var deathLoot = worldState.WorldType == WorldTypes.NUCLEAR_WINTER && IsSessionBound;

                // Any bleedout clock or revive in progress is torn down before the death is
                // announced. Otherwise a pending bleedout timer could run BleedOutNow on an actor
                // that is already dead.
                EndBleedout();
                AbandonRevive();
                FinishDownedTeammates(reason);

                // The loadout is read before the death handlers below reset the equipment.
                if (IsAI && !deathLoot && DeathEquippedWeaponFormId == 0)
                {
                    var (weapon, _) = Inventory.GetEquippedWeapon();
                    if (weapon != null)
                    {
                        DeathEquippedWeaponFormId = weapon.ItemFormID;
                        DeathEquippedWeaponExtra = weapon.ExtraDataList;
                    }
                }

                // Dying handlers get the last attacker. Death handlers, the effects manager and
                // the world sim then run before the snapshot state changes further down.
                TriggerOnDying(LastAttacker);
                TriggerOnDeath(this);
                worldState.EffectsManager.DispatchActorDeath(this);

                if (IsAI && !deathLoot)
                {
                    worldState.Inventories.EnsureDeathWeaponLoot(Inventory, this);
                }

                worldState.WorldSim?.EmitDeath(LocationId, Position, DeathAlertRadius, EntityId, this);

                Logging.Write(LogLevel.Info, "Setting {2} state for entity {0} because of reason {1}", EntityId.ToHex(), reason, immediateDead ? "DEAD" : "DYING");

                // The AI gets its Died action before it is disabled, so the action runs while the
                // AI is still active.
                AI?.CallAction(AINodeActions.Died, null);
                AI?.SetDisabled();

                if (IsAI && AI != null)
                    ResetCombatAnimation();

                if (IsAI)
                    SetPosition(Position, Rotation, LocationId, false, false, 1.0f, false, 0x332620, MotionSequence._1, true);

                UpdateComponent<ActorCoreSnapshotComponent>(item =>
                {
                    // immediateDead goes straight to DEAD; otherwise DYING until the corpse timer below.
                    item.ActorLifeState = immediateDead ? ActorLifeState.ACTOR_LIFE_STATE_DEAD : ActorLifeState.ACTOR_LIFE_STATE_DYING;

                    Logging.Write(LogLevel.Info, "State for entity {0} is {1}", EntityId.ToHex(), item.ActorLifeState.ToString());

                    // Also immediately zero out current health so the HUD shows 0 in the case of self infliceted damage where it kills us
                    item.Health[0] = 0;
                    item.Health[1] = 0;
                    // With immediateDead and a BaseHealth of 250, the third health entry becomes
                    // -250. This is the same value the corpse timer writes when it moves DYING to
                    // DEAD.
                    item.Health[2] = immediateDead ? (-item.BaseHealth) : 0;

                    // Clear hostility and recon targeting for every peer so nobody keeps
                    // aiming at the corpse.
                    for (uint i = 1; i <= worldState.ActorManager.PeerCount; i++)
                    {
                        item.SetHostileState(i, false);
                        item.SetReconScopeTargetState(i, false);
                    }
                    item.Disabled = 0;
                });

                // 3 s corpse-cleanup transition → DEAD, which is what tells every client to
                // fire Disable() and remove the body. Skipped for force-immediate kills.
                if (!immediateDead)
                {
                    // Runs only when the death was not immediate, so only a DYING state is moved
                    // on to DEAD.
                    worldState.TimerService.CreateTimer(DeathAnimationSettleSeconds, (id) =>
                    {
                        // If the actor was revived or reset before the timer fired, the corpse is
                        // left alone.
                        if (!IsDead)
                            return;

                        UpdateComponent<ActorCoreSnapshotComponent>(item =>
                        {
                            item.ActorLifeState = ActorLifeState.ACTOR_LIFE_STATE_DEAD;

                            // Also immediately zero out current health so the HUD shows 0 in the case of self infliceted damage where it kills us
                            item.Health[0] = 0;
                            item.Health[1] = 0;
                            item.Health[2] = -item.BaseHealth;
                        });
                    });
                }

                // With dontDispose, everything below is skipped, including player respawn data,
                // NPC corpse removal and clearing LastAttacker.
                if (!dontDispose)
                {
                    if (!IsAI)
                    {
                        worldState.BountyManager?.HandlePlayerDeath(this, LastAttacker);
                        worldState.EventService.OnPlayerDeath(this, LastAttacker, reason);

                        if (IsSessionBound)
                        {
                            // The revive health is BaseHealth cast to uint, so fractions are
                            // dropped (for example 199.9 becomes 199), and a missing component
                            // gives 0.
                            var reviveHealth = (uint)(GetComponent<ActorCoreSnapshotComponent>()?.BaseHealth ?? 0f);
                            var fatalSourceForm = ResolveFatalSourceForm();
                            UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item =>
                            {
                                item.RespawnTimerAborted = false;
                                item.RespawnServerTimeMS = worldState.Timestamp;
                                item.ServerTimeMS = worldState.Timestamp;
                                item.MaxBleedOutTimeSeconds = MaxBleedOutTimeSeconds;
                                item.MaxReviveHealth = reviveHealth;
                                item.LastFatalSpellFormID = fatalSourceForm;
                            });

                            // Perma-death takes priority. Otherwise an interior respawn is
                            // scheduled only outside Babylon, for a non-zero location other than
                            // Appalachia.
                            if (worldState.Difficulty.PermaDeath)
                                worldState.Difficulty.HandlePermaDeath(Session, reason);
                            else if (!IsInBabylon && LocationId != 0 && LocationId != WorldStateService.Appalachia)
                            {
                                // Re-plant the player in the interior after a brief respawn beat.
                                // Silent if travel already moved them.
                                var deathLocation = LocationId;
                                // The timer id is kept in interiorRespawnTimerId. When the timer
                                // fires it clears the field, then acts only if the same session
                                // actor is still dead, enabled and in the location where it died.
                                interiorRespawnTimerId = worldState.TimerService.CreateTimer(4, (id) =>
                                {
                                    interiorRespawnTimerId = 0;
                                    if (IsDead && !Disabled && Session?.ActiveActor == this && LocationId == deathLocation)
                                        worldState.FastTravelManager.RespawnInInterior(Session);
                                });
                            }
                        }
                    }
                    else
                    {
                        // Records the killer's entity ID before TryExplodeOnDeath, which uses it
                        // as the source of the death explosion. With no attacker it stays 0.
                        KilledBy = LastAttacker?.EntityId ?? 0;
                        FlaggedForRemoval = AllowAutomaticDeletion;

                        var groundZ = worldState.WorldSim?.FindHeight(Position, LocationId) ?? float.NaN;
                        var indoors = LocationId != WorldStateService.Appalachia;
                        Logging.Write(LogLevel.Warning, "CORPSE-Z entity {0} interior={1} loc {2} pos <{3:0.#},{4:0.#},{5:0.#}> serverFloorZ={6:0.#} deltaZ={7:0.#}",
                            EntityId.ToHex(), indoors, LocationId.ToHex(), Position.X, Position.Y, Position.Z, groundZ,
                            Position.Z - groundZ);

                        // A dead NPC whose state moved past DYING is put back into DYING
                        // without the death fade or hostility.
                        var snapshot = GetComponent<ActorCoreSnapshotComponent>();

                        if (snapshot != null && snapshot.ActorLifeState != ActorLifeState.ACTOR_LIFE_STATE_DYING)
                        {
                            UpdateComponent<ActorCoreSnapshotComponent>(item =>
                            {
                                item.DeathFade = false;
                                item.HostileState = 0;
                                item.ActorLifeState = ActorLifeState.ACTOR_LIFE_STATE_DYING;
                                item.ClearHostileState();
                            });
                        }

                        // Robot bodies burst on death.
                        TryExplodeOnDeath();

                        // When this fires, AllowAutomaticDeletion is checked again, so an actor
                        // that was made persistent in the meantime keeps its body.
                        worldState.TimerService.CreateTimer(CorpseToLootBagSeconds, (id) =>
                        {
                            if (!AllowAutomaticDeletion)
                                return;

                            Logging.Write(LogLevel.Warning, "AI Actor {0} has been killed, Removing from pool", EntityId.ToHex());

                            UpdateComponent<ActorCoreSnapshotComponent>(item =>
                            {
                                item.ActorLifeState = ActorLifeState.ACTOR_LIFE_STATE_DEAD;
                                item.DeathFade = true;
                                item.Disabled = 1;
                            });

                            // Body is about to be pool-deleted — leave the killer a lootable cache.
                            worldState.Inventories.CreateDeathLootBag(this);
                            // The loot bag is created while the actor and its container are still
                            // registered. After that the entity is removed from peers, the actor
                            // manager and inventories, and its pool slot is freed.
                            worldState.DeleteEntityFromPeerBase(EntityId);
                            worldState.ActorManager.RemoveActor(EntityId, out _);
                            worldState.Inventories.RemoveContainer(EntityId);
                            worldState.PoolService.MarkAvailable(PoolTypes.ENTITY, EntityId);
                        });

                        // Raised right after the removal timer is scheduled, so listeners still
                        // see the NPC in the world.
                        worldState.EventService.OnActorDeath(this, LastAttacker, reason);
                    }

                    // Cleared only on the disposing path, after both the player and NPC handlers
                    // have read it.
                    LastAttacker = null;
                }
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Error, "Error occurred setting {2} state for entity {0} because of reason {1} - Error: {3}", EntityId.ToHex(), reason, immediateDead ? "DEAD" : "DYING", ex.ToString());
            }
        }

        /// <summary>
        /// Detonates a death explosion for an AI actor whose race has one. Players, actors without
        /// a core snapshot, and races that resolve to form 0 are skipped.
        /// </summary>
        private void TryExplodeOnDeath()
        {
            if (!IsAI)
                return;

            var snapshot = GetComponent<ActorCoreSnapshotComponent>();
            if (snapshot == null)
                return;

            var raceForm = worldState.DataService.GetRACEForm((uint)snapshot.RaceIndex);
            if (raceForm == 0)
                return;

            // Results are cached per race form in raceDeathExplosions, including 0 for races
            // without an explosion, so the data lookup in ResolveRaceDeathExplosion is not
            // repeated for that race.
            var deathExplosion = raceDeathExplosions.GetOrAdd(raceForm, ResolveRaceDeathExplosion);
            if (deathExplosion == 0)
                return;

            Logging.Write(LogLevel.Info, "Robot {0} destroyed - detonating {1}", EntityId.ToHex(), deathExplosion.ToHex());
            worldState.Projectiles.DetonateExplosion(deathExplosion, Position, LocationId,
                worldState.ActorManager.GetActor(KilledBy));
        }

        /// <summary>
        /// Finds a race's death explosion, or returns 0. The race must carry the robot keyword. It
        /// then tries, in order: the race's explodable explosion, the explosion on its debris
        /// scale, and the first body-part node with part type 0 and a non-zero explosion.
        /// </summary>
        private uint ResolveRaceDeathExplosion(uint raceForm)
        {
            var race = worldState.DataService.Get<RACE>(raceForm);
            if (race == null)
                return 0;

            // Robotic races only.
            if (!(race.Keywordslist?.Keywords?.Contains(ActorTypeRobotKeyword) ?? false))
                return 0;

            // The race's own explosion, else the one on its debris scale.
            var explosion = race.Data?.Explodableexplosion ?? 0;
            explosion = explosion != 0 ? explosion : race.Data?.Debrisscale?.Explosion ?? 0;
            if (explosion != 0)
                return explosion;

            // Otherwise a body part node may carry the blast.
            var bodyParts = worldState.DataService.Get<BPTD>(race.Bodypartdata)?.Bodypartslist;
            // A missing body-part record or list is treated as an empty list, so the result is 0.
            foreach (var part in bodyParts ?? new List<BPTD.BodypartslistStruct>())
            {
                var nodeData = part?.Bodypartnodedata;
                if (nodeData?.Parttype == 0 && nodeData.Explodableexplosion != 0)
                    return nodeData.Explodableexplosion;
            }
            return 0;
        }

        /// <summary>
        /// Brings an angle in radians into the range from -π to π one full turn at a time. For
        /// example, 4.0 becomes 4.0 - 2π ≈ -2.283.
        /// </summary>
        private static float WrapAngle(float a)
        {
            while (a > MathF.PI) a -= 2 * MathF.PI;
            while (a < -MathF.PI) a += 2 * MathF.PI;
            return a;
        }

        /// <summary>
        /// Turns from one angle toward another by at most maxStep, along the shorter way round. For
        /// example, from 3.0 to -3.0 with a step of 0.1: the wrapped difference is ≈ +0.283, so the
        /// result is 3.1. That result is not wrapped again.
        /// </summary>
        private static float StepAngle(float from, float to, float maxStep)
        {
            var d = WrapAngle(to - from);
            if (MathF.Abs(d) <= maxStep)
                return to;

            return from + MathF.Sign(d) * maxStep;
        }

        /// <summary>
        /// Form reported to the client as the source of the fatal hit. It is 0 when there is no
        /// attacker, when the damage was self-inflicted, or when the attacker has no equipped
        /// weapon.
        /// </summary>
        private uint ResolveFatalSourceForm()
        {
            if (LastAttacker == null || LastAttacker == this)
                return 0;

            var weapon = LastAttacker.Inventory?.GetEquippedWeapon().Item2;
            if (weapon == null)
                return 0;

            // The weapon's object effect is preferred over the weapon's own form ID.
            return weapon.Objecteffect != 0 ? weapon.Objecteffect : weapon.FormID;
        }

        // Drops an essential actor into the ACTOR_LIFE_STATE_DOWN state instead of killing it,
        // keeping it at 1 health until the game-setting hold runs out.
        private void EnterEssentialBleedout(string reason)
        {
            // Without a core snapshot the essential actor is neither downed nor killed. SetDead
            // has already returned, so the hit has no effect.
            var snapshot = GetComponent<ActorCoreSnapshotComponent>();
            if (snapshot == null)
                return;

            // A re-hit while already down just keeps it at 1 health.
            if (snapshot.ActorLifeState == ActorLifeState.ACTOR_LIFE_STATE_DOWN)
            {
                SetHealth(1f, "EssentialDown");
                return;
            }

            // The hold length comes from a game setting, with a fallback default when the setting
            // is missing.
            var holdSeconds = worldState.DataService.GetGameSettingFloat("fEssentialDeathTime", DefaultEssentialDeathSeconds);
            var bleedoutFraction = worldState.DataService.GetGameSettingFloat("fBleedoutDefault", DefaultBleedoutHealthFraction);
            Logging.Write(LogLevel.Info, "Essential entity {0} downed for {1}s (reason {2})",
                EntityId.ToHex(), holdSeconds, reason);

            AI?.CallAction(AINodeActions.Bleedout, null);
            AI?.SetDisabled();

            UpdateComponent<ActorCoreSnapshotComponent>(item =>
            {
                item.ActorLifeState = ActorLifeState.ACTOR_LIFE_STATE_DOWN;
            });

            SetHealth(1f, "EssentialDown");
            // Not stored in bleedOutTimerId, so this timer cannot be cancelled through the
            // bleedout clock.
            worldState.TimerService.CreateTimer(holdSeconds, (_) =>
            {
                if (IsDead || bleedOutTimerId != 0)
                    return;

                // A non-zero bleedOutTimerId makes this callback return early, so it is set before
                // ExpireBleedout runs.
                bleedOutTimerId = 999999;
                ExpireBleedout();
            });
        }

        /// <summary>
        /// An essential actor's hold has run out: it gets back up with the bleedout share of its
        /// health instead of dying.
        /// </summary>
        private void ExpireBleedout()
        {
            // The recovered health is BaseHealth times the bleedout fraction, with a minimum of 1.
            // For example, 200 × 0.1 gives 20, while 5 × 0.1 = 0.5 is raised to 1.
            EndBleedout();
            UpdateComponent<ActorCoreSnapshotComponent>(item => item.ActorLifeState = ActorLifeState.Alive);
            float baseHealth = GetComponent<ActorCoreSnapshotComponent>()?.BaseHealth ?? 0f;
            float fraction = worldState.DataService.GetGameSettingFloat("fBleedoutDefault", DefaultBleedoutHealthFraction);
            SetHealth(MathF.Max(1f, baseHealth * fraction), "EssentialRecovered");
            AI?.SetEnabled();
            PlayAnimState(AnimState.GetUp);
        }

        // Bleedout and downed both count as a downed actor.
        public static bool IsDownedLifeState(ActorLifeState state)
            => state is ActorLifeState.ACTOR_LIFE_STATE_BLEEDOUT
                        or ActorLifeState.ACTOR_LIFE_STATE_DOWNED;

        /// <summary>
        /// True only for a living actor in BLEEDOUT or DOWNED. The essential DOWN state does not
        /// count.
        /// </summary>
        public bool IsBleedingOut
        {
            get
            {
                if (IsDead)
                    return false;

                var snapshot = GetComponent<ActorCoreSnapshotComponent>();
                return snapshot != null && IsDownedLifeState(snapshot.ActorLifeState);
            }
        }

        public bool NoBleedoutRecovery { get; set; }

        /// <summary>
        /// Babylon actors count as Nuclear Winter whatever the world type.
        /// </summary>
        private bool InNuclearWinter => IsInBabylon || worldState.WorldType == WorldTypes.NUCLEAR_WINTER;

        /// <summary>
        /// Outside Nuclear Winter any actor can bleed out. Inside it, only a player or Babylon bot
        /// with a teammate still standing can.
        /// </summary>
        private bool CanBleedOut()
            => !InNuclearWinter || ((!IsAI || IsBabylonBot) && HasStandingTeammate());

        private bool IsBabylonBot => IsAI && AI?.Babylon != null;

        public Actor ActiveReviver => activeReviver;

        // True while another team member is still up and able to revive.
        private bool HasStandingTeammate()
        {
            // Without a team or member list there is nobody to revive, so the answer is false.
            var members = worldState.TeamManager?[TeamId]?.GetTeamMembers();
            if (members == null)
                return false;

            foreach (var member in members)
            {
                if (member.EntityId == EntityId)
                    continue;

                var teammate = worldState.ActorManager.GetActor(member.EntityId);
                if (teammate != null && !teammate.Disabled && !teammate.IsDead && !teammate.IsBleedingOut)
                    return true;
            }

            return false;
        }

        // When a Nuclear Winter team member dies, downed teammates with nobody left
        // standing to revive them bleed out at once.
        private void FinishDownedTeammates(string reason)
        {
            // Applies only to a session player or Babylon bot on a real team in Nuclear Winter.
            // Team IDs 0 and uint.MaxValue are treated as no team.
            if (!(IsSessionBound || IsBabylonBot) || !InNuclearWinter || TeamId is 0u or uint.MaxValue)
                return;

            var members = worldState.TeamManager?[TeamId]?.GetTeamMembers();
            if (members == null)
                return;

            // Iterates over a copy of the member list. Each teammate's BleedOutNow runs SetDead,
            // which can change team state while the loop is running.
            foreach (var member in members.ToArray())
            {
                if (member.EntityId == EntityId)
                    continue;

                var teammate = worldState.ActorManager.GetActor(member.EntityId);
                if (teammate != null && teammate.IsBleedingOut && !teammate.HasStandingTeammate())
                    teammate.BleedOutNow(reason);
            }
        }

        public Actor RevivingTarget { get; private set; }

        private static float BleedoutHealthPool() => BleedoutHealthPoolPoints;

        // ---- pause/resume clock ----

        private float BleedoutRemainingMs()
            => bleedoutPausedRemainingMs >= 0
                ? bleedoutPausedRemainingMs
                : (long)bleedoutExpireAtMs - worldState.Timestamp;

        /// <summary>
        /// Starts a bleedout and returns true when the actor is now downed, so SetDead returns
        /// without killing it. It returns false only when there is no core snapshot, which lets
        /// SetDead go on to a real death.
        /// </summary>
        private bool EnterBleedout(string reason)
        {
            var snapshot = GetComponent<ActorCoreSnapshotComponent>();
            if (snapshot == null)
                return false;

            // Already downed: reports success without restarting the clock, the invulnerability or
            // the handlers.
            if (IsDownedLifeState(snapshot.ActorLifeState))
                return true;

            AbandonRevive();

            bleedOutReason = reason;
            downedBy = LastAttacker;
            activeReviver = null;
            bleedoutPausedRemainingMs = -1;
            // Every timer captured under an older serial value ignores itself once this increment
            // happens.
            var serial = ++bleedoutSerial;

            var now = worldState.Timestamp;
            // The expiry is an absolute server timestamp. BleedoutRemainingMs subtracts the
            // current time from it as a signed value, so an expiry of 10000 read at 12000 gives
            // -2000.
            bleedoutExpireAtMs = now + (uint)BleedoutTimeMs;
            var pool = BleedoutHealthPool();
            // True only when this bleedout is the one that turned invulnerability on, so an actor
            // that was already invulnerable is left as it was.
            bleedoutGrantedInvulnerability = !snapshot.Invulnerable;

            UpdateComponent<ActorCoreSnapshotComponent>(item =>
            {
                item.ActorLifeState = ActorLifeState.ACTOR_LIFE_STATE_BLEEDOUT;
                item.Health[0] = 0;
                item.Health[1] = 0;
                item.Health[2] = -item.BaseHealth;

                if (bleedoutGrantedInvulnerability)
                    item.Invulnerable = true;
            });

            if (IsAI)
            {
                // Drop the combat animation, settle the body in place and stop the AI while it waits.
                ResetCombatAnimation();
                SetPosition(Position, Rotation, LocationId, false, false, 1f, false, 0x332620, MotionSequence._1, true);
                AI?.SetDisabled();
            }

            if (bleedoutGrantedInvulnerability)
            {
                // Brief invulnerability right after going down; a newer bleedout keeps its own.
                var window = worldState.DataService.GetGameSettingFloat("fTemporaryInvulnerabilityTimeOnBleedOut", 2f);
                worldState.TimerService.CreateTimer(window, _ =>
                {
                    // A serial check, so a timer from an earlier bleedout cannot clear the
                    // protection of a newer one.
                    if (serial == bleedoutSerial)
                        ClearBleedoutInvulnerability();
                });
            }

            if (IsSessionBound)
            {
                UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item =>
                {
                    item.RespawnTimerAborted = false;
                    item.RespawnServerTimeMS = now;
                    // Unlike a real death, where this field holds the current time, here it holds
                    // the expiry timestamp so the client can count down.
                    item.ServerTimeMS = bleedoutExpireAtMs;
                    item.MaxBleedOutTimeSeconds = MaxBleedOutTimeSeconds;
                    item.MaxReviveHealth = pool;
                    item.LastFatalSpellFormID = ResolveFatalSourceForm();
                });
            }

            if (InNuclearWinter && GetComponent<QuickPlayBabylonDataComponent>() != null)
            {
                UpdateComponent<QuickPlayBabylonDataComponent>(item =>
                {
                    item.serverTimeMS = bleedoutExpireAtMs;
                    item.MaxBleedoutTimeMS = BleedoutTimeMs;
                    item.MaxBleedoutHealth = pool;
                    // uint.MaxValue is the value written for "no reviver" at the start of a
                    // bleedout.
                    item.ReviverId = uint.MaxValue;
                });

                // The downer's cumulative down count.
                if (downedBy != null && downedBy != this
                    && downedBy.GetComponent<QuickPlayBabylonDataComponent>() != null)
                    downedBy.UpdateComponent<QuickPlayBabylonDataComponent>(other =>
                    {
                        other.PlayerDowns++;
                    });
            }

            if (downedBy != null && downedBy != this)
                downedBy.AI?.Babylon?.NoticeOpponentDropped(this, downed: true);

            TriggerOnDying(LastAttacker);

            Logging.Write(LogLevel.Info, "Actor {0} bleeding out for {1}s (reason {2}), pool {3}",
                EntityId.ToHex(), MaxBleedOutTimeSeconds, reason, pool);

            // Expiry is driven by the timer below. The stored timestamp lets a paused or
            // rescheduled clock pick up the time that is left.
            ScheduleBleedoutExpiry(BleedoutTimeMs);
            return true;
        }

        /// <summary>
        /// Replaces any pending expiry timer with one for the given number of milliseconds. Only
        /// the newest timer of the current bleedout can end it.
        /// </summary>
        private void ScheduleBleedoutExpiry(float remainingMs)
        {
            if (bleedOutTimerId != 0)
                worldState.TimerService.Delete(bleedOutTimerId);

            var serial = bleedoutSerial;
            // The delay is converted to seconds with a floor of 0.05. For example, 30 ms becomes
            // 0.03 s and is raised to 0.05 s.
            bleedOutTimerId = worldState.TimerService.CreateTimer(Math.Max(0.05, remainingMs / 1000.0), (id) =>
            {
                if (serial != bleedoutSerial)
                    return;

                bleedOutTimerId = 0;

                // A revived actor, or a paused clock (bleedoutPausedRemainingMs of 0 or more),
                // leaves the bleedout running without a timer.
                if (!IsBleedingOut || bleedoutPausedRemainingMs >= 0)
                    return;

                var remaining = BleedoutRemainingMs();
                // Anything over 50 ms left, for example after the clock was resumed or extended,
                // schedules a new timer for the remainder instead of killing the actor.
                if (remaining > 50f)
                {
                    // Time is still left on the clock — reschedule for the rest.
                    ScheduleBleedoutExpiry(remaining);
                    return;
                }

                Logging.Write(LogLevel.Info, "Actor {0} bled out — dying for real", EntityId.ToHex());
                BleedOutNow(bleedOutReason ?? "bleedout expired");
            });
        }

        /// <summary>
        /// Downs a session player or Babylon bot on demand. Unlike SetDead, it does not check the
        /// team, the Nuclear Winter teammate rule or the bleedout setting.
        /// </summary>
        public bool ForceBleedout(string reason)
        {
            if (Disabled || IsDead || IsBleedingOut || (!IsSessionBound && !IsBabylonBot))
                return false;

            return EnterBleedout(reason);
        }

        /// <summary>
        /// Ends a running bleedout with an immediate death. It does nothing if the actor is not
        /// bleeding out.
        /// </summary>
        public void BleedOutNow(string reason)
        {
            if (!IsBleedingOut)
                return;

            // Read before SetDead, which tears down the bleedout and runs the death handlers.
            var killer = downedBy;
            SetDead(reason ?? "bleedout expired", false, immediateDead: true);

            // The death is credited only if SetDead actually marked the actor dead. GodMode or
            // Essential can make it return early.
            if (IsDead)
                CreditDeath(killer);
        }
    }
}
