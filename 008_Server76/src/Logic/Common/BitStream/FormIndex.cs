/*
 * Declares a set of adjustable float settings and four fixed-width integer structs that pack 24-
 * or 48-bit values into separate byte fields. The private constructors are reached through
 * implicit conversions from int, uint, long or ulong, which truncate the value to the struct's
 * width. Matching implicit conversions widen it back to the primitive type. The signed structs
 * keep their top bit apart in a sign field and subtract that bit's weight when converting back,
 * which yields two's-complement results. Each GetBit widens the struct through its own conversion
 * before shifting, so it depends on that conversion being correct.
 */
using System;

namespace Server76.Logic.Common.BitStream
{
    /// <summary>
    /// Holds one public static float per named kind of form; every value shown is a whole number
    /// and several are 0. The fields are neither const nor readonly, so any code can reassign them
    /// at run time and every later reader sees the new value.
    /// </summary>
    public static class FormIndexFloats
    {
        /// <summary>
        /// Float holds every integer exactly up to 16777216, far above the largest value here
        /// (33651), so these values lose nothing by being stored as float.
        /// </summary>
        public static float NoneFormIndex = 4.0f;
        public static float HeaderFormIndex = 0.0f;
        public static float GroupFormIndex = 0.0f;
        public static float GameSettingFormIndex = 0.0f;
        public static float KeywordFormIndex = 7098.0f;
        public static float EntitlementFormIndex = 2129.0f;
        public static float ConsumableEntitlementFormIndex = 25.0f;
        public static float CrateServiceEntitlementFormIndex = 1.0f;
        public static float EmoteCategoryFormIndex = 12.0f;
        public static float EmoteFormIndex = 86.0f;
        public static float AvatarFormIndex = 232.0f;
        public static float ChallengePassRewardDataFormIndex = 96.0f;
        public static float LocationReferenceTypeFormIndex = 3781.0f;
        public static float ActionFormIndex = 189.0f;
        public static float TransformFormIndex = 2140.0f;
        public static float ComponentFormIndex = 41.0f;
        public static float TextureSetFormIndex = 742.0f;
        public static float MenuIconFormIndex = 0.0f;
        public static float GlobalFormIndex = 3661.0f;
        public static float DamageTypeFormIndex = 9.0f;
        public static float ClassFormIndex = 54.0f;
        public static float FactionFormIndex = 741.0f;
        public static float HeadPartFormIndex = 430.0f;
        public static float EyesFormIndex = 1.0f;
        public static float RaceFormIndex = 95.0f;
        public static float SoundMarkerFormIndex = 642.0f;
        public static float SoundEchoMarkerFormIndex = 18.0f;
        public static float AcousticSpaceFormIndex = 252.0f;
        public static float ResourceFormIndex = 88.0f;
        public static float MagicEffectFormIndex = 1864.0f;
        public static float ScriptFormIndex = 0.0f;
        public static float LandscapeTextureFormIndex = 150.0f;
        public static float EnchantmentFormIndex = 543.0f;
        public static float SpellFormIndex = 1177.0f;
        public static float ScrollFormIndex = 0.0f;
        public static float ActivatorFormIndex = 3373.0f;
        public static float TalkingActivatorFormIndex = 133.0f;
        public static float CurveTableFormIndex = 2112.0f;
        public static float ArmorFormIndex = 2174.0f;
        public static float BookFormIndex = 2820.0f;
        public static float ContainerFormIndex = 1041.0f;
        public static float DoorFormIndex = 584.0f;
        public static float IngredientFormIndex = 1.0f;
        public static float LightFormIndex = 2365.0f;
        public static float MiscItemFormIndex = 4697.0f;
        public static float MiscItemSpawnerFormIndex = 3.0f;
        public static float MiscItemSpawnerInstanceFormIndex = 0.0f;
        public static float CurrencyFormIndex = 11.0f;
        public static float StaticFormIndex = 33651.0f;
        public static float StaticCollectionFormIndex = 13319.0f;
        public static float MovableStaticFormIndex = 2000.0f;
        public static float GrassFormIndex = 199.0f;
        public static float TreeFormIndex = 0.0f;
        public static float FloraFormIndex = 371.0f;
        public static float FurnitureFormIndex = 1200.0f;
        public static float WeaponFormIndex = 872.0f;
        public static float AmmunitionFormIndex = 148.0f;
        public static float NonPlayerCharacterFormIndex = 3618.0f;
        public static float LeveledNPCFormIndex = 642.0f;
        public static float LeveledPackInFormIndex = 1.0f;
        public static float KeyFormIndex = 246.0f;
        public static float IngestibleFormIndex = 722.0f;
        public static float UtilityFormIndex = 3.0f;
        public static float IdleMarkerFormIndex = 56.0f;
        public static float HolotapeFormIndex = 527.0f;
        public static float ProjectileFormIndex = 355.0f;
        public static float HazardFormIndex = 122.0f;
        public static float BendableSplineFormIndex = 17.0f;
        public static float SoulGemFormIndex = 0.0f;
        public static float TerminalFormIndex = 2005.0f;
        public static float PerkCardPackFormIndex = 8.0f;
        public static float PowerArmorChasisFormIndex = 39.0f;
        public static float LeveledItemFormIndex = 6817.0f;
        public static float WeatherFormIndex = 49.0f;
        public static float ClimateFormIndex = 10.0f;
        public static float ShaderParticleGeometryFormIndex = 4.0f;
        public static float VisualEffectFormIndex = 114.0f;
        public static float RegionFormIndex = 317.0f;
        public static float NavigationMeshInfoMapFormIndex = 0.0f;
        public static float CellFormIndex = 1992.0f;
        public static float ReferenceFormIndex = 0.0f;
        public static float PlacedNPCFormIndex = 0.0f;
        public static float ProjectileMissileFormIndex = 0.0f;
        public static float ProjectileArrowFormIndex = 0.0f;
        public static float ProjectileProjectileFormIndex = 0.0f;
        public static float ProjectileBeamFormIndex = 0.0f;
        public static float ProjectileFlameFormIndex = 0.0f;
        public static float ProjectileConeVoiceFormIndex = 0.0f;
        public static float ProjectileBarrierFormIndex = 0.0f;
        public static float ProjectileHazardFormIndex = 0.0f;
        public static float WorldspaceFormIndex = 53.0f;
        public static float LandscapeFormIndex = 0.0f;
        public static float NavigationMeshFormIndex = 0.0f;
        public static float UnknownTLODFormIndex = 0.0f;
        public static float DialogTopicFormIndex = 19246.0f;
        public static float DialogResponseFormIndex = 0.0f;
        public static float QuestFormIndex = 1616.0f;
        public static float IdleAnimationFormIndex = 0.0f;
        public static float PackageFormIndex = 1597.0f;
        public static float CombatStyleFormIndex = 103.0f;
        public static float LoadScreenFormIndex = 400.0f;
        public static float LeveledSpellFormIndex = 0.0f;
        public static float AnimatedObjectFormIndex = 274.0f;
        public static float WaterFormIndex = 36.0f;
        public static float EffectShaderFormIndex = 108.0f;
        public static float UnknownTOFTFormIndex = 0.0f;
        public static float ExplosionFormIndex = 621.0f;
        public static float DebrisFormIndex = 6.0f;
        public static float ImageSpaceFormIndex = 379.0f;
        public static float ImageSpaceAdapterFormIndex = 330.0f;
        public static float FormIDListFormIndex = 1352.0f;
        public static float PerkFormIndex = 1470.0f;
        public static float PerkCardFormIndex = 355.0f;
        public static float LeveledPerkCardFormIndex = 1.0f;
        public static float BodyPartDataFormIndex = 85.0f;
        public static float AddonNodeFormIndex = 722.0f;
        public static float ActorValueInfoFormIndex = 2408.0f;
        public static float CameraShotFormIndex = 773.0f;
        public static float CameraPathFormIndex = 0.0f;
        public static float VoiceTypeFormIndex = 855.0f;
        public static float MaterialTypeFormIndex = 178.0f;
        public static float ImpactFormIndex = 1209.0f;
        public static float ImpactDataSetFormIndex = 537.0f;
        public static float ArmorAddonFormIndex = 1977.0f;
        public static float LocationFormIndex = 1400.0f;
        public static float MessageFormIndex = 2707.0f;
        public static float RagdollFormIndex = 0.0f;
        public static float DefaultObjectManagerFormIndex = 0.0f;
        public static float DefaultObjectFormIndex = 864.0f;
        public static float LightingTemplateFormIndex = 64.0f;
        public static float MusicTypeFormIndex = 127.0f;
        public static float FootstepFormIndex = 284.0f;
        public static float FootstepSetFormIndex = 64.0f;
        public static float StoryManagerBranchNodeFormIndex = 176.0f;
        public static float StoryManagerQuestNodeFormIndex = 784.0f;
        public static float StoryManagerEventNodeFormIndex = 15.0f;
        public static float DialogBranchFormIndex = 153.0f;
        public static float MusicTrackFormIndex = 1302.0f;
        public static float DialogViewFormIndex = 0.0f;
        public static float WordofPowerFormIndex = 0.0f;
        public static float ShoutFormIndex = 0.0f;
        public static float EquipTypeFormIndex = 47.0f;
        public static float RelationshipFormIndex = 63.0f;
        public static float SceneFormIndex = 2834.0f;
        public static float AssociationTypeFormIndex = 13.0f;
        public static float OutfitFormIndex = 376.0f;
        public static float ArtObjectFormIndex = 578.0f;
        public static float MaterialObjectFormIndex = 26.0f;
        public static float MovementTypeFormIndex = 142.0f;
        public static float SoundDescriptorFormIndex = 13100.0f;
        public static float DualCastDataFormIndex = 0.0f;
        public static float SoundCategoryFormIndex = 64.0f;
        public static float SoundOutputModelFormIndex = 686.0f;
        public static float CollisionLayerFormIndex = 61.0f;
        public static float ColorFormIndex = 166.0f;
        public static float ReverbParametersFormIndex = 58.0f;
        public static float PackInFormIndex = 1549.0f;
        public static float ReferenceGroupFormIndex = 0.0f;
        public static float AimModelFormIndex = 71.0f;
        public static float AimAssistModelFormIndex = 0.0f;
        public static float LayerFormIndex = 0.0f;
        public static float ConstructibleObjectFormIndex = 7160.0f;
        public static float ObjectModificationFormIndex = 7786.0f;
        public static float MaterialSwapFormIndex = 8659.0f;
        public static float ModelSwapFormIndex = 87.0f;
        public static float ZoomFormIndex = 29.0f;
        public static float InstanceNamingRulesFormIndex = 10.0f;
        public static float SoundKeywordMappingFormIndex = 290.0f;
        public static float AudioEffectChainFormIndex = 40.0f;
        public static float SceneCollectionFormIndex = 0.0f;
        public static float AttractionRuleFormIndex = 7.0f;
        public static float SoundCategorySnapshotFormIndex = 22.0f;
        public static float AnimationSoundTagSetFormIndex = 93.0f;
        public static float NavigationMeshObstacleManagerFormIndex = 0.0f;
        public static float LensFlareFormIndex = 49.0f;
        public static float UnknownLSPRFormIndex = 0.0f;
        public static float ObjectVisibilityManagerFormIndex = 0.0f;
        public static float UnknownDLYRFormIndex = 0.0f;
        public static float SnapTemplateNodeFormIndex = 244.0f;
        public static float SnapTemplateFormIndex = 509.0f;
        public static float GroundCoverFormIndex = 38.0f;
        public static float PlayerReferenceFormIndex = 0.0f;
        public static float SpellThresholdDataFormIndex = 2.0f;
        public static float VolumetricLightingFormIndex = 121.0f;
        public static float WorkshopPermissionsFormIndex = 6.0f;
        public static float WaveEncounterFormIndex = 0.0f;
        public static float AimAssistPoseDataFormIndex = 55.0f;
        public static float PhotoModeFeatureFormIndex = 200.0f;
        public static float ChallengeFormIndex = 3799.0f;
        public static float ConditionFormFormIndex = 407.0f;
        public static float UnknownAUVFFormIndex = 0.0f;
        public static float LegendaryItemFormIndex = 40.0f;
        public static float EventQuestWidgetFormIndex = 0.0f;
    }

    /// <summary>
    /// Signed 24-bit integer, range -8388608 to 8388607, kept as three bytes for the low 23 bits
    /// plus a separate sign field.
    /// </summary>
    [Serializable]
    public struct Int24
    {
        /// <summary>
        /// b0 is the lowest byte. b2 carries only bits 16-22 because bit 23 lives in sign, so the
        /// sign is never counted twice.
        /// </summary>
        private readonly byte b0;
        private readonly byte b1;
        private readonly byte b2;
        private readonly Bit sign;

        /// <summary>
        /// Keeps bits 0-22, copies bit 23 into sign and discards bits 24-31, so out-of-range ints
        /// wrap. Example: -1 (0xFFFFFFFF) gives b0=0xFF, b1=0xFF, b2=0x7F and sign=1. By contrast,
        /// 8388608 (0x800000) gives all bytes 0 and sign=1, which reads back as -8388608.
        /// </summary>
        private Int24(int value)
        {
            b0 = (byte)(value & 0xFF);
            b1 = (byte)((value >> 8) & 0xFF);
            // The 0x7F mask keeps bit 23 out of b2. Without it, that bit would be added here as
            // +8388608 and also subtracted through sign, and the result would be wrong.
            b2 = (byte)((value >> 16) & 0x7F);

            sign = (Bit)((value >> 23) & 1);
        }

        public static implicit operator Int24(int value) => new(value);
        public static implicit operator int(Int24 i)
        {
            // Rebuilds the 23 magnitude bits in int arithmetic; the three bytes occupy disjoint
            // bit ranges, so OR-ing them loses nothing.
            var result = i.b0 | i.b1 << 8 | i.b2 << 16;
            // Subtracts 2^23 when sign is set, which is the two's-complement weight of bit 23.
            // Tracing -1: the bytes give 0x7FFFFF = 8388607, and subtracting 8388608 gives -1. A
            // positive value such as 300 has sign 0 and comes back unchanged.
            return -((int)i.sign << 23) + result;
        }

        /// <summary>
        /// Converts to int first, so the shift is arithmetic and a negative value repeats its sign
        /// bit at every index from 23 upward. C# masks an int shift count to five bits, so index 32
        /// behaves as 0. The shifted value, higher bits included, is what reaches the Bit cast.
        /// </summary>
        public Bit GetBit(int index)
        {
            return (Bit)((int)this >> index);
        }
    }

    /// <summary>
    /// Unsigned 24-bit integer, range 0 to 16777215, stored as three bytes, lowest first, with no
    /// sign field.
    /// </summary>
    [Serializable]
    public struct UInt24
    {
        private readonly byte b0;
        private readonly byte b1;
        private readonly byte b2;

        /// <summary>
        /// Keeps the low 24 bits of the uint. For example, 0x12345678 is stored as b0=0x78, b1=0x56
        /// and b2=0x34, and it reads back as 0x345678.
        /// </summary>
        private UInt24(uint value)
        {
            b0 = (byte)(value & 0xFF);
            b1 = (byte)((value >> 8) & 0xFF);
            // Unlike Int24, the top byte uses the full 0xFF mask, because bit 23 is part of the
            // magnitude here.
            b2 = (byte)((value >> 16) & 0xFF);
        }

        public static implicit operator UInt24(uint value) => new(value);
        public static implicit operator uint(UInt24 i)
        {
            // b1 and b2 are cast to uint before shifting, so the whole expression stays unsigned.
            // The byte ranges do not overlap, so OR-ing them loses nothing.
            return i.b0 | (uint)i.b1 << 8 | (uint)i.b2 << 16;
        }

        public Bit GetBit(int index)
        {
            // The implicit conversion to uint runs before the shift, so the shift is logical and
            // indexes 24-31 read as zero. The shift count is masked to five bits.
            return (Bit)(this >> index);
        }
    }

    /// <summary>
    /// Signed 48-bit integer, range -140737488355328 to 140737488355327. It uses the same scheme as
    /// Int24: six bytes for bits 0-46 plus a separate sign field.
    /// </summary>
    [Serializable]
    public struct Int48
    {
        private readonly byte b0;
        private readonly byte b1;
        private readonly byte b2;
        private readonly byte b3;
        private readonly byte b4;
        private readonly byte b5;
        private readonly Bit sign;

        /// <summary>
        /// Bit 47 goes to sign, and b5 is masked with 0x7F so it stops at bit 46. Bits 48-63 of the
        /// long are dropped, so values outside the range wrap.
        /// </summary>
        private Int48(long value)
        {
            b0 = (byte)(value & 0xFF);
            b1 = (byte)((value >> 8) & 0xFF);
            b2 = (byte)((value >> 16) & 0xFF);
            b3 = (byte)((value >> 24) & 0xFF);
            b4 = (byte)((value >> 32) & 0xFF);
            b5 = (byte)((value >> 40) & 0x7F);

            sign = (Bit)((value >> 47) & 1);
        }

        public static implicit operator Int48(long value) => new(value);
        public static implicit operator long(Int48 i)
        {
            // b1 and b2 are shifted as int, which is wide enough for shifts of 8 and 16. From b3
            // on, each byte is cast to long first. Otherwise a shift of 24 could set the int sign
            // bit, and shifts of 32 or 40 would be masked to 0 and 8. Addition equals OR here
            // because the byte ranges are disjoint.
            long value = i.b0 + (i.b1 << 8) + (i.b2 << 16) + ((long)i.b3 << 24) + ((long)i.b4 << 32) + ((long)i.b5 << 40);
            // Subtracts 2^47 when sign is set. For -1, the six bytes give 2^47-1, and the
            // subtraction brings the result back to -1.
            return -((long)i.sign << 47) + value;
        }

        public Bit GetBit(int index)
        {
            // Widens to long through the implicit conversion, so the shift is arithmetic and
            // indexes 47-63 repeat the sign bit. The shift count is masked to six bits.
            return (Bit)(this >> index);
        }
    }

    /// <summary>
    /// Unsigned 48-bit integer, range 0 to 281474976710655, stored in six bytes, lowest first, with
    /// no sign field.
    /// </summary>
    [Serializable]
    public struct UInt48
    {
        private readonly byte b0;
        private readonly byte b1;
        private readonly byte b2;
        private readonly byte b3;
        private readonly byte b4;
        private readonly byte b5;

        /// <summary>
        /// Keeps bits 0-47 of the ulong and drops the top 16. All six bytes use the full 0xFF mask,
        /// since there is no sign field.
        /// </summary>
        private UInt48(ulong value)
        {
            b0 = (byte)(value & 0xFF);
            b1 = (byte)((value >> 8) & 0xFF);
            b2 = (byte)((value >> 16) & 0xFF);
            b3 = (byte)((value >> 24) & 0xFF);
            b4 = (byte)((value >> 32) & 0xFF);
            b5 = (byte)((value >> 40) & 0xFF);
        }

        public static implicit operator UInt48(ulong value) => new(value);
        public static implicit operator ulong(UInt48 i)
        {
            // Each byte from b1 on is cast to ulong before shifting, so shifts of 32 and 40 are
            // not cut down by int masking. The sum equals a bitwise OR because the byte ranges do
            // not overlap.
            return i.b0 + ((ulong)i.b1 << 8) + ((ulong)i.b2 << 16) + ((ulong)i.b3 << 24) + ((ulong)i.b4 << 32) + ((ulong)i.b5 << 40);
        }

        public Bit GetBit(int index)
        {
            // Shifts the widened ulong logically, so indexes 48-63 give zero bits. The shift count
            // is masked to six bits.
            return (Bit)(this >> index);
        }
    }
}
