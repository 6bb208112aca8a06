using Server76.Logic.Common.Attributes;

namespace Server76.Logic.Common.FormIDRemapper.FormIndexLists
{
    /// <summary>
    /// The messages the server code names. The member value is the index sent on the wire; the
    /// attribute gives the label, the form ID ([MESG:] in the label) and the editor ID. Form IDs
    /// and editor IDs come from the member name or from the code that uses the member; where the
    /// form ID is not known it is 0, and the record is found in the loaded plugins by editor ID.
    /// </summary>
    public enum MessagesForms : uint
    {
        [EnumDescription("None [MESG:00000000]", 0x00000000u, "None")]
        None = 0,
        [EnumDescription("AlphaUplink_Complete_QPMessage", 0x00000000u, "AlphaUplink_Complete_QPMessage")]
        AlphaUplink_Complete_QPMessage = 1,
        [EnumDescription("AppalachianRadio", 0x00000000u, "AppalachianRadio")]
        AppalachianRadio = 2,
        [EnumDescription("AttackingTheMainAreaGrabTheLootQPMessage", 0x00000000u, "AttackingTheMainAreaGrabTheLootQPMessage")]
        AttackingTheMainAreaGrabTheLootQPMessage = 3,
        [EnumDescription("Babylon", 0x00000000u, "Babylon")]
        Babylon = 4,
        [EnumDescription("Babylon30timeremainingmessagemap", 0x00000000u, "Babylon30timeremainingmessagemap")]
        Babylon30timeremainingmessagemap = 5,
        [EnumDescription("Babylonbeginautomovemessage", 0x00000000u, "Babylonbeginautomovemessage")]
        Babylonbeginautomovemessage = 6,
        [EnumDescription("Babylonminplayerreachedmessage", 0x00000000u, "Babylonminplayerreachedmessage")]
        Babylonminplayerreachedmessage = 7,
        [EnumDescription("Babylonstormzonechanging5seconds", 0x00000000u, "Babylonstormzonechanging5seconds")]
        Babylonstormzonechanging5seconds = 8,
        [EnumDescription("Babylontime1minuteremaining007", 0x00000000u, "Babylontime1minuteremaining007")]
        Babylontime1minuteremaining007 = 9,
        [EnumDescription("Babylontime4minutesremaining007", 0x00000000u, "Babylontime4minutesremaining007")]
        Babylontime4minutesremaining007 = 10,
        [EnumDescription("BossIsDeadReturnToDropPodQP_Announce", 0x00000000u, "BossIsDeadReturnToDropPodQP_Announce")]
        BossIsDeadReturnToDropPodQP_Announce = 11,
        [EnumDescription("BravoUplink_Complete_QPMessage", 0x00000000u, "BravoUplink_Complete_QPMessage")]
        BravoUplink_Complete_QPMessage = 12,
        [EnumDescription("MsgSavedbyPerks", 0x00000000u, "MsgSavedbyPerks")]
        MsgSavedbyPerks = 13,
        [EnumDescription("QPAnnounceWastelandWarfareStart", 0x00000000u, "QPAnnounceWastelandWarfareStart")]
        QPAnnounceWastelandWarfareStart = 14,
        [EnumDescription("RefugeOutposttrialsendeventmsg", 0x00000000u, "RefugeOutposttrialsendeventmsg")]
        RefugeOutposttrialsendeventmsg = 15,
        [EnumDescription("SomelluComissionsForklift", 0x00000000u, "SomelluComissionsForklift")]
        SomelluComissionsForklift = 16,
    }
}
