/*
 * Serves the matchmaking HTTP routes for a session identified by the x-bps-session header. Each of
 * the three find routes follows the same steps. It resolves the session, selects the requested
 * character through EnsureSelectedCharacter, and answers at once with a request_id. It then starts
 * a background task that waits, builds the match result with GetMatchmakerFind or
 * GetMatchmakerFindBabylon, and pushes that result over the session's socket with
 * HTTPService.SendPushy. The playlists route lists one entry per available world node and playlist
 * type, and the delete route only acknowledges. The builders look the session up again from the
 * copied headers, so they work even though the session is resolved a second time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.WebMessages.Packets;
using Server76.Logic.Data.WebMessages.Routing;
using Server76.Logic.MultiNode;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Data.WebMessages.Messages;

/// <summary>
/// Methods carrying a Route attribute handle a path and verb; the two GetMatchmakerFind methods
/// have none and are reached here from the background tasks.
/// </summary>
internal class Matchmaking
{
    [Route("/regionalgateway/bps/pub/v2/matchmake/find", "post")]
    public HTTPResponsePacket MatchMakingFound(HTTPRequestPacket request)
    {
        // The null check below covers a token that matches no session; the dictionary indexer
        // itself throws when the header is absent.
        string token = request.Headers["x-bps-session"];

        AccountSession playerSession = ServiceHost.GetService<AccountService>().GetSessionByToken(token);

        if (playerSession == null)
        {
            return new HTTPResponsePacket()
            {
                Response = WebRoutingService.EmptyFailResponse
            };
        }

        MatchFindPacket matchFind = Json.Deserialize<MatchFindPacket>(request.Body);

        Logging.Write(LogLevel.Trace, "Matchmaker Finding Game for {0}", matchFind.character_id);
        // This may switch the session to the requested character. The check below then rejects the
        // request if the switch did not happen. Example: character 5 is requested while the
        // session holds 3, and no record for 5 exists, so 3 != 5 and the request fails.
        EnsureSelectedCharacter(playerSession, matchFind.character_id);

        if (playerSession.PlayerSession?.Id != matchFind.character_id)
        {
            return new HTTPResponsePacket(WebRoutingService.EmptyFailResponse);
        }
     
        string requestToken = playerSession.GetRequestToken();

        // The reply is built by concatenation, so the token goes into the JSON text as is.
        // allow_priv_custom is false here and true on the private route.
        string matchFindResponse = "{ \"request_id\": \"" + requestToken + "\", \"allow_priv_custom\":false}";

        // The HTTP reply below returns before this task runs, so the client gets the request_id
        // first and receives the match result later as a push.
        SafeTask.Start(async () =>
        {
            await Task.Delay(1000);

            Logging.Write(LogLevel.Trace, "Sending Match for session {0}, account {1}", playerSession.SessionId, playerSession.AccountInfo.Id);

            HTTPService service = ServiceHost.GetService<HTTPService>();
            // The builder repeats the session lookup and the character check; on any failure it
            // returns EmptyFailResponse.
            HTTPResponsePacket responsePacket = await GetMatchmakerFind(matchFind, request.Headers, request.Origin);

            // The push is sent whatever the builder returned, so a failure also reaches the client
            // as a pushed EmptyFailResponse.
            service.SendPushy(playerSession.BethesdaSocket, responsePacket.Response, playerSession, request.Origin);
        });

        return new HTTPResponsePacket()
        {
            Response = matchFindResponse
        };
    }

    /// <summary>
    /// Same flow as the public find route. Only the immediate reply's allow_priv_custom differs;
    /// the pushed message from GetMatchmakerFind still carries false.
    /// </summary>
    [Route("/regionalgateway/bps/pub/v2/matchmake/priv/find", "post")]
    public HTTPResponsePacket MatchMakingPrivateWorldFound(HTTPRequestPacket request)
    {
        string token = request.Headers["x-bps-session"];

        AccountSession playerSession = ServiceHost.GetService<AccountService>().GetSessionByToken(token);

        if (playerSession == null)
        {
            return new HTTPResponsePacket()
            {
                Response = WebRoutingService.EmptyFailResponse
            };
        }

        MatchFindPacket matchFind = Json.Deserialize<MatchFindPacket>(request.Body);

        Logging.Write(LogLevel.Trace, "Matchmaker Finding Game for {0}", matchFind.character_id);
        EnsureSelectedCharacter(playerSession, matchFind.character_id);

        if (playerSession.PlayerSession?.Id != matchFind.character_id)
        {
            return new HTTPResponsePacket(WebRoutingService.EmptyFailResponse);
        }

        string requestToken = playerSession.GetRequestToken();

        string matchFindResponse = "{ \"request_id\": \"" + requestToken + "\", \"allow_priv_custom\":true}";

        SafeTask.Start(async () =>
        {
            await Task.Delay(1000);

            Logging.Write(LogLevel.Trace, "Sending Match for session {0}, account {1}", playerSession.SessionId, playerSession.AccountInfo.Id);

            HTTPService service = ServiceHost.GetService<HTTPService>();
            HTTPResponsePacket responsePacket = await GetMatchmakerFind(matchFind, request.Headers, request.Origin);

            service.SendPushy(playerSession.BethesdaSocket, responsePacket.Response, playerSession, request.Origin);
        });

        return new HTTPResponsePacket()
        {
            Response = matchFindResponse
        };
    }

    /// <summary>
    /// Variant that stores the team fill choice, adds fixed at_cap and cooldown_sec values to the
    /// immediate reply, waits longer, and pushes the result of GetMatchmakerFindBabylon.
    /// </summary>
    [Route("/regionalgateway/bps/pub/v2/matchmake/nw/find", "post")]
    public HTTPResponsePacket MatchMakingFoundBabylon(HTTPRequestPacket request)
    {
        string token = request.Headers["x-bps-session"];

        AccountSession playerSession = ServiceHost.GetService<AccountService>().GetSessionByToken(token);

        if (playerSession == null)
        {
            return new HTTPResponsePacket()
            {
                Response = WebRoutingService.EmptyFailResponse
            };
        }

        MatchFindPacket matchFind = Json.Deserialize<MatchFindPacket>(request.Body);

        // The fill choice is stored before the character check, so it stays on the session even
        // when the request is rejected below.
        playerSession.NuclearWinterTeamFill = matchFind.fill;

        Logging.Write(LogLevel.Trace, "Matchmaker Finding Game for {0}", matchFind.character_id);
        EnsureSelectedCharacter(playerSession, matchFind.character_id);

        if (playerSession.PlayerSession?.Id != matchFind.character_id)
        {
            return new HTTPResponsePacket(WebRoutingService.EmptyFailResponse);
        }

        string requestToken = playerSession.GetRequestToken();

        string matchFindResponse = "{ \"request_id\": \"" + requestToken + "\" ," +
                                   " \"at_cap\":false, \"cooldown_sec\":300," +
                                   "  \"allow_priv_custom\":false}";

        SafeTask.Start(async () =>
        {
            // Delay for the client side to actually respond.
            await Task.Delay(3000);

            Logging.Write(LogLevel.Trace, "Sending Match for session {0}, account {1}", playerSession.SessionId, playerSession.AccountInfo.Id);

            HTTPService service = ServiceHost.GetService<HTTPService>();
            HTTPResponsePacket responsePacket = await GetMatchmakerFindBabylon(matchFind, request.Headers, request.Origin);

            service.SendPushy(playerSession.BethesdaSocket, responsePacket.Response, playerSession, request.Origin);
        });

        return new HTTPResponsePacket()
        {
            Response = matchFindResponse
        };
    }

    /// <summary>
    /// Only logs and acknowledges; it touches no session and does not stop a push that is already
    /// scheduled.
    /// </summary>
    [Route("/regionalgateway/bps/pub/matchmake/request", "delete")]
    public HTTPResponsePacket DeleteMatchMake(HTTPRequestPacket request)
    {
        Logging.Write(LogLevel.Trace, "Match request delete");

        return new HTTPResponsePacket()
        {
            Response = WebRoutingService.EmptyOkResponse
        };
    }

    [Route("/regionalgateway/bps/pub/matchmake/playlists", "get")]
    public HTTPResponsePacket GetMatchmakerPlaylistRequest(HTTPRequestPacket request)
    {
        Logging.Write(LogLevel.Trace, "Matchmaker Playlist Request");

        string token = request.Headers["x-bps-session"];

        AccountSession playerSession = ServiceHost.GetService<AccountService>().GetSessionByToken(token);

        // worldState stuff is just stuck on here.
        WorldStateService worldState = ServiceHost.GetService<WorldStateService>(false, false);

        if (playerSession == null)
        {
            // With no session, the response still succeeds, but playlists holds a single empty
            // string instead of world entries.
            string empty = Json.Serialize(new
            {
                playlists = new[] { "" },
                allow_priv_normal = true,
                allow_priv_custom = true,
                default_fallout_worlds = new { }
            });

            return new HTTPResponsePacket()
            {
                Response = empty
            };
        }

        var servers = new List<object>();

        // Get available matchmaking world nodes for this request.
        foreach (RegisteredNode node in WorldMatchmaking.Available(request.Origin))
        {
            // Create a server entry for each world type that the node supports.
            foreach (WorldTypes type in WorldMatchmaking.Playlists(node.Advertisement.WorldType))
            {
                NodeAdvertisement advert = node.Advertisement;

                servers.Add(new
                {
                    ticket = playerSession.LoginTicket(),
                    address = advert.GameHost,
                    port = advert.UdpPort,
                    is_owner = false,
                    type = (int)type,
                    region = 2,
                    leader_account_id = 1,
                    queue_pos = 0,
                    id = node.WorldId,
                    at_cap = (advert.PlayerCount >= advert.Capacity),
                    player_count = advert.PlayerCount,
                    worlds = 1,
                    forceFind = true,
                    allow_priv_custom = type == WorldTypes.NuclearWinter
                });
            }
        }

        string response = Json.Serialize(new
        {
            allow_priv_normal = true,
            allow_priv_custom = true,
            default_fallout_worlds = new { },
            playlists = servers.ToArray()
        });

        return new HTTPResponsePacket()
        {
            Response = response
        };
    }

    /// <summary>
    /// Produces the pushed matchmake.success message for the normal routes. An exception from
    /// WorldMatchmaking.FindAsync is logged and turned into EmptyFailResponse, so the background
    /// task still has something to push.
    /// </summary>
    public async Task<HTTPResponsePacket> GetMatchmakerFind(MatchFindPacket matchFind, Dictionary<string, string> headers, string origin)
    {
        Logging.Write(LogLevel.Trace, "Match find response creation. {0}", matchFind.ToString());

        string token = headers["x-bps-session"];

        AccountSession playerSession = ServiceHost.GetService<AccountService>().GetSessionByToken(token);

        if (playerSession == null)
        {
            return new HTTPResponsePacket()
            {
                Response = WebRoutingService.EmptyFailResponse
            };
        }

        EnsureSelectedCharacter(playerSession, matchFind.character_id);

        if (playerSession.PlayerSession?.Id != matchFind.character_id)
        {
            return new HTTPResponsePacket(WebRoutingService.EmptyFailResponse);
        }

        WorldMatch match;

        try
        {
            // Casting an int to an enum does not check that it names a defined member, so any
            // value from the packet is passed through.
            match = await WorldMatchmaking.FindAsync(playerSession, (WorldTypes)matchFind.type, matchFind.world_id, origin);
        }
        catch (Exception ex)
        {
            Logging.Write(LogLevel.Critical, "Matchmaking failed: {0}", ex.Message);
            return new HTTPResponsePacket(WebRoutingService.EmptyFailResponse);
        }

        string host = match.World.Advertisement.GameHost;

        // The PSK bytes are sent base64-encoded in headers, with PSK_KEY in msg. region and
        // world_region are fixed at 2, and world_type echoes the requested type.
        string matchmakeFound = Json.Serialize(new
        {
            ack = 1,
            @event = "matchmake.success",
            headers = new
            {
                psk = Convert.ToBase64String(Certification.PSK)
            },
            msg = new
            {
                address = host,
                is_owner = false,
                key = Certification.PSK_KEY,
                port = match.World.Advertisement.UdpPort,
                region = 2,
                request_id = playerSession.RequestId,
                ticket = match.Ticket,
                world_id = match.World.WorldId,
                world_region = 2,
                world_type = matchFind.type,
                allow_priv_custom = false,
            },
        });

        return new HTTPResponsePacket()
        {
            Response = matchmakeFound
        };

    }

    /// <summary>
    /// Same as GetMatchmakerFind, except that it always asks FindAsync for WorldTypes.NuclearWinter
    /// whatever matchFind.type holds. It echoes fill and sends fixed values for world_type, modes,
    /// numregs, pid and tsize.
    /// </summary>
    public async Task<HTTPResponsePacket> GetMatchmakerFindBabylon(MatchFindPacket matchFind, Dictionary<string, string> headers, string origin)
    {
        Logging.Write(LogLevel.Trace, "Match find response creation. {0}", matchFind.type.ToString());

        string token = headers["x-bps-session"];

        AccountSession playerSession = ServiceHost.GetService<AccountService>().GetSessionByToken(token);

        if (playerSession == null)
        {
            return new HTTPResponsePacket()
            {
                Response = WebRoutingService.EmptyFailResponse
            };
        }

        EnsureSelectedCharacter(playerSession, matchFind.character_id);

        if (playerSession.PlayerSession?.Id != matchFind.character_id)
        {
            return new HTTPResponsePacket(WebRoutingService.EmptyFailResponse);
        }

        WorldMatch match;

        try
        {
            match = await WorldMatchmaking.FindAsync(playerSession, WorldTypes.NuclearWinter, matchFind.world_id, origin);
        }
        catch (Exception ex)
        {
            Logging.Write(LogLevel.Critical, "Matchmaking failed: {0}", ex.Message);
            return new HTTPResponsePacket(WebRoutingService.EmptyFailResponse);
        }

        string host = match.World.Advertisement.GameHost;

        string matchmakeFound = Json.Serialize(new
        {
            ack = 1,
            @event = "matchmake.success",
            headers = new
            {
                psk = Convert.ToBase64String(Certification.PSK)
            },
            msg = new
            {
                at_cap = false,
                address = host,
                is_owner = false,
                key = Certification.PSK_KEY,
                port = match.World.Advertisement.UdpPort,
                region = 2,
                request_id = playerSession.RequestId,
                ticket = match.Ticket,
                world_id = match.World.WorldId,
                world_region = 2,
                world_type = 4,
                fill = matchFind.fill,
                modes = 4,
                numregs = 1,
                pid = 0,
                tsize = 0,
                allow_priv_custom = false,
            },
        });

        return new HTTPResponsePacket()
        {
            Response = matchmakeFound
        };
    }

    /// <summary>
    /// Makes the session's selected character match characterId when a record can be found;
    /// otherwise it leaves the session unchanged. Callers decide the outcome by comparing ids
    /// afterwards.
    /// </summary>
    private static void EnsureSelectedCharacter(AccountSession session, int characterId)
    {
        // With characterId 0 or less nothing changes, so the caller's comparison fails unless the
        // current player id already equals that value.
        if (session == null || characterId <= 0 || session.PlayerSession?.Id == characterId)
            return;

        // The save-state lookup returns a tuple and only its first item, the player session, is
        // used. characterId is positive here, so the uint cast keeps its value.
        var playerSession = ServiceHost.GetService<SaveStateService>()
            .GetPlayer(session.AccountInfo.Id, (uint)characterId)
            .Item1;

        if (playerSession == null)
        {
            // The fallback searches the account's players for the same id and wraps the match in a
            // new player session.
            var player = ServiceHost.GetService<AccountService>()
                .GetAccountPlayers(session.AccountInfo.Id)
                .FirstOrDefault(p => (int)p.Id == characterId);

            if (player != null)
                playerSession = new global::Server76.Logic.Data.Models.PlayerSession(player);
        }

        if (playerSession != null)
        {
            // This replaces any character the session held before.
            session.SetPlayerSession(playerSession);
            Logging.Write(LogLevel.Trace, "Matchmaking selected character {0} for account {1}", characterId, session.AccountInfo.Id);
        }
        else
        {
            // On this path the session keeps its previous character, so the caller's id check
            // rejects the request.
            Logging.Write(LogLevel.Critical, "Matchmaking could not select character {0} for account {1} - no save state or DB record found", characterId, session.AccountInfo.Id);
        }
    }
}
