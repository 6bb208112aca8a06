/*
 * Serves message-of-the-day content on two routes: a POST route that returns the v1 shape and a
 * GET route that returns the v2 shape. Each route builds an object graph from the values in
 * Settings.Instance.MOTD, serializes it with Json.Serialize and returns the text as the response
 * body. The inner MOTD payload is serialized first and stored as a string field of the outer
 * object, so the client receives JSON carried as an escaped string inside JSON. Timestamps come
 * from the local clock at request time, so every call yields fresh ctime and utime values. A
 * separate static helper turns ASCII text into an MD5 hex digest.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.WebMessages.Routing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace Server76.Logic.Data.WebMessages.Messages
{
    internal class CMS
    {
        [Route("/cms/message", "post")]
        public HTTPResponsePacket CMSDataRequest(HTTPRequestPacket request)
        {
            // The request itself is never read, so every caller gets the same content regardless
            // of body or query.
            Logging.Write(LogLevel.Verbose, "CMS Request called");
            
            // Settings are read on every call and not cached here, so the reply reflects the MOTD
            // settings at the moment of the request.
            string data = GetCMS();

            return new HTTPResponsePacket
            {
                Response = data
            };
        }

        [Route("/cms/v2/message", "get")]
        public HTTPResponsePacket CMSV2DataRequest(HTTPRequestPacket request)
        {
            Logging.Write(LogLevel.Verbose, "CMS V2 Request called");
            var month = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(DateTime.Now.Month);

            string data = GetCMSV2();

            return new HTTPResponsePacket
            {
                Response = data
            };
        }

        public static string GetCMS()
        {
            var motdTitle = Settings.Instance.MOTD.Title;
            // Wraps exactly one response entry inside the platform block, with code 2000 and
            // message "success" always fixed.
            var obj = new CMSObject
            {
                platform = new CMSPlatform
                {
                    code = 2000,
                    message = "success",
                    response = new List<CMSResponse>
                    {
                        new CMSResponse
                        {
                            // Apart from title, content and the two timestamps, every field of
                            // this entry is a constant, so the single entry always carries message
                            // id 1 and version "1".
                            lang = "en",
                            cauthor = "Contentful",
                            ctime = DateTime.Now.ToString("o"),
                            message_id = 1,
                            platform_id = 10,
                            product_id = 10,
                            @public = 1,
                            title = motdTitle,
                            type_id = 1,
                            uauthor = "Contentful",
                            utime =  DateTime.Now.ToString("o"),
                            version = "1",
                            content = GetCMSInnerContent()
                        }
                    }
                }
            };
            return Json.Serialize(obj);
        }

        /// <summary>
        /// Builds the response for the v2 MOTD endpoint
        /// </summary>
        public static string GetCMSV2()
        {
            var motdTitle = Settings.Instance.MOTD.Title;
            // The month name follows CultureInfo.CurrentCulture, so the server's locale changes
            // this text even though the language field is fixed to "en".
            var month = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(DateTime.Now.Month);
            // The day is not zero-padded. Day 3 of a year gives "76 - <month name> 3, <year> -
            // [News & MOTD]".
            var entryTitle = "76 - " + month + " " + DateTime.Now.Day.ToString() + ", " + DateTime.Now.Year.ToString() + " - [News & MOTD]";
            // There is exactly one entry, so page, from, to, size and total are all fixed at 1 to
            // describe a single-item page.
            var obj = new CMSV2Object
            {
                platform = new CMSV2Platform
                {
                    code = 2000,
                    message = "success",
                    response = new CMSV2Response
                    {
                        game_name = "Fallout 76",
                        language = "en",
                        game_uuid = "4bde4ecb7ca16b3408445f136c6cde4f11263f8c",
                        entries = new List<CMSV2Entries>
                        {
                            new CMSV2Entries
                            {
                                // message_id reuses the same constant string as game_uuid.
                                ctime = DateTime.Now.ToString("o"),
                                utime = DateTime.Now.ToString("o"),
                                version = 1,
                                entry_title = entryTitle,
                                message_id = "4bde4ecb7ca16b3408445f136c6cde4f11263f8c",
                                body = GetCMSV2InnerContent(),
                                platform = new List<string> { "ALL" }
                            },
                        },
                        page = 1,
                        from = 1,
                        to = 1,
                        size = 1,
                        total = 1
                    },

                }
            };
            return Json.Serialize(obj);
        }

        /// <summary>
        /// Builds the v1 inner payload from the MOTD settings, passes each image URL through
        /// NetworkHelper.EnsureHttpsPort, and returns the serialized text that GetCMS places into
        /// CMSResponse.content.
        /// </summary>
        private static string GetCMSInnerContent()
        {
            CMSInnerContent content = new CMSInnerContent
            {
                PreLogin = Settings.Instance.MOTD.PreLoginText,
                MainMenu = Settings.Instance.MOTD.MainLoginText,
                ImageUrl = NetworkHelper.EnsureHttpsPort(Settings.Instance.MOTD.ImageURL),
                randomize = false,
                main_menu_mus = "",
                atomic_shop_mus = "",
                notifications = new List<CMSInnerNotification>(),
                ZeusPurchasePcgpUrl = "ms-windows-store://pdp/?productID=CFQ7TTC0LMC9",
                ZeusPurchaseXb1Url = "ms-windows-store://pdp/?productID=CFQ7TTC0L4DR",
                zeus_notifications = new List<CMSInnerZeusNotification>()
            };
            // Each configured notification yields two items with identical text and images, one in
            // notifications and one in zeus_notifications, so the two lists always have the same
            // length. When nothing is configured, both stay empty. Only the image URLs go through
            // EnsureHttpsPort; MoreInfoURL is copied as is. Every item in one list shares one
            // fixed guid, so the guid does not tell notifications apart.
            foreach(var x in Settings.Instance.MOTD.Notifications)
            {
                content.notifications.Add(new CMSInnerNotification
                {
                    LargeImageUrl = NetworkHelper.EnsureHttpsPort(x.LargeImageURL),
                    SmallImageUrl = NetworkHelper.EnsureHttpsPort(x.SmallImageURL),
                    goto_fp_page = false,
                    header = x.HeaderText,
                    SubHeader = x.SubHeaderText,
                    footer = x.FooterText,
                    body = x.BodyText,
                    MoreInfoUrl = x.MoreInfoURL,
                    AtxId = "",
                    guid = "59793c88-6d79-4623-bc57-cdb79560b3c1"
                });
                content.zeus_notifications.Add(new CMSInnerZeusNotification
                {
                    LargeImageUrl = NetworkHelper.EnsureHttpsPort(x.LargeImageURL),
                    SmallImageUrl = NetworkHelper.EnsureHttpsPort(x.SmallImageURL),
                    goto_fp_page = false,
                    header = x.HeaderText,
                    SubHeader = x.SubHeaderText,
                    footer = x.FooterText,
                    body = x.BodyText,
                    MoreInfoUrl = x.MoreInfoURL,
                    AtxId = "",
                    guid = "02b8d69c-ba6e-40d6-840b-46eff83dc62d"
                });
            }
            return Json.Serialize(content);
        }

        /// <summary>
        /// Builds the same content as GetCMSInnerContent, with the same keys, but into
        /// CMSV2InnerContent; GetCMSV2 stores the serialized result as the body of its single
        /// entry.
        /// </summary>
        private static string GetCMSV2InnerContent()
        {
            var content = new CMSV2InnerContent
            {
                PreLogin = Settings.Instance.MOTD.PreLoginText,
                MainMenu = Settings.Instance.MOTD.MainLoginText,
                ImageUrl = NetworkHelper.EnsureHttpsPort(Settings.Instance.MOTD.ImageURL),
                randomize = false,
                main_menu_mus = "",
                atomic_shop_mus = "",
                notifications = new List<CMSInnerNotification>(),
                ZeusPurchasePcgpUrl = "ms-windows-store://pdp/?productID=CFQ7TTC0LMC9",
                ZeusPurchaseXb1Url = "ms-windows-store://pdp/?productID=CFQ7TTC0L4DR",
                zeus_notifications = new List<CMSInnerZeusNotification>()
            };
            // Uses the same pairing as the v1 loop: one notification and one zeus notification for
            // each setting entry, each list with its own fixed guid.
            foreach (var x in Settings.Instance.MOTD.Notifications)
            {
                content.notifications.Add(new CMSInnerNotification
                {
                    LargeImageUrl = NetworkHelper.EnsureHttpsPort(x.LargeImageURL),
                    SmallImageUrl = NetworkHelper.EnsureHttpsPort(x.SmallImageURL),
                    goto_fp_page = false,
                    header = x.HeaderText,
                    SubHeader = x.SubHeaderText,
                    footer = x.FooterText,
                    body = x.BodyText,
                    MoreInfoUrl = x.MoreInfoURL,
                    AtxId = "",
                    guid = "59793c88-6d79-4623-bc57-cdb79560b3c1"
                });
                content.zeus_notifications.Add(new CMSInnerZeusNotification
                {
                    LargeImageUrl = NetworkHelper.EnsureHttpsPort(x.LargeImageURL),
                    SmallImageUrl = NetworkHelper.EnsureHttpsPort(x.SmallImageURL),
                    goto_fp_page = false,
                    header = x.HeaderText,
                    SubHeader = x.SubHeaderText,
                    footer = x.FooterText,
                    body = x.BodyText,
                    MoreInfoUrl = x.MoreInfoURL,
                    AtxId = "",
                    guid = "02b8d69c-ba6e-40d6-840b-46eff83dc62d"
                });
            }
            return Json.Serialize(content);
        }

        /// <summary>
        /// Hashes the ASCII bytes of input with MD5 and returns the 16-byte digest as 32 upper-case
        /// hex characters. Encoding.ASCII replaces non-ASCII characters with '?' before hashing, so
        /// different non-ASCII inputs can yield the same hash. A null input makes GetBytes throw.
        /// </summary>
        public static string CreateMD5(string input)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                return Convert.ToHexString(hashBytes); // .NET 5 +
            }
        }
    }
}
