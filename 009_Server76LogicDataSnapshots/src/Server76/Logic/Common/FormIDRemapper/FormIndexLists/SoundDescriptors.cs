using Server76.Logic.Common.Attributes;

namespace Server76.Logic.Common.FormIDRemapper.FormIndexLists
{
    /// <summary>
    /// The sound descriptors the server code names. The member value is the index sent on the wire; the
    /// attribute gives the label, the form ID ([SNDR:] in the label) and the editor ID. Form IDs
    /// and editor IDs come from the member name or from the code that uses the member; where the
    /// form ID is not known it is 0, and the record is found in the loaded plugins by editor ID.
    /// </summary>
    public enum SoundDescriptors : uint
    {
        [EnumDescription("None [SNDR:00000000]", 0x00000000u, "None")]
        None = 0,
        [EnumDescription("DailyOps_AlphaUplinkComplete", 0x00000000u, "DailyOps_AlphaUplinkComplete")]
        DailyOps_AlphaUplinkComplete = 1,
        [EnumDescription("DailyOps_BossSpawned", 0x00000000u, "DailyOps_BossSpawned")]
        DailyOps_BossSpawned = 2,
        [EnumDescription("DailyOps_BravoUplinkComplete", 0x00000000u, "DailyOps_BravoUplinkComplete")]
        DailyOps_BravoUplinkComplete = 3,
        [EnumDescription("DefaultUI", 0x00000000u, "DefaultUI")]
        DefaultUI = 4,
        [EnumDescription("FSTSwingMedium", 0x00000000u, "FSTSwingMedium")]
        FSTSwingMedium = 5,
        [EnumDescription("GENERIC", 0x00000000u, "GENERIC")]
        GENERIC = 6,
        [EnumDescription("GenericHitPerk", 0x00000000u, "GenericHitPerk")]
        GenericHitPerk = 7,
        [EnumDescription("List4", 0x00000000u, "List4")]
        List4 = 8,
        [EnumDescription("NPC_CameraFlash", 0x00000000u, "NPC_CameraFlash")]
        NPC_CameraFlash = 9,
        [EnumDescription("NukeImpactSound", 0x00000000u, "NukeImpactSound")]
        NukeImpactSound = 10,
        [EnumDescription("SATN_CanisterPoolRandomLoop", 0x00000000u, "SATN_CanisterPoolRandomLoop")]
        SATN_CanisterPoolRandomLoop = 11,
        [EnumDescription("[SNDR:00001185]", 0x00001185u, "")]
        SOUNDDescriptor_00001185 = 12,
        [EnumDescription("SoundForFalloutNukeDetonation", 0x00000000u, "SoundForFalloutNukeDetonation")]
        SoundForFalloutNukeDetonation = 13,
        [EnumDescription("SoundForFalloutNukeDistantRumble", 0x00000000u, "SoundForFalloutNukeDistantRumble")]
        SoundForFalloutNukeDistantRumble = 14,
        [EnumDescription("SPEECH_OPS_AirSupport_General_RemarkFriendlyUnitDestroyed", 0x00000000u, "SPEECH_OPS_AirSupport_General_RemarkFriendlyUnitDestroyed")]
        SPEECH_OPS_AirSupport_General_RemarkFriendlyUnitDestroyed = 15,
        [EnumDescription("SscQpRecapFinal", 0x00000000u, "SscQpRecapFinal")]
        SscQpRecapFinal = 16,
        [EnumDescription("TESTTONE", 0x00000000u, "TESTTONE")]
        TESTTONE = 17,
        [EnumDescription("UiListsNotificationWarningPause02", 0x00000000u, "UiListsNotificationWarningPause02")]
        UiListsNotificationWarningPause02 = 18,
        [EnumDescription("UiListsNotificationWarningPause02L", 0x00000000u, "UiListsNotificationWarningPause02L")]
        UiListsNotificationWarningPause02L = 19,
        [EnumDescription("UIObjectActivateFailure", 0x00000000u, "UIObjectActivateFailure")]
        UIObjectActivateFailure = 20,
    }
}
