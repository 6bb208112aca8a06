/*
 * Holds one actor's live state as ready-made text for the developer UI stats reply. Every property
 * is a string, so positions, flags, ids and levels are formatted wherever the model is filled, and
 * nothing here parses or checks them.
 */
namespace Server76.Logic.Data.WebMessages.Packets
{
    /// <summary>Reply of /DevUI/Stats/&lt;entity id in hex&gt;: one actor's live values as text.</summary>
    public class DevUIWebStatsModel
    {
        public string Position { get; set; }
        public string IsInWater { get; set; }
        public string CellSpace { get; set; }
        public string Cell { get; set; }
        public string Location { get; set; }
        public string Rotation { get; set; }
        public string Furniture { get; set; }
        public string ActorStance { get; set; }
        public string ActionId { get; set; }
        public string DirectAt { get; set; }
        public string Transporting { get; set; }
        public string LoadingState { get; set; }
        public string CampWorkbenchID { get; set; }
        public string DetectionLevel { get; set; }
    }
}
