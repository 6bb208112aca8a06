/*
 * Inner MOTD payload for the v1 route, which is serialized on its own and then embedded as a
 * string. JsonPropertyName pins the hyphenated wire keys such as pre-login, main-menu and
 * image-url.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Server76.Logic.Data.WebMessages.Messages
{
    public class CMSInnerContent
    {
        [JsonPropertyName("pre-login")]
        public string PreLogin { get; set; }

        [JsonPropertyName("main-menu")]
        public string MainMenu { get; set; }

        [JsonPropertyName("image-url")]
        public string ImageUrl { get; set; }

        public bool randomize { get; set; }
        
        public string main_menu_mus { get; set; }

        public string atomic_shop_mus { get; set; }

        /// <summary>
        /// Filled in step with zeus_notifications, one item for each configured notification.
        /// </summary>
        public List<CMSInnerNotification> notifications { get; set; }

        [JsonPropertyName("zeus-purchase-xb1-url")]
        public string ZeusPurchaseXb1Url { get; set; }

        [JsonPropertyName("zeus-purchase-pcgp-url")]
        public string ZeusPurchasePcgpUrl { get; set; }

        public List<CMSInnerZeusNotification> zeus_notifications { get; set; }

    }
}
