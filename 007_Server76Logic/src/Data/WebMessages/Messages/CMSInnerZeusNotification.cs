/*
 * Has the same fields and wire keys as CMSInnerNotification but is a separate type, used only for
 * the zeus_notifications list.
 */
using System.Text.Json.Serialization;

namespace Server76.Logic.Data.WebMessages.Messages
{
    public class CMSInnerZeusNotification
    {
        [JsonPropertyName("large-image-url")]
        public string LargeImageUrl { get; set; }

        [JsonPropertyName("small-image-url")]
        public string SmallImageUrl { get; set; }

        public bool goto_fp_page { get; set; }

        public string header { get; set; }

        [JsonPropertyName("sub-header")]
        public string SubHeader { get; set; }

        public string footer { get; set; }

        public string body { get; set; }

        [JsonPropertyName("more-info-url")]
        public string MoreInfoUrl { get; set; }

        [JsonPropertyName("atx-id")]
        public string AtxId { get; set; }

        /// <summary>
        /// CMS sets one fixed value on every item here, and it differs from the value used for
        /// notifications.
        /// </summary>
        public string guid { get; set; }
    }
}
