using System.Collections.Concurrent;
using System.Collections.Generic;
using Server76.Logic.AI;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.ESM;
using static Server76.Logic.ESM.SubSignatures.EFID;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.NetworkHandling;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Managers;

namespace Server76.Logic.World.Classes;

public partial class Actor : TesObject
{
    /// <summary>
    /// Static, so one toggle switches bleedout for every player at once; it starts enabled.
    /// </summary>
    public static bool PlayerBleedoutEnabled { get; set; } = true; // /togglebleedout

    /// <summary>
    /// Advances the net-action sequence before writing the fields, and stamps the action and the
    /// component with the same world timestamp.
    /// </summary>
    private void SendNetAction(uint actionId, uint idleFormId, uint animEventId, bool? emote = null)
    {
        UpdateComponent<RemoteServerActorBehaviorComponent>(item =>
        {
            item.BehaviorComponent.NextNetActionSequence();
            // A null emote leaves InEmoteState as it is; only an explicit true or false changes
            // it.
            if (emote != null)
            {
                item.BehaviorComponent.InEmoteState = emote.Value;
            }

            item.BehaviorComponent.NetAction_ActionId = actionId;
            item.BehaviorComponent.NetAction_IdleFormID = idleFormId;
            item.BehaviorComponent.NetAction_AnimEventId = animEventId;
            // An action id of 0 carries no action, so the client is asked to re-evaluate instead.
            item.BehaviorComponent.NetAction_bReevaluate = actionId == 0;
            item.BehaviorComponent.NetAction_ActionTimeStamp = worldState.Timestamp;
            item.BehaviorComponent.TimeStamp = worldState.Timestamp;
        });
    }

    /// <summary>
    /// Plays a generic hit-reaction idle on this actor's body without
    /// touching any action state. Use only where an existing animation chain
    /// owns the work (eg cue-driven, where the cue speed drives the clip);
    /// state-bearing effects (kicks, step-backs) must use PlayStateIdle or
    /// a dedicated action instead.
    /// </summary>
    public void TryPlayHitReaction()
    {
        // Any guard that fails returns before the cooldown is touched, so a blocked reaction never
        // delays the next one.
        if (AI is null || IsDead || AI.Babylon?.IsUsingAid == true || worldState.Timestamp < nextHitReactTime)
            return;

        // no hit reactions mid-sequence (eg shooting) - the reaction won't
        // play anyway, so don't spend the cooldown on it
        if (AI.AttackTimerId != 0)
            return;

        // The cooldown starts only when the state actually plays. For example, a success at
        // timestamp 10000 blocks further reactions until 10700.
        if (PlayAnimState(AnimState.HitReaction))
            nextHitReactTime = worldState.Timestamp + 700;
    }

    #region Hacking / Lock interaction

    // HackingTier: 1=Novice, 2=Advanced, 3=Expert (Robot_Owner_Service.py "Robco Hacking" 100 pts)
    // LockpickingTier: 1=Novice, 2=Advanced, 3=Expert ("Locksmithing" 100 pts)

    /// <summary>Maps a container lock level to the required AV tier (1-3) or 0 if no skill required.</summary>
    private static int RequiredSkillTier(LockLevel level) => level switch
    {
        LockLevel.Level50 => 1, // Novice
        LockLevel.Level75 => 2, // Advanced
        LockLevel.Level100 => 3, // Expert
        _ => 0,
    };

    /// <summary>Returns the current tier for an actor-value avif (0 = not trained).</summary>
    private float GetTier(uint avif) =>
        GetActorValueValue(avif) is FloatActorValue f ? f.Value : 0;

    /// <summary>True if this actor's hacking tier meets or exceeds the requirement for lockLevel.</summary>
    public bool HasHacking(LockLevel lockLevel) => GetTier(AVIF_HackingTier) >= RequiredSkillTier(lockLevel);

    /// <summary>True if this actor's lockpicking tier meets or exceeds the requirement for level.</summary>
    public bool HasLockPicking(LockLevel level) => GetTier(AVIF_LockpickingTier) >= RequiredSkillTier(level);

    #endregion

    /// <summary>
    /// Outfit form ids. Two entries have no label, and two different ids share the
    /// Raider_Human_FemaleOutfit label, so keep each id beside its own comment when editing.
    /// </summary>
    private static readonly uint[] RandomHumanOutfits =
    {
        5677501, //Blackburn_RaiderArmorOutfit
        1038760, //ClaimJumpers_AtomCats_PunkLeather_OutFit01
        3460872, //ClaimJumpers_AtomCats_PunkLeather_OutFit02
        5793087, //ClaimJumpers_PowerArmorScavenger_SuitOutfit
        1127909, //ClaimJumpers_FieldScoutOutfit
        4428325, //ClaimJumpers_FieldScoutOutfit_Heavy
        4805323, //DLC04_CA_Beta_Trapper04_OutfitUnderarmor
        1101690, //EnclaveAstrologian_HideousBeast_OutfitA
        1488029, //EnclaveAstrologian_MirelurkMauler_OutfitA
        1488022, //EnclaveAstrologian_MoleMiner_OutfitA
        2847293, //EnclaveAstrologian_SuperMutant_OutfitA
        4409285, //EnclaveAstrologian_SuperMutant_OutfitPA_Outfit
        1330947, //EnclaveAstrologian_Zetan_OutfitA
        5875725, //EnclaveAstrologian_FoundationVault_SuperMutant_OutfitPA_Suicide
        5598556, //Enclave_Officer_CO_Sewn_OutfitUnderarmor
        5628117, //Enclave_Officer_SD_Sewn_OutfitUnderarmor
        6129390, //HarkerLabs_RaiderSoldier_Commander_BoxingGloves_OutfitUnderarmor_Naked
        2912127, //Hidden_Mole_Miner_Outfit1
        5628125, //KP_NCR_BoS_Patrol_1_Outfit
        5523058, //KP_NCR_Rank_Outfit_Private
        2451178,
        5585472, //KP_NCR_Rank_Outfit_Recruit
        5864046, //LL_01_ClaimJumper_Engineer_BaseOutfit
        5913407, //LL_NCR_PatrolOutfit_Generic
        6049591, //LL_NCR_PatrolOutfit_Generic_Dead (ND)
        1406151, //LL_Pariah_OutfitUnderarmor
        5620735, //Library_ChildrenOfAtom_Teen_Outfit_Hoodie_White_Underarmor (T)
        4408648, //LTL_BakersMimic_CoveredHead_Outfit
        4671955, //LTL_Friend_Mr_Garvey_Suit_Outfit
        1214359, //MirelurkWraith_Outfit
        6178972, //NWK01_FemaleMutantRaider_Underarmor
        5668169, //NWK01_FinnisBabysitter_Outfit
        5908532, //PATH_NascentComplex_RaiderHandler_OutfitUnderarmor_Seeded (ND)
        651858, //PATH_Script_SuperMutant_BasicOutfit
        5676561, //Raider_Human_BaseballMask_Outfit
        5696059, //Raider_Human_BoogieWoogehOutfit
        5628128, //Raider_Human_FemaleOutfit
        4085608, //Raider_Human_FemaleOutfit
        5535828, //Raider_Human_GrogOutfit
        4525070
    };

    // deathexplosion spellmagiceffect formid per race (Raiders use nuke (1476/198), Settlers use malicious bolt (1472/198))
    private static readonly ConcurrentDictionary<uint, uint> raceDeathExplosions = new();

    // values must match game clients CustomComponent enumeration - ActorValues has been skipped, as it must be last on load/save
    // Maps to mumbler SKIPPED_CUSTOM_COMPONENTS
    private static readonly uint[] PersistedComponentActorValues =
    {
        0x55C5BF,
        0x55C5C0,
        0x0002E1, // PlayerEmoteStore
        0x01C5E6, // NumRewardVaultBoxOpenedPerVault (unused)
        0x01C5E8, // TotalRewardOpenedVaultBoxDatetime (unused)
        0x0002C2, // PlayerScaryCreatureIDsKilled1
        0x0002C3, // PlayerScaryCreatureIDsKilled2
        0x0002C4, // PlayerScaryCreatureIDsKilled3
        0x0002C5, // PlayerScaryCreatureIDsKilled4
        0x0002C6, // PlayerScaryCreatureIDsKilled5
        0x0002C7, // PlayerScaryCreatureIDsKilled6
        0x0002C8, // PlayerScaryCreatureIDsKilled7
        0x00036C, // PlayerLimbCondition_Head1
        0x00036D, // PlayerLimbCondition_Torso
        0x00036E, // PlayerLimbCondition_LeftArm
        0x00036F, // PlayerLimbCondition_RightArm
        0x000370, // PlayerLimbCondition_LeftLeg
        0x000371, // PlayerLimbCondition_RightLeg
        0x000372, // PlayerLimbCondition_Head2
    };

    // Currencies with a persistent save column. Maps to mumbler BABYLON_TO_INVENTORY.
    private static readonly uint[] BabylonRewardCurrencies =
    {
        0x538F6D, // Quest Poker chips
        0x3FCBB3, // Caps
        0x3FCBB4, // Ammo
        0x557B22  // Cigarettes
    };

    // Ammo boxes whose "Remove" hand-cue idle also clears the armed box.
    private static readonly HashSet<uint> BlockStartIdles = new()
    {
        0x1FA23E, // PlaceMineStart
        0x022D2F, // PlaceTurret
        0x3A4E3E, // PlaceCaravanStart
        0x3A4E3D, // PlayMineBoxStart
        0x4952C8, // DLC04_PlaceCaravanMineBoxStart
        0x4952C6  // DLC04_Mine_PlayMineBoxStart
    };

    /// <summary>
    /// Counterpart to BlockStartIdles: these end idles close what the start idles open.
    /// </summary>
    private static readonly HashSet<uint> BlockStopIdles = new()
    {
        0x01B717, // RemoveMineEnd
        0x01DB02  // PlayMineBoxEnd
    };

    // per Dirtywaterconditions.py WaterLocations.Dirtywater/T - flat independent
    // roll per nearby pond. Toxic beats dirty.
    private static readonly float[] DirtyWaterChancePercent = { 2f, 5f, 10f };
    /// <summary>
    /// Index-aligned with DirtyWaterChancePercent, and higher at every index (5&gt;2, 10&gt;5,
    /// 15&gt;10). Keep both arrays the same length.
    /// </summary>
    private static readonly float[] ToxicWaterChancePercent = { 5f, 10f, 15f };

    // DiseaseRollChance is a single baked float - divide by
    // DiseaseChanceEnduranceMult[endurance-1] in code
    private static readonly float[] DiseaseChanceEnduranceMult =
    {
        2f, 1.9f, 1.8f, 1.7f, 1.6f, 1.5f, 1.4f, 1.3f, 1.2f, 1.1f,
        1.05f, 1f, 0.95f, 0.9f, 0.85f
    };

    /// <summary>
    /// Each pair holds the mutation's spell first and the HUD message announcing it second.
    /// </summary>
    private static readonly (uint mutationSpell, uint messageId)[] PlayerMutationSpells =
    {
        (5119764, 5119765), // Healing_Factor
        (3948605, 3948611), // Strong_Back
        (3948617, 3948620), // Hemophilia
        (5128198, 5128201), // Plant_Healing_Factor
        (3948599, 3948601), // X_Ray_Eyes
        (3948613, 3948615), // Chemical_Reliant
        (5128205, 5128206), // Mole_Rat_Healing_Factor
        (5119766, 5380376), // Marsupial
        (5128194, 5380378), // Ghostly_Anatomy
        (5108187, 5108185), // Empathic
        (3948622, 5380380), // Canine_Healing_Factor
        (5119774, 5119775), // Nocturnal
        (5108174, 5108182), // Feral_Ghoul
        (5128225, 5128231), // Ant_Healing_Factor
        (5108175, 5108184), // Retrocognition
        (5108192, 5108193), // Shizophrenia
        (2675644, 620794),  // Eggheads
        (3948591, 3948595), // Beast_Master
        (5128215, 5128209)  // Ocular_Implant
    };

    // Hunger: https://falloutck.uesp.net/gameguid/f76/Gamesetting/f1Hunger
    // Thirst: https://falloutck.uesp.net/gameguid/f76/Gamesetting/f1Thirst
    private static readonly uint[] HungerThresholdGlobs = { 347642, 347649, 347643, 347652 };
    /// <summary>
    /// Four globals each, index-aligned with the fallback arrays below.
    /// </summary>
    private static readonly uint[] ThirstThresholdGlobs = { 347654, 347655, 347657, 347659 };
    /// <summary>
    /// Fallbacks sit at the same index as their globals. The thirst fallbacks are half the hunger
    /// ones, for example 900 against 1800.
    /// </summary>
    private static readonly float[] HungerThresholdFallback = { 1800, 3600, 5400, 7200 };
    private static readonly float[] ThirstThresholdFallback = { 900, 1800, 2700, 3600 };

    // hungry..famished, thirsty..severely dehydrated (5 quarters -> 15-18 full)
    // https://falloutck.uesp.net/gameguid/f76/Message/HungerStatus
    // https://falloutck.uesp.net/gameguid/f76/Message/ThirstStatus
    private static readonly uint[] HungerStageMessages = { 19071, 19649, 102626, 102627, 105908 };
    /// <summary>
    /// Five stage messages each, which matches the five-entry stage arrays below. A stage index
    /// must stay within 0-4 for all of them.
    /// </summary>
    private static readonly uint[] ThirstStageMessages = { 340432, 340438, 341870, 351689, 500291 };

    /// <summary>
    /// Indexed by stage 0-4. Fatigue is applied only at the last two stages: 25 at stage 3 and 50
    /// at stage 4.
    /// </summary>
    private static readonly float[] StageFatigue = { 0f, 0f, 0f, 25f, 50f };

    /// <summary>
    /// Disease resistance falls from +25 at stage 0 to -50 at stage 4, with no change at stages
    /// 1-2.
    /// </summary>
    private static readonly float[] StageDiseaseResist = { 25f, 0f, 0f, -25f, -50f };
    /// <summary>
    /// The AP regen bonus applies only at thirst stage 0.
    /// </summary>
    private static readonly float[] ThirstStageApRegen = { 25f, 0f, 0f, 0f, 0f };

    /// <summary>
    /// Static, so a single hunger rate and a single thirst rate are shared by every actor. Both
    /// start at -1.
    /// </summary>
    private static float hungerRatePerSecond = -1;
    private static float thirstRatePerSecond = -1;

    // Maps to mumbler PLAYER_LIMB_CONDITION_AVS, claims limb damage elsewhere
    private static readonly Dictionary<LimbType, uint[]> PlayerLimbConditionAVs = new()
    {
        { LimbType.Head, new uint[] { 0x00036C, 0x000372 } },
        { LimbType.Torso, new uint[] { 0x00036D } },
        { LimbType.LeftArm, new uint[] { 0x00036E } },
        { LimbType.RightArm, new uint[] { 0x00036F } },
        { LimbType.LeftLeg, new uint[] { 0x000370 } },
        { LimbType.RightLeg, new uint[] { 0x000371 } }
    };

    /// <summary>
    /// Static and shared by all actors. The concurrent dictionary allows access from several
    /// threads at once.
    /// </summary>
    private static readonly ConcurrentDictionary<ushort, byte> activeFireSoundIds = new();

    /// <summary>
    /// WornBeforePowerArmor is true only when PrePowerArmorOutfit is non-null and holds this
    /// SerializeID. A null outfit gives false.
    /// </summary>
    private SaveStateActorInventoryModel CreateSaveInventoryItem(InventoryItemNetworkData item) => new(item)
    {
        // flag-only here - the equip handlers own the W76ActorArmorTransformed
        // timer, which ADDs the gear away if the armour is already worn
        WornBeforePowerArmor = PrePowerArmorOutfit?.Contains(item.SerializeID) == true
    };

    /// <summary>
    /// Ends the current combat action. Shooting states get an explicit right-release action, and
    /// everything else falls back to the AI idle with re-evaluation. Both paths leave GunState at
    /// None, so a repeat call takes the idle path.
    /// </summary>
    private void ReleaseCombatAction(RemoteServerActorBehaviorComponent item)
    {
        // Only a shot in progress needs the release action; other gun states go straight to the
        // idle fallback.
        if (item.BehaviorComponent.GunState is GunState.Shoot or GunState.EnhancedShoot)
        {
            // The shoot path starts a new combat sequence, while the idle path clears it instead.
            item.BehaviorComponent.NextCombatSequence();
            item.BehaviorComponent.NetAction_IdleFormID = 0;
            item.BehaviorComponent.NetAction_ActionId = ActionRightRelease;
            item.BehaviorComponent.NetAction_TargetId = 0;
            item.BehaviorComponent.NetAction_bReevaluate = false;
            item.BehaviorComponent.NetAction_ActionTimeStamp = worldState.Timestamp;
            item.BehaviorComponent.NetAction_AnimEventId = 1023;
            // raised weapon must drop after shooting - a living body never
            // holsters on its own, only a Babylon bot that explicitly holds
            // its weapon stays armed
            if (AI?.Babylon is null || !BabylonSentToArena)
            {
                // Unless a Babylon bot has been sent to the arena, the weapon is lowered here
                // because nothing else holsters it after shooting.
                item.BehaviorComponent.WeaponDrawn = false;
            }
            item.BehaviorComponent.LookingAction_InCombatAttack = false;
            item.BehaviorComponent.DirectAtEnabled = false;
            // True only when a Babylon bot holds its look and the AI is not looking at a player. A
            // null AI or Babylon gives false.
            item.BehaviorComponent.LookAtTarget = AI?.Babylon?.HoldsLook == true && AI?.LookPlayer == false;
            item.BehaviorComponent.TimeStamp = worldState.Timestamp;
            item.BehaviorComponent.GunState = GunState.None;
            // Returning here keeps the idle fallback below from overwriting the release action
            // just written.
            return;
        }

        // Non-shooting path: no action id and no target, just the AI's idle action with
        // re-evaluation requested.
        item.BehaviorComponent.NetAction_IdleFormID = AI.IdleAction;
        item.BehaviorComponent.NetAction_ActionId = 0;
        item.BehaviorComponent.NetAction_TargetId = 0;
        item.BehaviorComponent.NetAction_bReevaluate = true;
        // raised weapon must drop after shooting - a living body never
        // holsters on its own, only a Babylon bot that explicitly holds
        // its weapon stays armed
        if (AI?.Babylon is null || !BabylonSentToArena)
        {
            item.BehaviorComponent.WeaponDrawn = false;
        }
        item.BehaviorComponent.LookingAction_InCombatAttack = false;
        // The combat sequence is cleared rather than advanced, because no attack is being
        // released.
        item.BehaviorComponent.ClearCombatSequence();
        item.BehaviorComponent.NetAction_ActionTimeStamp = worldState.Timestamp;
        item.BehaviorComponent.NetAction_AnimEventId = 1023;
        item.BehaviorComponent.DirectAtEnabled = false;
        item.BehaviorComponent.LookAtTarget = AI?.Babylon?.HoldsLook == true && AI?.LookPlayer == false;
        item.BehaviorComponent.TimeStamp = worldState.Timestamp;
        item.BehaviorComponent.GunState = GunState.None;
    }

    public static class LoadoutSlots
    {
        public const uint Lootbags = 0x58D013;
        public const uint Deathbags = 0x58D014;
        public const uint CampDeployable = 0x59ABC0;
        public const uint SurvivalTent = 0x5A0631;
    }
}
