using Server76.Logic.Common.Attributes;

namespace Server76.Logic.Common.FormIDRemapper.FormIndexLists
{
    /// <summary>
    /// The map markers the server code names. The member value is the index the world events are
    /// keyed by; the attribute gives the label, the form ID ([REFR:] in the label) and the editor ID.
    /// The form ID is the markerID the world-event scheduler gives the same event; the editor ID is
    /// the member name.
    /// </summary>
    public enum MapMarkers : uint
    {
        [EnumDescription("None [REFR:00000000]", 0x00000000u, "None")]
        None = 0,
        [EnumDescription("ExquisiteTyranosaurVenison [REFR:00498882]", 0x00498882u, "ExquisiteTyranosaurVenison")]
        ExquisiteTyranosaurVenison = 1,
    }
}
