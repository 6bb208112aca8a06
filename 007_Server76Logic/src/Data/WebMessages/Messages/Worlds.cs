/*
 * Serves fixed JSON replies for private-world settings and user-made world collection endpoints.
 * Each handler builds an anonymous object, serializes it and wraps it in an HTTPResponsePacket; no
 * request body is read, and only the PUT handler looks at the URL. The POST settings route shares
 * its path with the GET handler in WorldSettings and is told apart by method.
 */
using System;
using System.Text.RegularExpressions;
using Server76.Logic.Data.WebMessages.Routing;
using Server76.Logic.Services.ServiceClasses;
using Server76.Common;

namespace Server76.Logic.Data.WebMessages.Messages
{
    class Worlds
    {
        [Route("/gateway/bps/pub/world/settings", "post")]
        public HTTPResponsePacket GetPrivateWorldData(HTTPRequestPacket request)
        {
            // Every POST gets the same empty OK body, whatever it carries.
            string privateWorldResponse = WebRoutingService.EmptyOkResponse;

            var privateWorldResponsePacket = new HTTPResponsePacket()
            {
                Response = privateWorldResponse
            };

            return privateWorldResponsePacket;
        }

        [Route("/ugcmods/collection/v1/collection/me", "get")]
        public HTTPResponsePacket GetCustomWorldData(HTTPRequestPacket request)
        {
            // Reports success with an empty data array and a total of 0, so the caller sees no
            // collections; size, page and the content ids are fixed values.
            var customWorldResponse = new
            {
                platform = new
                {
                    code = 2000,
                    message = "success",
                    response = new
                    {
                        data = Array.Empty<object>(),
                        size = 10,
                        page = 1,
                        from = 0,
                        to = 0,
                        total = 0,
                        overview = "",
                        content_versions = new { },
                        content_id = 1,
                        load_order = 1,
                        note_id = 1
                    }
                }
            };

            var customWorldResponsePacket = new HTTPResponsePacket()
            {
                Response = Json.Serialize(customWorldResponse)
            };

            return customWorldResponsePacket;
        }

        [Route("/ugcmods/collection/v1/collection", "post")]
        public HTTPResponsePacket CreateCustomWorld(HTTPRequestPacket request)
        {
            var createCustomWorldResponse = new HTTPResponsePacket();
            
            // The reply always describes collection 1 titled "test", whatever was requested.
            // updated_buid and author_buid are new GUIDs on each call, so two replies differ only
            // in those fields.
            var customWorldResponse = new
            {
                platform = new
                {
                    code = 2000,
                    message = "success",
                    response = new
                    {
                        data = Array.Empty<object>(),
                        size = 10,
                        page = 1,
                        from = 0,
                        to = 0,
                        total = 0,
                        collection_id = 1,
                        title = "test",
                        description = "",
                        overview = "",
                        product = "CFQ7TTC0LMC9",
                        deleted = false,
                        blocklisted = false,
                        moderated = false,
                        bookmarked = true,
                        is_author = true,
                        editable = true,
                        updated_buid = Guid.NewGuid(),
                        published_buid = 0,
                        deleted_buid = 0,
                        ptime = 0,
                        dtime = 0,
                        draft_content_versions = 0,
                        subscribed = true,
                        beta = true,
                        maintenance = false,
                        published = false,
                        author_buid = Guid.NewGuid(),
                        author_displayname = "1",
                        ctime = 0,
                        utime = 0,
                        hardware_platforms = new string[] { "ALL" }
                    }
                }
            };

            createCustomWorldResponse.Response = Json.Serialize(customWorldResponse);

            return createCustomWorldResponse;
        }

        [Route("/ugcmods/collection/v1/collection/?", "put")]
        public HTTPResponsePacket PublishCustomWorld(HTTPRequestPacket request)
        {
            // PUT /ugcmods/collection/v1/collection?command=publish
            
            if (Regex.IsMatch(request.Url, @"\bpublish\b"))
            {
                var publishCustomWorldResponse = new HTTPResponsePacket();
                // Same shape as the creation reply, with its own description and author display
                // name; published stays false even in the publish reply.
                var customWorldResponse = new
                {
                    platform = new
                    {
                        code = 2000,
                        message = "success",
                        response = new
                        {
                            collection_id = 1,
                            data = Array.Empty<object>(),
                            size = 10,
                            page = 1,
                            from = 0,
                            to = 0,
                            total = 0,
                            title = "test",
                            description = "a world of testing",
                            overview = "",
                            product = "CFQ7TTC0LMC9",
                            deleted = false,
                            blocklisted = false,
                            moderated = false,
                            bookmarked = true,
                            is_author = true,
                            editable = true,
                            updated_buid = Guid.NewGuid(),
                            published_buid = 0,
                            deleted_buid = 0,
                            ptime = 0,
                            dtime = 0,
                            draft_content_versions = 0,
                            subscribed = true,
                            beta = true,
                            maintenance = false,
                            published = false,
                            author_buid = Guid.NewGuid(),
                            author_displayname = "worldbuilder123",
                            ctime = 0,
                            utime = 0,
                            hardware_platforms = new string[] { "ALL" }
                        }
                    }
                };

                publishCustomWorldResponse.Response = Json.Serialize(customWorldResponse);
                return publishCustomWorldResponse;
            }
            else
            {
                // A PUT without a publish command gets the plain empty OK body.
                var customWorldResponse = WebRoutingService.EmptyOkResponse; // seemingly all we need
                // PUT /ugcmods/collection/v1/collection
                return new HTTPResponsePacket()
                {
                    Response = customWorldResponse
                };
            }
        }
    }
}
