/*
 * Drives an actor's visible state by editing its snapshot components: combat and emote animations,
 * furniture entry and exit, weapon equipping, carry weight, keywords and the display name. Attack
 * animations are gated by AI.AttackTimerId, which DoCombatAnimation sets and its own timer clears,
 * so one attack window runs at a time. Furniture exit is two-phase: ExitFurniture clears occupancy
 * at once through TryBeginFurnitureExit, and a timer later drops the ExitingFurniture flag that
 * IsBusyInFurniture reads. Carry weight is derived from Strength by CalculateBaseCarryWeight,
 * which RefreshCarryWeight and SetCarryWeightLimit both use. Most animation calls return early for
 * session-bound actors whose AI has no Babylon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.AI;
using Server76.Logic.AI.Logic;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest;
using Server76.Logic.World.Structs;
using System.Numerics;

namespace Server76.Logic.World.Classes
{
    public partial class Actor : TesObject
    {
        /// <summary>
        /// Plays a timed melee/unarmed attack animation for any actor.
        /// </summary>
        private void DoCombatAnimation(uint targetId, Vector3 targetPos, Actor targetActor, bool isMelee, float attackDuration, Vector3? aimDirection = null)
        { 
            // Session-bound actors whose AI has no Babylon get no attack animation; actors that
            // are not session-bound go on.
            if (IsSessionBound && AI?.Babylon == null)
            {
                return;
            } 
            // The flag is set by SetAttackTimerId(1u) below and cleared only in the timer
            // callback, so overlapping calls within one attack window are dropped rather than
            // queued.
            if (AI!.AttackTimerId != 0u)
            {
                // A still-open attack window owns the shared behavior state until
                // its own timer fires.
                return;
            }

            uint actionId = AI.AttackAction;
            // The default action is only filled in here when Babylon is present; otherwise
            // actionId can stay 0, which the melee branch below still replaces but the ranged
            // branch sends unchanged.
            if (actionId == 0u && AI.Babylon != null)
            {
                actionId = ActionRightAttackDefault;
            }
            // Ranged attacks use -1, and a melee event name that the graph does not know also
            // gives a negative id; both take the branch that sends the fixed 1023u event value.
            int animEventId = isMelee
                ? worldState.GetBehaviorEventId(AI.BehaviorGraph, AI.AttackEvent)
                : -1;
            // A null targetActor means the target is a structure known only by targetId, so only
            // the ids and event data are logged.
            if (targetActor != null)
            {
                Logging.Write(
                    LogLevel.Debug,
                    "Entering combat for actor {0}, target {1}: event='{2}' id={3} aact={4} graph='{5}' aggression={6} factionReaction={7} retaliation={8} relationOverride={9}",
                    AI.Actor.EntityId.ToHex(),
                    AI.Combat?.Target?.EntityId.ToHex(),
                    AI.AttackEvent,
                    animEventId,
                    actionId.ToHex(),
                    AI.BehaviorGraph,
                    AI.AggressionLevel,
                    GetFactionReaction(targetActor),
                    AI.IsAngryAt(targetActor.EntityId),
                    AI.TryGetRelationOverride(targetActor.EntityId, out bool relationAngry) ? relationAngry.ToString() : "none");
            }
            else
            {
                Logging.Write(
                    LogLevel.Debug,
                    "Actor {0} attacking structure {1}: event='{2}' id={3} aact={4}",
                    AI.Actor.EntityId.ToHex(),
                    targetId.ToHex(),
                    AI.AttackEvent,
                    animEventId,
                    actionId.ToHex());
            }
            // Set before the component update and the timer, so a call that arrives during this
            // attack sees a nonzero id at the guard above.
            AI.SetAttackTimerId(1u);

            this.UpdateComponent<RemoteServerActorBehaviorComponent>(item =>
            {
                // An explicit aim direction wins; otherwise the vector runs from this actor to the
                // target, e.g. a target 3 along X and 4 along Y becomes (0.6, 0.8, 0).
                Vector3 eyeDir = aimDirection ?? (targetPos - Position);
                // A near-zero vector, such as a target at the actor's own position, cannot be
                // normalized, so UnitY is used instead.
                if (eyeDir.LengthSquared() > 0.0001f)
                    eyeDir = Vector3.Normalize(eyeDir);
                else
                    eyeDir = Vector3.UnitY;

                item.BehaviorComponent.NextCombatSequence();
                // The idle form is cleared so the net action carries only the attack.
                item.BehaviorComponent.NetAction_IdleFormID = 0u;

                if (animEventId >= 0)
                {
                    // This fallback matters when Babylon is null: a melee attack with a valid
                    // event still gets the default right attack action.
                    item.BehaviorComponent.NetAction_ActionId = actionId == 0u ? ActionRightAttackDefault : actionId;
                    item.BehaviorComponent.NetAction_AnimEventId = (uint)animEventId;
                }
                else
                {
                    item.BehaviorComponent.NetAction_ActionId = actionId;
                    item.BehaviorComponent.NetAction_AnimEventId = 1023u;
                }

                item.BehaviorComponent.NetAction_TargetId = targetId;
                item.BehaviorComponent.NetAction_bReevaluate = false;

                item.BehaviorComponent.WeaponDrawn = true;
                item.BehaviorComponent.LookAtTarget = true;

                item.BehaviorComponent.LookingAction_InCombatAttack = true;
                item.BehaviorComponent.LookingAction_EntityId = targetId;
                item.BehaviorComponent.LookingAction_ActionTimeStamp = worldState.Timestamp;
                item.BehaviorComponent.LookingAction_TargetSimulationTime = worldState.Timestamp;
                item.BehaviorComponent.LookingAction_AttackerPosition = Position;
                item.BehaviorComponent.LookingAction_EyeDirection = eyeDir;
                item.BehaviorComponent.LookingAction_WeaponServerId = 0xffffffff;

                item.BehaviorComponent.NetAction_ActionTimeStamp = worldState.Timestamp;
                item.BehaviorComponent.TimeStamp = worldState.Timestamp;
                item.BehaviorComponent.KeywordFormIDIndex1 = 0u;
                item.BehaviorComponent.KeywordFormIDIndex2 = 0u;

                // Melee swings keep the gun lowered; ranged attacks put it in the firing state.
                item.BehaviorComponent.GunState = isMelee ? GunState.GunState_Down : GunState.GunState_Fire;
            });

            // With Babylon present, melee time is shortened by the perk speed multiplier for the
            // equipped weapon's FormID (0 with no inventory or weapon); e.g. 1 second at a
            // multiplier of 1.25 gives 0.8 seconds.
            float attackSeconds = isMelee && AI?.Babylon != null
                ? MinAttackAnimSeconds / AI.Babylon.Perks.MeleeSpeedMultiplier(Inventory?.GetEquippedWeapon().Item2?.FormID ?? 0u)
                : MinAttackAnimSeconds;

            float animDuration = attackSeconds;
            // The window lasts for the longer of the caller's duration and the animation time;
            // e.g. attackDuration 1.5 and animation 0.8 wait 1.5 seconds.
            float totalWait = MathF.Max(attackDuration, animDuration);

            // The callback resets the animation before clearing the attack id, so an attack that
            // starts right after the id clears is not undone by this reset.
            worldState.TimerService.CreateTimer(totalWait, (id) =>
            {
                Logging.Write(LogLevel.Debug, "Exiting combat for actor {0}", targetId.ToHex());
                ResetCombatAnimation();
                AI.SetAttackTimerId(0);
            });
        }

        /// <summary>
        /// Resets the actor loading wait states so that the client keeps loading after a cell transition
        /// </summary>
        public void ResetWaitState()
        {
            // AI actors are marked as done loading, while players get the unlocked state and go
            // back to Loading so the client keeps going after the transition.
            LoadingScreenWaitState = IsAI
                ? LoadingScreenWaitStates.LoadingScreenIsFinished
                : LoadingScreenWaitStates.ExpeditionLifecycle_Unlocked;

            // Both wait-state fields start equal after a reset.
            LastWaitState = LoadingScreenWaitState;

            // 1 = Loading, 5 = InWorld.
            TransportState = IsAI ? ClientStates.InWorld : ClientStates.Loading;
        }


        /// <summary>
        /// Returns the formId of the furniture currently occupied by this actor.
        /// </summary>
        public uint GetFurnitureFormID()
        {
            ActorCoreSnapshotComponent core = GetComponent<ActorCoreSnapshotComponent>();
            // Returns 0 both when the core component is missing and when no furniture is occupied.
            return core?.OccupiedFurnitureId ?? 0u;
        }

        /// <summary>
        /// Marks the actor as entering the given furniture object.
        /// </summary>
        /// <param name="furnitureId">Furniture object reference id.</param>
        /// <param name="markerIndex">Sit/idle marker index.</param>
        public void EnterFurniture(uint furnitureId, int markerIndex = 0)
        {
            // Setting occupied and desired ids and clearing ExitingFurniture makes a pending exit
            // timer from ExitFurniture leave this newer use alone.
            UpdateComponent<ActorCoreSnapshotComponent>((item) =>
            {
                item.InteractingWithFurniture = true;
                item.ExitingFurniture = false;
                item.OccupiedFurnitureId = furnitureId;
                item.DesiredFurnitureId = furnitureId;
                item.FurnitureMarkerIndex = markerIndex;
            });
        }

        /// <summary>
        /// Starts the furniture exit animation.
        /// </summary>
        public void ExitFurniture(float busySeconds = 1f)
        {
            // The power armor workbench is ended first, whether or not an exit actually begins.
            worldState.PowerArmor?.EndWorkbench(this);

            // The id is read before TryBeginFurnitureExit zeroes it, because the exited trigger at
            // the end needs it.
            uint formId = GetComponent<ActorCoreSnapshotComponent>()?.OccupiedFurnitureId ?? 0u;
            bool beganExit = false;
            UpdateComponent<ActorCoreSnapshotComponent>((item) =>
            {
                beganExit = TryBeginFurnitureExit(item);
            });
            // Nothing was occupied, desired or interacting, so no timer starts and no exit trigger
            // fires.
            if (!beganExit)
            {
                return;
            }

            // After busySeconds (1 by default), ExitingFurniture is dropped so IsBusyInFurniture
            // turns false.
            worldState.TimerService.CreateTimer(busySeconds, (_) =>
            {
                UpdateComponent<ActorCoreSnapshotComponent>((item) =>
                {
                    // A player can intentionally start another furniture use while
                    // the previous exit animation is still busy. Preserve that newer
                    // request and let its completion clear it.
                    if (item.InteractingWithFurniture ||
                        item.OccupiedFurnitureId != 0u ||
                        item.DesiredFurnitureId != 0u)
                    {
                        return;
                    }

                    item.ExitingFurniture = false;
                    item.ProcessMe = true;
                });
            });

            // Fires right away, not when the timer ends; when only the interacting flag was set,
            // formId is 0 and the lookup result passes through the null-conditional call.
            worldState.ObjectManager[formId]?.TriggerFurnitureExited(this);
        }

        /// <summary>
        /// Starts an exit only for a genuinely occupied or desired furniture state.
        /// </summary>
        internal static bool TryBeginFurnitureExit(ActorCoreSnapshotComponent core)
        {
            // Any one of the three fields is enough to start an exit; e.g.
            // InteractingWithFurniture false with DesiredFurnitureId 42 still proceeds.
            if (!core.InteractingWithFurniture &&
                core.OccupiedFurnitureId == 0u &&
                core.DesiredFurnitureId == 0u)
            {
                return false;
            }

            // Clears all occupancy fields and sets ExitingFurniture in one pass, so callers that
            // get true see a consistent exiting state.
            core.InteractingWithFurniture = false;
            core.ExitingFurniture = true;
            core.OccupiedFurnitureId = 0u;
            core.DesiredFurnitureId = 0u;
            core.FurnitureMarkerIndex = 0;
            core.ProcessMe = true;
            return true;
        }

        /// <summary>
        /// Returns true while the actor is entering or exiting a furniture interaction.
        /// </summary>
        public bool IsBusyInFurniture
        {
            get
            {
                ActorCoreSnapshotComponent core = GetComponent<ActorCoreSnapshotComponent>();
                // A missing core component counts as not busy.
                return core != null && (core.InteractingWithFurniture || core.ExitingFurniture);
            }
        }

        /// <summary>
        /// Adds and equips a random weapon from an AI actor's weapon class.
        /// </summary>
        public void AddAndEquipWeapon(WeaponClass wClass, RACE race = null)
        {
            // With a race, its keyword list must hold ActorTypeNPC; when the race or its list is
            // null, the actor's own keyword is checked in the "0x" plus eight hex digits form that
            // AddBaseKeywords writes.
            if (!(race?.Keywordslist?.Keywords?.Contains(ActorTypeNPC) ?? HasKeyword($"0x{ActorTypeNPC:X8}")))
                return;

            var torso = Inventory.GetEquippedWeapon();
            var legs = Inventory.GetMeleeWeapon();
            // Stops when an equipped weapon exists that is not the same object as the melee weapon
            // entry; continues when nothing is equipped or both refer to the same entry.
            if (torso.Item1 is not null && !ReferenceEquals(torso.Item1, legs.Item1))
                return;

            //get random weapon of type
            List<WeaponTypes> meleeTypes = [WeaponTypes.Melee_Spear, WeaponTypes.Melee_Knife_Unique, WeaponTypes.Melee_1Handed, WeaponTypes.Melee_2Handed, WeaponTypes.Melee_Staff, WeaponTypes.Melee_Bayonet];
            List<WeaponTypes> unarmedTypes = [WeaponTypes.UnarmedWeapon, WeaponTypes.Grenades];
            // The pool holds every weapon of each listed type, and one entry is picked from it.
            var random = TypeHelpers.Random( 
                   (wClass == WeaponClass.Melee ? meleeTypes : unarmedTypes)
                      .SelectMany(type => worldState.WeaponInfo.GetWeaponsOfType(type)).ToList()
              );

            // No pick means the inventory and behavior state stay unchanged.
            if (random == null)
            {
                return;
            }

            Logging.Write(LogLevel.Debug, "Equipping AI {0} with weapon class {1}, weapon {2} ({3})",
                EntityId.ToHex(),
                wClass,
                random.WeaponType,
                random.FormID.ToString());

            // We are not going to be picky, just equip one
            Inventory.UnequipCurrentWeapon();
            // A default instance of the chosen form is built and added with the NpcLoadout reason
            // after the current weapon is unequipped.
            Inventory.AddItem(random.FormID, false, -2, true, false, ItemTransferReason.NpcLoadout,
                worldState.Inventories.BuildDefaultItemInstance(random.FormID, 0), 1, true, false, false, 0u, false, false, false);
            // Clear any stale weapon culls. The first combat swing re-enables weapon
            // drawing; doing it here would make NPCs visibly armed before combat.
            UpdateComponent<RemoteServerActorBehaviorComponent>((item) =>
            {
                item.BehaviorComponent.WeaponDrawn = false;
                item.BehaviorComponent.WeaponIsCulled = false;
            });
        }

        /// <summary>
        /// Switches an actor to an existing weapon inventory entry without creating a duplicate.
        /// </summary>
        public void SwitchWeapon(InventoryItemNetworkData weapon)
        {
            // A null weapon or one already equipped leaves everything unchanged.
            if (weapon is null || weapon.IsEquipped)
            {
                return;
            }

            Inventory.EquipWeapon(weapon);
            // An unholstered weapon is visible; clear any stale cull bit.
            UpdateComponent<RemoteServerActorBehaviorComponent>((item) =>
            {
                item.BehaviorComponent.WeaponDrawn = true;
                item.BehaviorComponent.WeaponIsCulled = false;
            });
        }

        /// <summary>
        /// Toggles sneaking (crouch) on the given actor.
        /// </summary>
        public void SetSneaking(bool sneaking)
        {
            UpdateComponent<RemoteServerActorBehaviorComponent>((item) =>
            {
                item.BehaviorComponent.Sneaking = sneaking;
            });
        }

        private float CalculateBaseCarryWeight()
        {
            // Game settings override the class constants, which serve only as fallbacks.
            float baseCarryWeight = worldState.DataService.GetGameSettingFloat(
                "fAVDCarryWeightBase", BaseCarryWeight);
            float carryMultiplier = worldState.DataService.GetGameSettingFloat(
                "fAVDCarryWeightMult", CarryWeightPerStrength);
            float strength = GetSPECIAL(SPECIAL.Strength);

            // Strength modifiers from either float or short storage are added to the display
            // value; other storage adds nothing.
            ActorValue strengthValue = GetActorValue((uint)SPECIAL.Strength);
            if (strengthValue is FloatActorValue floatValue &&
                floatValue.valueData is ActorValueFloatModifierValues floatModifiers)
            {
                strength += floatModifiers.PermanentMod +
                            floatModifiers.TempMod +
                            floatModifiers.DamageMod;
            }
            else if (strengthValue is ShortActorValue shortValue &&
                     shortValue.valueData is ActorValueShortModifierValues shortModifiers)
            {
                strength += shortModifiers.PermanentMod +
                            shortModifiers.TempMod +
                            shortModifiers.DamageMod;
            }

            // Strength is clamped to 1..100 before scaling; e.g. base 150, multiplier 10 and
            // strength 5 give 200.
            return baseCarryWeight + carryMultiplier * Math.Clamp(strength, 1f, 100f);
        }

        public float GetCarryWeightLimit()
        {
            // The limit is the value plus permanent, temp and damage modifiers when modifier data
            // is present; e.g. 200 + 25 + 0 - 10 gives 215. Without modifiers the raw value is
            // used, and any other case gives 0.
            switch (GetActorValue(CarryWeightActorValue))
            {
                case ShortActorValue { valueData: ActorValueShortModifierValues modifierValues } shortValue:
                    return shortValue.Value + modifierValues.PermanentMod +
                           modifierValues.TempMod + modifierValues.DamageMod;
                case FloatActorValue { valueData: ActorValueFloatModifierValues modifierValues } floatValue:
                    return floatValue.Value + modifierValues.PermanentMod +
                           modifierValues.TempMod + modifierValues.DamageMod;
                case ShortActorValue shortValue:
                    return shortValue.Value;
                case FloatActorValue floatValue:
                    return floatValue.Value;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Sets a whole-number <c>CarryWeight</c> limit without discarding modifiers.
        /// <paramref name="limit"/> is the final limit in 1..32767.
        /// </summary>
        public void SetCarryWeightLimit(float limit)
        {
            // Rejects NaN, infinities, values outside 1..32767 and fractions; e.g. 250.5 throws.
            if (!float.IsFinite(limit) || limit < 1f || limit > short.MaxValue || limit != MathF.Truncate(limit))
                throw new ArgumentException("Carry weight requires a whole number between 1 and 32767.");
            // Only short-valued carry weight with modifier data can be set this way.
            if (GetActorValue(CarryWeightActorValue) is not ShortActorValue shortValue ||
                shortValue.valueData is not ActorValueShortModifierValues modifiers)
                throw new InvalidOperationException("The actor's carry-weight component is not available.");

            short newBaseValue = (short)Math.Clamp(CalculateBaseCarryWeight(), short.MinValue, short.MaxValue);
            // The permanent modifier absorbs the gap so GetCarryWeightLimit returns the limit;
            // e.g. limit 300, base 200, temp 10 and damage -5 give 95, and 200 + 95 + 10 - 5 =
            // 300.
            float newPermanentMod = limit - newBaseValue - modifiers.TempMod - modifiers.DamageMod;
            // The modifier has to fit in a short; large temp or damage effects can push it out of
            // range.
            if (newPermanentMod < short.MinValue || newPermanentMod > short.MaxValue)
                throw new ArgumentException("This limit exceeds the carry-weight modifier range with the actor's current effects.");

            SetActorValue(CarryWeightActorValue, newBaseValue, false, newPermanentMod,
                modifiers.TempMod, modifiers.DamageMod, newBaseValue);
        }

        /// <summary>
        /// Recomputes carry weight from current SPECIAL values and updates it on the client.
        /// Should be called whenever SPECIAL values change.
        /// </summary>
        public void RefreshCarryWeight()
        {
            // Only session-bound actors are recomputed.
            if (!IsSessionBound)
            {
                return;
            }

            // For players with WeightCheat on, the value is set with zeroed modifiers instead of
            // being derived from Strength.
            if (Settings.Instance.WeightCheat && !IsAI)
            {
                SetActorValue(CarryWeightActorValue, 76000f, false, 0f, 0f, 0f, 0x7FFF);
                return;
            }

            float baseCarryWeight = CalculateBaseCarryWeight();

            // Existing modifiers are kept and only the base is replaced; missing modifier data
            // counts as 0.
            ActorValueShortModifierValues modifiers =
                (GetActorValue(CarryWeightActorValue) as ShortActorValue)?.valueData as ActorValueShortModifierValues;
            SetActorValue(CarryWeightActorValue,
                baseCarryWeight, false, modifiers?.PermanentMod ?? 0,
                modifiers?.TempMod ?? 0, modifiers?.DamageMod ?? 0,
                (short)Math.Clamp(baseCarryWeight, short.MinValue, short.MaxValue));
        }

        /// <summary>
        /// Returns true when the actor is carrying more than its weight limit.
        /// </summary>
        public bool IsOverEncumbered()
        {
            if (Settings.Instance.WeightCheat && !IsAI)
            {
                return false;
            }

            float limit = GetCarryWeightLimit();
            // A limit of 0 or below never counts as over-encumbered, and weight equal to the limit
            // is still allowed.
            return limit > 0 && GetCarriedWeight() > limit;
        }

        public float GetSPECIAL(SPECIAL special)
        {
            // A missing display value gives 0, while a stored 0 is returned as 1.
            if (!TryGetDisplayValue((uint)special, out float value))
            {
                return 0f;
            }

            if (value != 0)
            {
                return value;
            }
            return 1;
        }

        /// <summary>
        /// Clears cached sneak detection so detection meters start low instead of inheriting values from a prior session.
        /// </summary>
        public void ClearSneakDetection()
        {
            // Detected is always reset; the client update is sent only for session-bound actors,
            // using the current sneak mode.
            Detected = 0;
            if (IsSessionBound)
            {
                SetSneakDetection(0, IsSneaking() ? Sneak_Mode.Sneak_Mode_Sneaking : Sneak_Mode.Sneak_Mode_Idle);
            }
        }

        /// <summary>
        /// Adds base keywords from a signature (e.g. keywords baked into an NPC ESM record)
        /// without calling HasKeyword first.
        /// </summary>
        private void AddBaseKeywords(List<uint> keywordFormIds)
        {
            if (keywordFormIds == null)
            {
                return;
            }

            foreach (uint keywordFormID in keywordFormIds)
            {
                // Ids are stored as "0x" plus eight uppercase hex digits, e.g. 255 becomes
                // "0x000000FF", matching what HasKeyword callers use.
                KeywordCollection.Add($"0x{keywordFormID:X8}");
            }
        }

        public bool HasKeyword(string keyword)
        {
            return KeywordCollection.Contains(keyword);
        }

        /// <summary>
        /// Sets a display name override so the client shows a custom name instead of the NPC's record name.
        /// </summary>
        public void SetDisplayNameOverride(string displayName)
        {
            // A null or empty name leaves the current name and extra data untouched.
            if (string.IsNullOrEmpty(displayName))
            {
                return;
            }

            Name = displayName;

            // Ensure full Extra Data snapshot exists so the NPC's record name can be overridden
            if (GetComponent<ExtraDataCoreSnapshotComponent>() == null)
            {
                // The component is enabled here and fetched again below, so the list may still be
                // null afterwards.
                EnableComponent<ExtraDataCoreSnapshotComponent>();
            }

            var extraList = GetComponent<ExtraDataCoreSnapshotComponent>()?.DataObjectList;
            if (extraList == null)
            {
                return;
            }

            // Replaces any earlier text display entry. CustomID keeps the low 16 bits of EntityId
            // with bit 0 set, e.g. 0x12345678 gives 0x5679.
            extraList[ExtraData.TextDisplayData] =
                new ExtraDataTextDisplayData
                {
                    ExtraDataType = ExtraData.TextDisplayData,
                    EntityID = EntityId,
                    ServerHandle = 0xffffffff,
                    ItemName = displayName,
                    CustomID = (ushort)((EntityId & 0xFFFF) | 1),
                    ResetOverrideName = false
                };

            UpdateComponent<ExtraDataCoreSnapshotComponent>((item) =>
            {
                // The whole extra data list is sent again, not only the new entry.
                item.AddExtraDatas(extraList.Values.ToList());
            });
        }

        /// <summary>
        /// Sets a keyword.
        /// </summary>
        public void SetKeyword(string keyword)
        {
            KeywordCollection.Add(keyword);
        }


        /// <summary>
        /// Will delete the keyword.
        /// </summary>
        public void DeleteKeyword(string keyword)
        {
            // Removal happens only when the keyword is present.
            if (HasKeyword(keyword))
            {
                KeywordCollection.Remove(keyword);
            }
        }

        public void InitDialogs(Type type)
        {
            // The type has to be an enum; Enum.GetValues throws for any other type.
            Array enumValues = Enum.GetValues(type);

            // Foreach loop to iterate over the values
            foreach (var enumValue in enumValues)
            {
                // Each enum value gets its own empty list.
                Dialogs.Add((AINodeActions)enumValue, new List<uint>());
            }
        }

        /// <summary>
        /// Purges a component from the actor. 
        /// </summary>
        public void PurgeComponent<T>()
        {
            // The component is deleted from both the send and receive stores kept for this entity.
            uint componentType = ComponentTransformer.GetIDOfType(typeof(T));
            Session.Processor.SendFromPrev.Delete(EntityId, (ComponentType)componentType);
            Session.Processor.RecvFromPrev.Delete(EntityId, (ComponentType)componentType);
        }

        public void CorrectHeight()
        {
            // The position's height is recomputed by WorldSim for the current LocationId.
            Position = worldState.WorldSim.SetHeight(Position, LocationId, false);
        }

        /// <summary>
        /// Sends startSeq, then the final callback calls this method again with startSeq + 1 until
        /// maxSeq is sent, after a timer when delay is positive; e.g. 0 to 3 sends 0, 1, 2, 3.
        /// </summary>
        public void SetAnimation(uint actionId, byte startSeq, byte maxSeq, float delay = 0)
        {
            UpdateComponent<RemoteServerActorBehaviorComponent>((item) =>
            {
                item.BehaviorComponent.NetAction_ActionId = actionId;
                item.BehaviorComponent.NetAction_SequenceId = startSeq;
            }, false, false, () =>
            {
                if(startSeq < maxSeq)
                {
                    if(delay > 0)
                    {
                        worldState.TimerService.CreateTimer(delay, (id) =>
                        {
                            SetAnimation(actionId, ++startSeq, maxSeq, delay);
                        });
                        return;
                    }

                    SetAnimation(actionId, ++startSeq, maxSeq, delay);
                }
            });
        }

        public bool PlayAnimEvent(string eventName)
        {
            // Fails when AI is null, when a session-bound actor has no Babylon, or when the name
            // is empty.
            if (AI == null || (IsSessionBound && AI.Babylon == null) || string.IsNullOrEmpty(eventName))
            {
                return false;
            }

            // A negative id means the behavior graph has no such event.
            int eventId = worldState.GetBehaviorEventId(AI.BehaviorGraph, eventName);
            if (eventId < 0)
            {
                return false;
            }

            // The action id depends on whether Babylon is present.
            SendNetAction(AI.Babylon != null ? 77826u : 0u, 0, (uint)eventId);
            return true;
        }

        public bool PlayAnimState(AnimState state)
        {
            // Draw and sheathe update WeaponDrawn even if no events are registered for them.
            if (state is AnimState.WeaponDraw or AnimState.WeaponSheathe)
                SetWeaponDrawn(state == AnimState.WeaponDraw);

            if (!AnimStates.Events.TryGetValue(state, out string[] eventNames))
            {
                return false;
            }

            // Event names are tried in order and the first one that plays ends the loop.
            foreach (string eventName in eventNames)
            {
                if (PlayAnimEvent(eventName))
                {
                    return true;
                }
            }

            return false;
        }

        public void SetWeaponDrawn(bool drawn)
        {
            // Uses the same gate as DoCombatAnimation, so session-bound actors without Babylon
            // keep their weapon state.
            if (IsSessionBound && AI?.Babylon == null)
            {
                return;
            }

            UpdateComponent<RemoteServerActorBehaviorComponent>((item) =>
            {
                item.BehaviorComponent.WeaponDrawn = drawn;
                // Sheathing leaves the cull bit unchanged.
                if (drawn)
                {
                    item.BehaviorComponent.WeaponIsCulled = false;
                }
            });
        }

        /// <summary>
        /// Plays an arbitrary idle form.
        /// </summary>
        public void PlayIdleAnim(uint idleFormId)
        {
            // An idle id of 0 is ignored, as is a session-bound actor without Babylon.
            if ((IsSessionBound && AI?.Babylon == null) || idleFormId == 0)
            {
                return;
            }

            SendNetAction(AI?.Babylon != null ? 77826u : 0u, idleFormId, 1023u);
        }

        internal void PlayBabylonEmoteIdle(uint idleFormId)
        {
            // Weapon, sprint, look and attack state are cleared in one update before the emote
            // action is sent, so the idle does not start from a combat pose.
            UpdateComponent<RemoteServerActorBehaviorComponent>((item) =>
            {
                ActorBehaviorComponent behavior = item.BehaviorComponent;
                behavior.WeaponDrawn = false;
                behavior.WeaponIsCulled = true;
                behavior.Sprinting = false;
                behavior.LookAtTarget = false;
                behavior.DirectAtEnabled = false;
                behavior.LookingAction_InCombatAttack = false;
                behavior.NetAction_TargetId = 0u;
                behavior.GunState = GunState.GunState_Down;
            });
            SendNetAction(5390494u, idleFormId, 1023u, true);
        }

        internal void StopBabylonEmote()
        {
            SendNetAction(101288u, 0u, 1023u, false);
        }
    }
}
