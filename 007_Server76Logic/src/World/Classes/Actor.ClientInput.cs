/*
 * Applies what a connected client reports about its own actor: behavior flags, motion, core
 * snapshot fields and perk selections. ApplyBehavior stores the client's behavior twice: once
 * unchanged, and once in the server-facing component with its action timestamps replaced by server
 * time. It then updates blocking, and a combat-attack flag routes into HandleApplyDamage.
 * HandleApplyDamage drops repeated sequence ids, may pick a victim by proximity, then applies
 * damage, enchantments, sound and weapon wear. ApplyMotion must pass IsValidClientMotion before
 * any component, sound, fall or position update happens. Perk indexes are collected in
 * ActorPerkIndexes and only reach the snapshot component when ApplyPerks runs.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using Component = Server76.Logic.Data.Snapshots.Component;

namespace Server76.Logic.World.Classes;

public partial class Actor : TesObject
{
    /// <summary>
    /// Set the key word value for a native perk, upon load menu perks, changing or selection of a perk.
    /// </summary>
    public void SetActorKeyWord(int index, bool onOff)
    {
        // Each uint in UiKeyWordFlags holds 32 keyword bits. Index 37 gives word 1 and bit 5. For
        // non-negative indexes, the float division and truncation match integer division and
        // remainder.
        var snapshotComponent = GetComponent<ActorCoreSnapshotComponent>();
        var arrayOffset = (int)(index / 32.0f);
        var shift = (int)(index % 32.0f);
        // Only the addressed word is read and rewritten, so the other 31 bits in that word are
        // kept as they were.
        int current = (int)snapshotComponent.UiKeyWordFlags[arrayOffset];
        // For bit 31, 1 << 31 is negative as an int. Casting back to uint at the write restores
        // the intended bit pattern.
        current = onOff ? current | (1 << shift) : current & ~(1 << shift);
        UpdateComponent<ActorCoreSnapshotComponent>(_ => { _.UiKeyWordFlags[arrayOffset] = (uint)current; }, false, false);
    }

    /// <summary>
    /// The client copy and the server copy are both updated before blocking and damage run, so
    /// those steps see the new behavior.
    /// </summary>
    public void ApplyBehavior(ClientAuthBehaviorComponent behaviorComponent)
    {
        // Read before the update below so the debug log can diff the previous behavior against the
        // incoming one.
        var previousBehavior = GetComponent<ClientAuthBehaviorComponent>();
        LogClientBehaviorSequence(previousBehavior?.BehaviorComponent, behaviorComponent.BehaviorComponent);
        UpdateComponent<ClientAuthBehaviorComponent>(_ => { _.BehaviorComponent = behaviorComponent.BehaviorComponent; });
        // The server-facing copy carries server time rather than client time. Action timestamps
        // that are zero stay zero, and nonzero ones become the current world timestamp.
        UpdateComponent<RemoteServerActorBehaviorComponent>(_ =>
        {
            // Captured before the new behavior is assigned, so the code can detect a change from
            // sneaking to not sneaking.
            var wasSneaking = IsSneaking();

            _.BehaviorComponent = behaviorComponent.BehaviorComponent;
            _.BehaviorComponent.TimeStamp = worldState.Timestamp;

            if (behaviorComponent.BehaviorComponent.JumpAction_ActionTimeStamp > 0)
            {
                _.BehaviorComponent.JumpAction_ActionTimeStamp = worldState.Timestamp;
            }

            if (behaviorComponent.BehaviorComponent.LookingAction_ActionTimeStamp > 0)
            {
                _.BehaviorComponent.LookingAction_ActionTimeStamp = worldState.Timestamp;
            }

            // A nonzero jump timestamp also sets the looking-action target simulation time to
            // server time.
            if(behaviorComponent.BehaviorComponent.JumpAction_ActionTimeStamp > 0)
            {
                _.BehaviorComponent.LookingAction_TargetSimulationTime = worldState.Timestamp;
            }

            if(behaviorComponent.BehaviorComponent.NetAction_ActionTimeStamp > 0)
            {
                _.BehaviorComponent.NetAction_ActionTimeStamp = worldState.Timestamp;
            }

            // Sneak detection is stopped only when sneaking ends. Starting or continuing to sneak
            // does not touch it here.
            if (wasSneaking && !_.BehaviorComponent.Sneaking)
            {
                SetSneakDetection(0, Sneak_Mode.Stop);
            }
        });
        UpdateBlockingFromClientBehavior(behaviorComponent.BehaviorComponent);

        // The damage call uses the client's original looking-action values, not the re-stamped
        // server copy. TargetSimulationTime is therefore the client's own value.
        if (behaviorComponent.BehaviorComponent.LookingAction_InCombatAttack)
        {
            var compData = behaviorComponent.BehaviorComponent;
            HandleApplyDamage(compData.LookingAction_EntityId, compData.LookingAction_WeaponServerId, compData.LookingAction_SequenceId, compData.LookingAction_TargetSimulationTime);
        }
    }

    /// <summary>
    /// Verbose trace of client behavior packets, gated by DebugLogBehaviorSequences. It logs when
    /// any tracked field differs from the previous packet, or when the packet carries an action or
    /// attack.
    /// </summary>
    private void LogClientBehaviorSequence(ActorBehaviorComponent? previous, ActorBehaviorComponent? current)
    {
        if (!Settings.Instance.DebugLogBehaviorSequences || current == null)
        {
            return;
        }

        // With no previous behavior, everything counts as changed. Eye height uses a 0.0001
        // tolerance, while every other field is compared exactly.
        var changed = previous == null ||
            previous.TimeStamp != current.TimeStamp ||
            previous.RelativeLookAtPos != current.RelativeLookAtPos ||
            previous.LookatEnabled != current.LookatEnabled ||
            previous.RelativeDirectAtPos != current.RelativeDirectAtPos ||
            previous.DirectAtEnabled != current.DirectAtEnabled ||
            previous.NetAction_ActionId != current.NetAction_ActionId ||
            previous.NetAction_IdleFormID != current.NetAction_IdleFormID ||
            previous.NetAction_AnimEventId != current.NetAction_AnimEventId ||
            previous.NetAction_AnimEventIndex != current.NetAction_AnimEventIndex ||
            previous.NetAction_SequenceId != current.NetAction_SequenceId ||
            previous.NetAction_TargetId != current.NetAction_TargetId ||
            previous.NetAction_bReevaluate != current.NetAction_bReevaluate ||
            previous.NetAction_ActionTimeStamp != current.NetAction_ActionTimeStamp ||
            previous.WeaponDrawn != current.WeaponDrawn ||
            previous.WeaponIsCulled != current.WeaponIsCulled ||
            previous.Sneaking != current.Sneaking ||
            previous.Sprinting != current.Sprinting ||
            previous.LookAtTarget != current.LookAtTarget ||
            previous.JumpAction_ActionTimeStamp != current.JumpAction_ActionTimeStamp ||
            previous.JumpAction_IsJumping != current.JumpAction_IsJumping ||
            previous.GunState != current.GunState ||
            previous.CoverDirection != current.CoverDirection ||
            previous.IsLockPicking != current.IsLockPicking ||
            previous.PipboyActive != current.PipboyActive ||
            previous.InEmoteState != current.InEmoteState ||
            previous.MapOpen != current.MapOpen ||
            previous.SocialMenuOpen != current.SocialMenuOpen ||
            previous.IsTunneling != current.IsTunneling ||
            previous.FlyState != current.FlyState ||
            previous.ActorStance != current.ActorStance ||
            previous.LookingAction_ActionTimeStamp != current.LookingAction_ActionTimeStamp ||
            previous.LookingAction_TargetSimulationTime != current.LookingAction_TargetSimulationTime ||
            previous.LookingAction_SequenceId != current.LookingAction_SequenceId ||
            previous.LookingAction_AttackerPosition != current.LookingAction_AttackerPosition ||
            previous.LookingAction_EyeDirection != current.LookingAction_EyeDirection ||
            previous.LookingAction_InCombatAttack != current.LookingAction_InCombatAttack ||
            previous.LookingAction_EntityId != current.LookingAction_EntityId ||
            previous.LookingAction_WeaponServerId != current.LookingAction_WeaponServerId ||
            previous.LookingAction_InVATS != current.LookingAction_InVATS ||
            previous.LookingAction_TargetIsFloating != current.LookingAction_TargetIsFloating ||
            previous.LookingAction_TargetIsOnCeiling != current.LookingAction_TargetIsOnCeiling ||
            Math.Abs(previous.LookingAction_EyeHeight - current.LookingAction_EyeHeight) > 0.0001f ||
            previous.PhotoModeFacialExpression != current.PhotoModeFacialExpression ||
            previous.KeywordFormIDIndex1 != current.KeywordFormIDIndex1 ||
            previous.KeywordFormIDIndex2 != current.KeywordFormIDIndex2;

        // Identical packets are still logged if they carry a nonzero net action id or a combat
        // attack, so repeated attacks stay visible in the trace.
        if (!changed && current.NetAction_ActionId == 0 && !current.LookingAction_InCombatAttack)
        {
            return;
        }

        // Returns an empty string or text starting with a space, so it can sit right after the
        // anim10 value in the format string.
        var animEventName = DescribeClientAnimEvent(current);
        Logging.Write(LogLevel.Verbose,
            "ClientBehavior actor {0}: changed {1}; TS {2}; look {3} {4}; direct {5} {6}; NA action {7:X8} idle {8:X8} anim32 {9} anim10 {10}{11} seq {12} target {13:X8} reevaluate {14} naTS {15}; weapon drawn {16} culled {17} gun {18}; move sneak {19} sprint {20} jump {21}/{22} stance {23} fly {24}; ui pip {25} map {26} social {27} lockpick {28} emote {29} tunnel {30}; LA entity {31:X8} seq {32} attack {33} vats {34} weapon {35:X8} targetSim {36} laTS {37} eye {38} pos {39} eyeHeight {40}; photoFace {41} kw {42}/{43}; delta [{44}]",
            EntityId, changed, current.TimeStamp,
            current.LookatEnabled, FormatBehaviorVector(current.RelativeLookAtPos),
            current.DirectAtEnabled, FormatBehaviorVector(current.RelativeDirectAtPos),
            current.NetAction_ActionId, current.NetAction_IdleFormID,
            current.NetAction_AnimEventId, current.NetAction_AnimEventIndex, animEventName,
            current.NetAction_SequenceId, current.NetAction_TargetId,
            current.NetAction_bReevaluate, current.NetAction_ActionTimeStamp,
            current.WeaponDrawn, current.WeaponIsCulled, current.GunState,
            current.Sneaking, current.Sprinting,
            current.JumpAction_IsJumping, current.JumpAction_ActionTimeStamp, current.ActorStance, current.FlyState,
            current.PipboyActive, current.MapOpen, current.SocialMenuOpen, current.IsLockPicking, current.InEmoteState, current.IsTunneling,
            current.LookingAction_EntityId, current.LookingAction_SequenceId, current.LookingAction_InCombatAttack, current.LookingAction_InVATS,
            current.LookingAction_WeaponServerId,
            current.LookingAction_TargetSimulationTime, current.LookingAction_ActionTimeStamp,
            FormatBehaviorVector(current.LookingAction_EyeDirection), FormatBehaviorVector(current.LookingAction_AttackerPosition),
            current.LookingAction_EyeHeight, current.PhotoModeFacialExpression,
            current.KeywordFormIDIndex1, current.KeywordFormIDIndex2,
            DescribeBehaviorDelta(previous, current));
    }

    /// <summary>
    /// Turns the client's anim event index into a readable name for the log. It first looks the
    /// name up in the behavior graph tied to the idle form, then falls back to candidate names
    /// found by index alone.
    /// </summary>
    private string DescribeClientAnimEvent(ActorBehaviorComponent behavior)
    {
        var eventIndex = GetClientAnimEventIndex(behavior);
        // A negative index means the packet has no usable event, so nothing is appended.
        if (eventIndex < 0)
        {
            return string.Empty;
        }

        // With no ESM loaded, or no graph for this idle form, eventName stays null and the
        // candidate fallback is used.
        var graphPath = worldState.ESM?.GetRawIdleBehaviorGraph(behavior.NetAction_IdleFormID);
        var eventName = graphPath == null
            ? null
            : worldState.ESM?.GetRawBehaviorEventName(graphPath, (uint)eventIndex);
        if (!string.IsNullOrWhiteSpace(eventName))
        {
            return $" ({eventName})";
        }

        // Candidates are looked up by the bare index, with 6 passed as the second argument. A null
        // or empty result adds nothing to the log line.
        var candidates = worldState.ESM?.GetRawBehaviorEventNameCandidates((uint)eventIndex, 6);
        return candidates == null || candidates.Count == 0
            ? string.Empty
            : $" (candidates: {string.Join(", ", candidates)})";
    }

    /// <summary>
    /// Prefers NetAction_AnimEventIndex and falls back to NetAction_AnimEventId. The value 1023 in
    /// either field counts as no event. Index 12 gives 12. Index 1023 with id 57 gives 57. Index
    /// 1023 with id 1023 gives -1.
    /// </summary>
    private static int GetClientAnimEventIndex(ActorBehaviorComponent? behavior)
    {
        if (behavior == null)
        {
            return -1;
        }

        if (behavior.NetAction_AnimEventIndex >= 0 && behavior.NetAction_AnimEventIndex != 1023)
        {
            return behavior.NetAction_AnimEventIndex;
        }

        return behavior.NetAction_AnimEventId == 1023 ? -1 : (int)behavior.NetAction_AnimEventId;
    }

    private static string FormatBehaviorVector(Vector3 value)
    {
        // Invariant culture keeps a dot as the decimal separator, and at most three decimals are
        // shown. For example, 1.23456 prints as 1.235 and 2.0 prints as 2.
        return FormattableString.Invariant($"({value.X:0.###},{value.Y:0.###},{value.Z:0.###})");
    }

    /// <summary>
    /// Builds the delta part of the log. It returns "null" for no current behavior, "initial" for
    /// no previous one, "none" when nothing differs, or a comma-separated list of "Name
    /// old-&gt;new" entries.
    /// </summary>
    private static string DescribeBehaviorDelta(ActorBehaviorComponent? previous, ActorBehaviorComponent current)
    {
        if (current == null)
        {
            return "null";
        }

        if (previous == null)
        {
            return "initial";
        }

        var changes = new List<string>();
        // Eye height is compared exactly here. A change below the 0.0001 tolerance can therefore
        // appear in the delta text without counting as changed in LogClientBehaviorSequence.
        AddDelta(changes, nameof(ActorBehaviorComponent.TimeStamp), previous.TimeStamp, current.TimeStamp);
        AddDelta(changes, nameof(ActorBehaviorComponent.RelativeLookAtPos), previous.RelativeLookAtPos, current.RelativeLookAtPos);
        AddDelta(changes, nameof(ActorBehaviorComponent.LookatEnabled), previous.LookatEnabled, current.LookatEnabled);
        AddDelta(changes, nameof(ActorBehaviorComponent.RelativeDirectAtPos), previous.RelativeDirectAtPos, current.RelativeDirectAtPos);
        AddDelta(changes, nameof(ActorBehaviorComponent.DirectAtEnabled), previous.DirectAtEnabled, current.DirectAtEnabled);
        // The true flag marks id-like fields whose values are shown as eight-digit hex.
        AddDelta(changes, nameof(ActorBehaviorComponent.NetAction_ActionId), previous.NetAction_ActionId, current.NetAction_ActionId, true);
        AddDelta(changes, nameof(ActorBehaviorComponent.NetAction_IdleFormID), previous.NetAction_IdleFormID, current.NetAction_IdleFormID, true);
        AddDelta(changes, nameof(ActorBehaviorComponent.NetAction_AnimEventId), previous.NetAction_AnimEventId, current.NetAction_AnimEventId);
        AddDelta(changes, nameof(ActorBehaviorComponent.NetAction_AnimEventIndex), previous.NetAction_AnimEventIndex, current.NetAction_AnimEventIndex);
        AddDelta(changes, nameof(ActorBehaviorComponent.NetAction_SequenceId), previous.NetAction_SequenceId, current.NetAction_SequenceId);
        AddDelta(changes, nameof(ActorBehaviorComponent.NetAction_TargetId), previous.NetAction_TargetId, current.NetAction_TargetId, true);
        AddDelta(changes, nameof(ActorBehaviorComponent.NetAction_bReevaluate), previous.NetAction_bReevaluate, current.NetAction_bReevaluate);
        AddDelta(changes, nameof(ActorBehaviorComponent.NetAction_ActionTimeStamp), previous.NetAction_ActionTimeStamp, current.NetAction_ActionTimeStamp);
        AddDelta(changes, nameof(ActorBehaviorComponent.WeaponDrawn), previous.WeaponDrawn, current.WeaponDrawn);
        AddDelta(changes, nameof(ActorBehaviorComponent.WeaponIsCulled), previous.WeaponIsCulled, current.WeaponIsCulled);
        AddDelta(changes, nameof(ActorBehaviorComponent.Sneaking), previous.Sneaking, current.Sneaking);
        AddDelta(changes, nameof(ActorBehaviorComponent.Sprinting), previous.Sprinting, current.Sprinting);
        AddDelta(changes, nameof(ActorBehaviorComponent.LookAtTarget), previous.LookAtTarget, current.LookAtTarget);
        AddDelta(changes, nameof(ActorBehaviorComponent.JumpAction_ActionTimeStamp), previous.JumpAction_ActionTimeStamp, current.JumpAction_ActionTimeStamp);
        AddDelta(changes, nameof(ActorBehaviorComponent.JumpAction_IsJumping), previous.JumpAction_IsJumping, current.JumpAction_IsJumping);
        AddDelta(changes, nameof(ActorBehaviorComponent.GunState), previous.GunState, current.GunState);
        AddDelta(changes, nameof(ActorBehaviorComponent.CoverDirection), previous.CoverDirection, current.CoverDirection);
        AddDelta(changes, nameof(ActorBehaviorComponent.IsLockPicking), previous.IsLockPicking, current.IsLockPicking);
        AddDelta(changes, nameof(ActorBehaviorComponent.PipboyActive), previous.PipboyActive, current.PipboyActive);
        AddDelta(changes, nameof(ActorBehaviorComponent.InEmoteState), previous.InEmoteState, current.InEmoteState);
        AddDelta(changes, nameof(ActorBehaviorComponent.MapOpen), previous.MapOpen, current.MapOpen);
        AddDelta(changes, nameof(ActorBehaviorComponent.SocialMenuOpen), previous.SocialMenuOpen, current.SocialMenuOpen);
        AddDelta(changes, nameof(ActorBehaviorComponent.IsTunneling), previous.IsTunneling, current.IsTunneling);
        AddDelta(changes, nameof(ActorBehaviorComponent.FlyState), previous.FlyState, current.FlyState);
        AddDelta(changes, nameof(ActorBehaviorComponent.ActorStance), previous.ActorStance, current.ActorStance);
        AddDelta(changes, nameof(ActorBehaviorComponent.LookingAction_EntityId), previous.LookingAction_EntityId, current.LookingAction_EntityId, true);
        AddDelta(changes, nameof(ActorBehaviorComponent.LookingAction_ActionTimeStamp), previous.LookingAction_ActionTimeStamp, current.LookingAction_ActionTimeStamp);
        AddDelta(changes, nameof(ActorBehaviorComponent.LookingAction_TargetSimulationTime), previous.LookingAction_TargetSimulationTime, current.LookingAction_TargetSimulationTime);
        AddDelta(changes, nameof(ActorBehaviorComponent.LookingAction_SequenceId), previous.LookingAction_SequenceId, current.LookingAction_SequenceId);
        AddDelta(changes, nameof(ActorBehaviorComponent.LookingAction_AttackerPosition), previous.LookingAction_AttackerPosition, current.LookingAction_AttackerPosition);
        AddDelta(changes, nameof(ActorBehaviorComponent.LookingAction_EyeDirection), previous.LookingAction_EyeDirection, current.LookingAction_EyeDirection);
        AddDelta(changes, nameof(ActorBehaviorComponent.LookingAction_WeaponServerId), previous.LookingAction_WeaponServerId, current.LookingAction_WeaponServerId, true);
        AddDelta(changes, nameof(ActorBehaviorComponent.LookingAction_InCombatAttack), previous.LookingAction_InCombatAttack, current.LookingAction_InCombatAttack);
        AddDelta(changes, nameof(ActorBehaviorComponent.LookingAction_InVATS), previous.LookingAction_InVATS, current.LookingAction_InVATS);
        AddDelta(changes, nameof(ActorBehaviorComponent.LookingAction_TargetIsFloating), previous.LookingAction_TargetIsFloating, current.LookingAction_TargetIsFloating);
        AddDelta(changes, nameof(ActorBehaviorComponent.LookingAction_TargetIsOnCeiling), previous.LookingAction_TargetIsOnCeiling, current.LookingAction_TargetIsOnCeiling);
        AddDelta(changes, nameof(ActorBehaviorComponent.LookingAction_EyeHeight), previous.LookingAction_EyeHeight, current.LookingAction_EyeHeight);
        AddDelta(changes, nameof(ActorBehaviorComponent.PhotoModeFacialExpression), previous.PhotoModeFacialExpression, current.PhotoModeFacialExpression);
        AddDelta(changes, nameof(ActorBehaviorComponent.KeywordFormIDIndex1), previous.KeywordFormIDIndex1, current.KeywordFormIDIndex1, true);
        AddDelta(changes, nameof(ActorBehaviorComponent.KeywordFormIDIndex2), previous.KeywordFormIDIndex2, current.KeywordFormIDIndex2, true);

        // The entries follow the order of the AddDelta calls above, not the order of the changed
        // check.
        return changes.Count == 0 ? "none" : string.Join(", ", changes);
    }

    /// <summary>
    /// Adds nothing when the values are equal under the default equality comparer. Vectors are
    /// therefore compared component by component and exactly.
    /// </summary>
    private static void AddDelta<T>(List<string> changes, string name, T previous, T current, bool hex = false) where T : struct
    {
        if (EqualityComparer<T>.Default.Equals(previous, current))
        {
            return;
        }

        changes.Add(hex ? $"{name} {FormatHexValue(previous)}->{FormatHexValue(current)}" : $"{name} {previous}->{current}");
    }

    /// <summary>
    /// Only uint values get the hex form; 255 becomes 0x000000FF. Any other type falls back to
    /// ToString even when hex formatting was requested.
    /// </summary>
    private static string FormatHexValue<T>(T value) where T : struct
        => value is uint id ? $"0x{id:X8}" : value.ToString();

    /// <summary>
    /// Picks the closest living, enabled actor in the same location within MeleeVictimResolveRange
    /// that this actor is facing. It returns null if none qualifies.
    /// </summary>
    private Actor? ResolveUnnamedMeleeVictim()
    {
        Actor? best = null;
        // Starting at the range limit and shrinking on each accepted candidate means only equal or
        // closer actors can replace the current best. On a tie, the later candidate wins.
        float bestDist = MeleeVictimResolveRange;

        void Consider(Actor? candidate)
        {
            // An actor never selects itself as its own victim.
            if (candidate == null || ReferenceEquals(candidate, this)) return;
            if (candidate.IsDead || candidate.Disabled) return;
            if (candidate.LocationId != LocationId) return;

            var dist = Vector3.Distance(candidate.Position, Position);
            // The distance test runs before IsFacingToward, so the facing check only runs for
            // candidates that would beat the current best.
            if (dist > bestDist) return;
            if (!IsFacingToward(candidate)) return;

            best = candidate;
            bestDist = dist;
        }

        foreach (var a in worldState.ActorManager.GetActors())
        {
            Consider(a);
        }
        // Players are reached through their peer's ActiveActor. A peer with no active actor is
        // skipped by the null check in Consider.
        foreach (var peer in worldState.ActorManager.GetPeers())
        {
            Consider(peer?.ActiveActor);
        }

        return best;
    }

    /// <summary>
    /// Resolves the victim and weapon for one melee hit and applies its damage and side effects. A
    /// call whose sequence id equals the last one handled does nothing.
    /// </summary>
    private void HandleApplyDamage(uint targetEntityId, uint weaponServerId, byte sequenceId, uint targetSimulationTime)
    {
        // lastMeleeSequeceId is a byte. Only back-to-back repeats are suppressed, so an id seen
        // earlier with others in between is handled again.
        if (lastMeleeSequeceId != sequenceId)
        {
            var victim = worldState.ActorManager.GetActor(targetEntityId);
            // uint.MaxValue as the target means the client sent no target. The proximity fallback
            // is used only in that case, and only when no actor is registered under that id.
            if (victim == null && targetEntityId == uint.MaxValue)
            {
                victim = ResolveUnnamedMeleeVictim();
                if (victim != null)
                {
                    Logging.Write(LogLevel.Warning, $"Melee swing from {EntityId.ToHex()} carried no target id (0xFFFFFFFF); resolved victim {victim.EntityId.ToHex()} at {Vector3.Distance(victim.Position, Position):0.#} units");
                }
                else
                {
                    Logging.Write(LogLevel.Warning, $"Melee swing from {EntityId.ToHex()} carried no target id (0xFFFFFFFF) and no victim resolved within {MeleeVictimResolveRange} units");
                }
            }

            if (victim != null)
            {
                InventoryItemNetworkData? item;
                WeaponAmmoMapModel? weaponModel;
                // uint.MaxValue as the weapon id selects the currently equipped weapon instead of
                // an inventory lookup by server id.
                if (weaponServerId == uint.MaxValue)
                {
                    (item, weaponModel) = Inventory.GetEquippedWeapon();
                }
                else
                {
                    (item, weaponModel) = Inventory.GetWeapon(weaponServerId);
                }

                // unarmed is fixed before the UnarmedWeapon substitution. A substituted unarmed
                // model still counts as unarmed, so it gets melee damage and causes no condition
                // loss.
                var unarmed = weaponModel == null;
                if (unarmed && UnarmedWeapon != 0)
                {
                    weaponModel = worldState.WeaponInfo.GetWeapon(UnarmedWeapon);
                }

                // If no weapon model is found and no unarmed weapon is configured, dmg stays 0 and
                // the block below that applies damage is skipped.
                var dmg = 0f;
                if (!unarmed && weaponModel != null && weaponModel.IsRangedWeapon())
                {
                    // Ranged weapons used in melee deal their bash damage.
                    dmg = worldState.WeaponInfo.GetBashDamage(weaponModel, item);
                }
                else if (weaponModel != null)
                {
                    // Melee damage also takes the attacker's Strength from GetSPECIAL.
                    dmg = worldState.WeaponInfo.GetMeleeDamage(weaponModel, item, GetSPECIAL(SPECIAL.SpecialStrength));
                }

                Logging.Write(LogLevel.Debug, $"Actor {EntityId.ToHex()} attacking {targetEntityId.ToHex()} with weapon {weaponServerId.ToHex()}, Seq {sequenceId}, TST: {targetSimulationTime}, DMG: {dmg}");
                // Damage, enchantments, sound and condition loss all need a resolved weapon model.
                // A victim hit without one only produces the debug log line.
                if (weaponModel != null)
                {
                    Logging.Write(LogLevel.Debug, "Weapon Info: {0}", ObjectToString.ToString(weaponModel));

                    victim.ApplyDamage(dmg, this, 0, 1, true, weaponModel, 0);

                    // If weapon has object effects, apply them on the victim struck.
                    if (weaponModel.Objecteffect != 0)
                    {
                        // Objecteffect 0 means the weapon has no enchantment to apply.
                        worldState.PerkHandler.ApplyMagicEffectsFromENCH(victim, weaponModel.Objecteffect, this);
                    }

                    // Notify anybody else within hearing range of the sound.
                    worldState.AudioRelayManager.TriggerSound(this, Position, SoundTypes.WeaponDischarge);

                    if (!unarmed)
                    {
                        // Condition is reduced through the weapon server id that came from the
                        // client.
                        worldState.ItemCondition.ReduceWeaponCondition(this, weaponServerId);
                    }
                }
            }
            else
            {
                // Reached when the target id is unknown and the proximity fallback found nobody,
                // or when a real target id has no actor.
                Logging.Write(LogLevel.Warning, $"Handle Applydamage - Missing actor {targetEntityId.ToHex()}!");
            }
        }

        // Stored even when no victim was found, so a retried packet with the same sequence id is
        // ignored.
        lastMeleeSequeceId = sequenceId;
    }

    /// <summary>
    /// Applies motion stuff received from the client.
    /// Returns true if motion was accepted, false if it was rejected.
    /// </summary>
    public bool ApplyMotion(ClientAuthPlayerMotionComponent motionComponent)
    {
        // Validation happens first. A rejected packet leaves components, sounds, fall state and
        // position unchanged, and the method returns false.
        var motionComp = motionComponent.MotionComponent;
        var clientGrid = motionComp.Cell;
        // For locations in this id range, either the current one or the initial one, the incoming
        // motion is traced at Debug level.
        if (InitialLocationId is >= 0xFC000000u and <= 0xFC7FFFFFu ||
            LocationId is >= 0xFC000000u and <= 0xFC7FFFFFu)
        {
            // Throttled to at most one line per 1000 timestamp units.
            if (worldState.Timestamp - lastInstanceMotionLog > 1000u)
            {
                lastInstanceMotionLog = worldState.Timestamp;
                Logging.Write(LogLevel.Debug, $"Instance motion from peer {EntityId.ToHex()}: client loc {motionComp.LocationId.ToHex()}, cell {clientGrid}, cellspace {motionComp.CellSpace} | server loc {LocationId.ToHex()}, initialLoc {InitialLocationId.ToHex()}, valid {IsValidClientMotion(motionComp)}");
            }
        }
        if (!IsValidClientMotion(motionComp))
        {
            Logging.Write(LogLevel.Verbose, "Rejected invalid client motion for actor {0}, location {1}, cell {2}, cellspace {3}, current location {4}, current position {5}, wait {6}, transport {7}",
                EntityId.ToHex(), motionComp.LocationId.ToHex(), clientGrid, motionComp.CellSpace, LocationId.ToHex(), Position, LoadingScreenWaitState, TransportState);
            return false;
        }
        // The raw client motion is stored before the grid is sanitized. The remote component can
        // therefore hold a grid that SetPosition below replaces.
        UpdateComponent<RemoteServerActorMotionComponent>(_ =>
        {
            _.MotionComponent = motionComponent.MotionComponent;
        }, false, true);

        motionComp.Rotation = new Vector3(motionComp.Rotation.X, motionComp.Rotation.Y, motionComp.Rotation.Z);

        // Tell other people about our glorious movement
        worldState.AudioRelayManager.TriggerSound(this, Position, GetMovementSoundType(motionComp));

        // Fall processing uses the new motion but runs before the position is set.
        ProcessFallState(motionComp);

        // Replace grid values that are clearly out of range.
        var fixGrid = IsSaneClientGrid(motionComp.Cell) ? motionComp.Cell : CellGrid.zero;
        SetPosition(motionComp.CellSpace, fixGrid, motionComp.Rotation, motionComp.LocationId, this, false, motionComp.IsMoving, (Server76.Common.Common.MotionSequence)motionComp.SequenceNumber);
        return true;
    }

    /// <summary>
    /// Both axes must lie within -100 to 100 inclusive. (100, -100) passes, and (101, 0) fails.
    /// </summary>
    private static bool IsSaneClientGrid(CellGrid cell)
    {
        return cell.X >= -100 && cell.X <= 100 &&
               cell.Y >= -100 && cell.Y <= 100;
    }

    /// <summary>
    /// Checks run in a fixed order. The location id must be nonzero. CellSpace must not be NaN.
    /// Appalachia is off-limits before chargen waiting unless the actor started there. Appalachia
    /// grids must be in range. There is also a first-packet check during chargen and a jump limit
    /// within the same location.
    /// </summary>
    private bool IsValidClientMotion(ActorMotionComponent motionComp)
    {
        // Reject client motion packets that are clearly bogus...
        if (motionComp.LocationId == 0)
            return false;

        // Don't accept motion into appalachia until the player has started the
        // game for real (not currently waiting on chargen). If the position input
        // is NaN, the client has no position to report.
        if (TypeHelpers.IsNan(motionComp.CellSpace)
            || (LoadingScreenWaitState != LoadingScreenWaitStates.LoadWaitChargen
                && InitialLocationId != WorldStateService.Appalachia
                && motionComp.LocationId == WorldStateService.Appalachia))
            return false;

        // Reject grid values that fall outside the valid world
        // range (beyond -100 or 100).
        var clientGrid = motionComp.Cell;
        // Outside Appalachia, an out-of-range grid is not a rejection reason by itself.
        bool appalachia = motionComp.LocationId == WorldStateService.Appalachia;
        if (appalachia && !IsSaneClientGrid(clientGrid))
            return false;

        // Convert the client's grid and position to world space.
        var clientWorldPosition = appalachia || IsSaneClientGrid(clientGrid)
            ? CellSpaceHelper.ToWorldSpace(clientGrid, motionComp.CellSpace)
            : motionComp.CellSpace;

        // Applies only before the session's first accepted motion while in chargen. A null Session
        // makes the comparison false, which skips this check.
        if (IsInCharGen && Session?.HasReceivedClientMotion == false)
        {
            // Don't accept motion into appalachia until the first position. This
            // prevents informing other clients about a location you aren't actually
            // in. Post-login motion into appalachia (e.g. after a loading screen)
            // wouldn't be blocked by this portion.
            if (motionComp.LocationId != InitialLocationId ||
                Vector3.DistanceSquared(InitialPosition, clientWorldPosition) > 512f*512f)
                return false;
        }

        // Don't accept motion packets that are too far away from our current server-side
        // position. Unless we are changing locations, in which case all bets are off.
        if (LocationId == motionComp.LocationId &&
            Vector3.DistanceSquared(Position, clientWorldPosition) > 100000f*100000f)
            return false;

        return true;
    }

    /// <summary>
    /// Merges client-reported core fields into the player snapshot. It returns true only when the
    /// client's loading screen wait state differs from the one currently held.
    /// </summary>
    public bool ApplyCoreSnapshot(ClientPlayerCoreSnapshotComponent comp)
    {

        bool didChange = false;
        UpdateComponent<PlayerCoreSnapshotComponent>(_ =>
        {
            // The five tutorial flag words are merged with OR, so a client can set tutorial bits
            // but never clear them. Only words that gain bits are logged and written.
            for (int i = 0; i < 5; i++)
            {
                var compFlag = _.TutorialFlagsA[i] | comp.TutorialFlagsA[i];
                if (_.TutorialFlagsA[i] != compFlag)
                {
                    Logging.Write(LogLevel.Debug, "Tutorial flag {0} -> {1} for entity {2}",
                        _.TutorialFlagsA[i],
                        compFlag,
                        EntityId.ToHex());

                    _.TutorialFlagsA[i] = compFlag;
                }
            }

            // Voice chat fields are copied as sent, with no comparison.
            _.VivoxChannelType = comp.VivoxChannelType;
            _.VivoxVoiceChatStatus = comp.VivoxChatStatus;

            // The comparison uses the client's raw value, before values of 11 and above are mapped
            // to LoadWaitInit. The mapping also changes the caller's comp object.
            if (comp.LoadingScreenWaitState != LoadingScreenWaitState)
            {
                Logging.Write(LogLevel.Debug, $"PlayerCore ClientLoadWaitState for {comp.Header.EntityId.ToHex()}: {comp.LoadingScreenWaitState}");
                didChange = true;
                //Hack
                if ((int)comp.LoadingScreenWaitState >= 11)
                {
                    comp.LoadingScreenWaitState = LoadingScreenWaitStates.LoadWaitInit;
                }
            }
            // The wait state is assigned on every call, whether or not it changed.
            LoadingScreenWaitState = comp.LoadingScreenWaitState;

        }, false, true);

        return didChange;
    }

    /// <summary>
    /// Adds the index once, so duplicates are ignored. With applyPerks false, the snapshot
    /// component keeps its old perks until ApplyPerks runs.
    /// </summary>
    public void AddToPerkList(uint perkIndex, bool applyPerks = false)
    {
        if (!ActorPerkIndexes.Contains(perkIndex))
        {
            ActorPerkIndexes.Add(perkIndex);
        }

        if (applyPerks)
        {
            ApplyPerks();
        }
    }

    public void RemoveFromPerkList(uint perkIndex, bool applyPerks = false)
    {
        // ApplyPerks runs only when the index was actually in the list, so removing an absent perk
        // never touches the component.
        if (ActorPerkIndexes.Remove(perkIndex) && applyPerks)
        {
            ApplyPerks();
        }
    }

    public void ApplyPerks()
    {
        // Publishes the current ActorPerkIndexes to the perks snapshot component. Add and remove
        // only reach clients through this call.
        UpdateComponent<ActorPerksSnapshotComponent>(_ =>
        {
            _.Perks = ActorPerkIndexes;
        });
    }

    public override string ToString()
    {
        // Location is printed as a plain number, while the entity id is printed in hex.
        return $"Actor {EntityId.ToHex()} {Name} Pos:{Position}, Loc:{LocationId}";
    }
}
