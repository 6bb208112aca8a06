/*
 * Numeric ids for snapshot component kinds, written as hex uint values. The ids are sparse:
 * nothing is named 5, 7 or 0x0D, for example. A uint with no member still casts to ComponentType,
 * but its ToString returns the number. NULLComponent at zero is the default, UNKNOWN is
 * uint.MaxValue, and the last members are aliases of earlier ids.
 */
using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.Data.Snapshots.Structs
{
    public enum ComponentType : uint
    {
        /// <summary>
        /// Zero, so a ComponentType field that has only been defaulted holds NULLComponent.
        /// </summary>
        NULLComponent = 0x00000000,

        ActorCoreSnapshotComponent = 0x00000001,

        TESObjectREFRCoreComponent = 0x00000002,

        ScriptObjectSnapshotComponent = 0x00000003,

        /// <summary>
        /// The RepAll and RepOne actor value components have distinct ids, 0x04 and 0x14. Their low
        /// priority counterparts are likewise a separate pair, 0xB7 and 0xB8.
        /// </summary>
        ActorValuesSnapshotComponentRepAll = 0x00000004,

        ClientAuthBehaviorComponent = 0x00000006,
        ClientAuthProjectileComponent = 0x00000008,
        NetworkQuestSnapshotComponent = 0x00000009,
        DestructibleObjectSnapshotComponent = 0x0000000A,
        ActorPerksSnapshotComponent = 0x0000000B,
        TESObjectREFRPhysicsSnapshotComponent = 0x0000000C,
        RemoteServerActorBehaviorComponent = 0x0000000E,
        WorkshopNetworkSnapshotComponent = 0x0000000F,

        PlayerCoreSnapshotComponent = 0x00000010,

        ExtraPowerLinksSnapshotComponent = 0x00000012,
        BGSBendableSpline_SnapshotComponent = 0x00000013,

        ActorValuesSnapshotComponentRepOne = 0x00000014,

        TESObjectREFRTransformSnapshotComponent = 0x00000015,

        ActiveEffectSnapshotComponent = 0x00000016,
        TeamVoiceChatDataSnapshotComponent = 0x00000017,
        TeamHealthSnapshotComponent = 0x00000018,
        ActorPathComponent = 0x00000019,
        ClientAuthPlayerMotionComponent = 0x0000001A,
        TeamSnapshotComponent = 0x0000001B,
        RemoteServerActorMotionComponent = 0x0000001C,
        ActorPowerArmorWorkbenchComponent = 0x0000001E,
        QuickPlayContext = 0x0000001F,
        SkyWeathersSnapshotComponent = 0x00000020,

        /// <summary>
        /// The radio ids 0x40 and 0x41 start the block that follows the unnamed range 0x21 to 0x3F.
        /// </summary>
        RadioSoundComponent = 0x00000040,
        RadioFileComponent = 0x00000041,

        PlayerPrivateCoreSnapshotComponent = 0x00000042,

        RemoteServerActorProjectileComponent = 0x00000044,
        ExtraPowerArmorOwnership_SnapshotComponent = 0x00000045,
        RadioReceiverComponent = 0x00000046,
        AnimationProgressComponent = 0x00000047,
        ExtraDataCoreSnapshotComponent = 0x00000048,
        ExtraKeypadDataSnapshotComponent = 0x00000049,
        ProjectilePhysicsSnapshotComponent = 0x0000004A,
        TESObjectREFRQuestItemSnapshotComponent = 0x0000004B,
        EventQuestSnapshotComponent = 0x0000004C,
        NetworkedGlobalVariableSnapshotComponent = 0x0000004E,
        ClientPlayerCoreSnapshotComponent = 0x0000004F,
        PlayerPrivateQuestComponent = 0x00000050,
        PlayerStats_StatsComponent = 0x00000051,
        ExtraPowerArmor_SnapshotComponent = 0x00000052,
        ActorCombatSnapshot = 0x00000053,
        PVPCombatSnapshot = 0x00000054,
        QuickPlaySpawnPickerComponent = 0x00000055,
        QuickPlayTeamComponent = 0x0000005B,
        ExtraPlayerStorage_SnapshotComponent = 0x00000069,
        PlayerPrivatePositionListSnapshotComponent = 0x0000009E,
        CellNonRefrEntity_ActivatorDataComponent = 0x000000A4,
        CellNonRefrEntity_CampBulldozeDataComponent = 0x000000AF,
        QuickPlayBabylonDataComponent = 0x000000B1,
        QuickPlayPrivateBabylonDataComponent = 0x000000B2,
        PlayerPrivateStatsComponent = 0x000000B3,
        LowPriorityActorValuesSnapshotComponentRepAll = 0x000000B7,
        LowPriorityActorValuesSnapshotComponentRepOne = 0x000000B8,
        CellNonRefrEntity_ProduceDataComponent = 0x000000DF,
        StormZoneComponent = 0x000000E2,
        QuickPlayBabylonFacadeComponent = 0x000000E3,
        QuickPlaySpectatorComponent = 0x000000E4,
        QuickPlayPlayerViewDataComponent = 0x000000E5,
        QuickPlayStagingAreaComponent = 0x000000E6,
        QuickPlayNukeSchedulerComponent = 0x000000E7,
        QuickPlayMapVotingComponent = 0x000000E8,
        QuickPlayActivitySpaceComponent = 0x000000E9,
        PlayerPrivateChallengeComponent = 0x000000FF,
        CellNonRefrEntity_StaticDataComponent = 0x00000190,
        CellNonRefrEntity_ContainerDataComponent = 0x00000193,
        CellNonRefrEntity_IdleMarkerDataComponent = 0x00000197,
        ClientRealtimeMetricsComponent = 0x00000198,
        net_InternalEntity_StubDeleteComponent = 0x00000200,

        /// <summary>
        /// This is the only id with the top bit set. 0x80000052 is 2147483730, so a cast to int
        /// gives -2147483566 rather than a small positive number.
        /// </summary>
        QuickPlayClockComponent = 0x80000052,

        /// <summary>
        /// 0xFFFFFFFF equals uint.MaxValue, and a cast to int turns it into -1.
        /// </summary>
        UNKNOWN = 0xFFFFFFFF,
        /// <summary>
        /// Spellings other code uses for members above.
        /// </summary>
        ACTOR_CORE = ActorCoreSnapshotComponent,
        /// <summary>
        /// Each alias shares its target's number, so comparisons treat both names as one value. A
        /// switch with case labels for both a name and its alias fails to compile as a duplicate
        /// label, and ToString on a shared value may return either spelling.
        /// </summary>
        Actor_Values_Snapshot_ComponentRepAll = ActorValuesSnapshotComponentRepAll,
        Actor_Values_Snapshot_ComponentRepOne = ActorValuesSnapshotComponentRepOne,
        PlayerCore = PlayerCoreSnapshotComponent,
        TESObjectREFRCore = TESObjectREFRCoreComponent,
        /// <summary>
        /// TESObjectREFRCore and this name both map to 2, so three names in total denote
        /// TESObjectREFRCoreComponent.
        /// </summary>
        TESObjectREFRCoreSnapshotComponent = TESObjectREFRCoreComponent
    }
}
