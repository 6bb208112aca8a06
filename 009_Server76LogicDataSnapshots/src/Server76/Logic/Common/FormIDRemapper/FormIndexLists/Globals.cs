using Server76.Logic.Common.Attributes;

namespace Server76.Logic.Common.FormIDRemapper.FormIndexLists
{
    /// <summary>
    /// The global variables the server code names. The member value is the index sent on the wire; the
    /// attribute gives the label, the form ID ([GLOB:] in the label) and the editor ID. Form IDs
    /// and editor IDs come from the member name or from the code that uses the member; where the
    /// form ID is not known it is 0, and the record is found in the loaded plugins by editor ID.
    /// </summary>
    public enum Globals : uint
    {
        [EnumDescription("None [GLOB:00000000]", 0x00000000u, "None")]
        None = 0,
        [EnumDescription("CountdownToAutoExplodeSeconds", 0x00000000u, "CountdownToAutoExplodeSeconds")]
        CountdownToAutoExplodeSeconds = 1,
        [EnumDescription("EN07_SiloState_Alpha", 0x00000000u, "EN07_SiloState_Alpha")]
        EN07_SiloState_Alpha = 2,
        [EnumDescription("EN07_SiloState_Bravo", 0x00000000u, "EN07_SiloState_Bravo")]
        EN07_SiloState_Bravo = 3,
        [EnumDescription("EN07_SiloState_Charlie", 0x00000000u, "EN07_SiloState_Charlie")]
        EN07_SiloState_Charlie = 4,
        [EnumDescription("FalloutSiloTimerIncrementPA01", 0x00000000u, "FalloutSiloTimerIncrementPA01")]
        FalloutSiloTimerIncrementPA01 = 5,
        [EnumDescription("FalloutSiloTimerIncrementPA01WO", 0x00000000u, "FalloutSiloTimerIncrementPA01WO")]
        FalloutSiloTimerIncrementPA01WO = 6,
        [EnumDescription("Missile_InTransit", 0x00000000u, "Missile_InTransit")]
        Missile_InTransit = 7,
        [EnumDescription("NukeAlphaInUse", 0x00000000u, "NukeAlphaInUse")]
        NukeAlphaInUse = 8,
        [EnumDescription("NukeAlphaLaunched", 0x00000000u, "NukeAlphaLaunched")]
        NukeAlphaLaunched = 9,
        [EnumDescription("NukeBravoDestroyed", 0x00000000u, "NukeBravoDestroyed")]
        NukeBravoDestroyed = 10,
        [EnumDescription("NukeBravoInUse", 0x00000000u, "NukeBravoInUse")]
        NukeBravoInUse = 11,
        [EnumDescription("NukeCharlieInUse", 0x00000000u, "NukeCharlieInUse")]
        NukeCharlieInUse = 12,
        [EnumDescription("NukeCharlieOffline", 0x00000000u, "NukeCharlieOffline")]
        NukeCharlieOffline = 13,
        [EnumDescription("NukeZoneRadiatedGlobal", 0x00000000u, "NukeZoneRadiatedGlobal")]
        NukeZoneRadiatedGlobal = 14,
        [EnumDescription("SiloOne_Status", 0x00000000u, "SiloOne_Status")]
        SiloOne_Status = 15,
        [EnumDescription("SiloThree_Status", 0x00000000u, "SiloThree_Status")]
        SiloThree_Status = 16,
        [EnumDescription("SiloTwo_Status", 0x00000000u, "SiloTwo_Status")]
        SiloTwo_Status = 17,
        [EnumDescription("VaultDwellersPickedUp", 0x00000000u, "VaultDwellersPickedUp")]
        VaultDwellersPickedUp = 18,
    }
}
