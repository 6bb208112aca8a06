/*
 * Serves the gateway's lobby routes: reading and changing lobby membership, relaying lobby
 * messages and invites, and rebuilding a lobby's state on request. Every route first resolves the
 * caller's session from the x-bps-session header and returns the empty fail response when none
 * matches. Each route rebuilds its member lists from the live team in
 * WorldStateService.TeamManager, mapping each team actor back to its peer session through
 * ActorManager. The session's LobbyId field is the state the routes share: a create sets it, a
 * join or leave changes it, and listing and reconnect read it. Other members learn of changes
 * through push bodies sent with HTTPService.SendPushy.
 */
using System.Net;
using System.Text.Json;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.WebMessages.Routing;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Data.WebMessages.Messages;

/// <summary>
/// Holds the lobby route handlers, which are found through their Route attributes. The instance
/// methods keep no fields, so all state lives in the sessions and the world state services.
/// </summary>
internal class Lobby
{
    /// <summary>
    /// Answers PUT requests whose path has the form lobby/{id}/{action}, such as member or
    /// member-update, with the caller's current team list.
    /// </summary>
    [Route("/gateway/bps/pub/lobby/?", "put")]
    public HTTPResponsePacket HandleLobbyPutAction(HTTPRequestPacket request)
    {
        var sessionToken = request.Headers["x-bps-session"];
        // Keeps the path from "lobby/" onward; for example "/gateway/bps/pub/lobby/42/member"
        // becomes "lobby/42/member". Removing "lobby/" and splitting on '/' then gives ["42",
        // "member"], so index 0 is the id and index 1 the action, in every handler below.
        var endpointString = request.Url.Substring(request.Url.IndexOf("lobby/"));

        Logging.Write(LogLevel.TRACE, "BPS Gateway Lobby Action - " + endpointString.Replace("lobby/", "").Split('/')[1]);

        // Any request without a known session token ends here with the empty fail response, before
        // any lobby state is read or changed.
        var session = ServiceHost.GetService<AccountService>().GetSessionByToken(sessionToken);
        if (session == null)
            return new HTTPResponsePacket
            {
                Response = WebRoutingService.EmptyFailResponse
            };

        var worldStateService = ServiceHost.GetService<WorldStateService>();

        ulong lobbyId;
        List<LobbyTeamMember> teamMembers = new();
        // A session with no lobby gets an empty member list. Otherwise the list is built from the
        // team whose id equals the session's lobby id.
        if (session.LobbyId == 0)
        {
            lobbyId = 0;
            session.LobbyId = lobbyId;
        }
        else
        {
            lobbyId = session.LobbyId;
            // The team indexer takes a uint, so the 64-bit lobby id is narrowed to 32 bits. When
            // no team exists for that id, the null-conditional leaves the list empty instead of
            // throwing.
            var activeActorsInTheLobby = worldStateService.TeamManager[(uint)lobbyId]?.GetTeamMembers();
            if (activeActorsInTheLobby != null)
            {
                foreach (var activeActor in activeActorsInTheLobby)
                {
                    // Team members are actors, so each is mapped back to its owning session by
                    // entity id. Actors with no peer or no account info are skipped, and every
                    // listed member gets state 1.
                    if (worldStateService.ActorManager.TryGetPeer(activeActor.EntityId, out var peer))
                    {
                        if (peer?.AccountInfo != null)
                        {
                            teamMembers.Add(new LobbyTeamMember()
                            {
                                data = new(),
                                id = peer.AccountInfo.Id,
                                state = 1,
                                username = peer.AccountInfo.Username
                            });
                        }
                    }
                }
            }
        }

        var response = "";
        // Only "member" and "member-update" produce a body, and both give the same {"teamMembers":
        // [...]} shape. Any other action, or an id segment that is not a number, leaves the
        // response as an empty string.
        switch (endpointString.Replace("lobby/", "").Split('/')[1])
        {
            case "member":
                if (ulong.TryParse(endpointString.Replace("lobby/", "").Split('/')[0], out ulong activeActorAccountId))
                {
                    Logging.Write(LogLevel.DEBUG, "Lobby - Do something with lobby action {0}",
                        endpointString.Replace("lobby/", "").Split('/')[1]);
                    response = Json.Serialize(new { teamMembers });
                }

                break;
            case "member-update":
                if (ulong.TryParse(endpointString.Replace("lobby/", "").Split('/')[0], out ulong activeActorAccountId1))
                {
                    Logging.Write(LogLevel.DEBUG, "Lobby - Do something with lobby action {0}",
                        endpointString.Replace("lobby/", "").Split('/')[1]);
                    response = Json.Serialize(new { teamMembers });
                }

                break;
        }

        return new HTTPResponsePacket
        {
            Response = response
        };
    }

    /// <summary>
    /// Handles POST actions on lobby/{id}/{action}: leave, join, invite, message and member-update.
    /// Unknown actions get the empty ok response.
    /// </summary>
    [Route("/gateway/bps/pub/lobby/?", "post")]
    public HTTPResponsePacket HandleLobbyAction(HTTPRequestPacket request)
    {
        var sessionToken = request.Headers["x-bps-session"];
        var endpointString = request.Url.Substring(request.Url.IndexOf("lobby/"));

        Logging.Write(LogLevel.TRACE, "BPS Gateway Lobby Action - " + endpointString.Replace("lobby/", "").Split('/')[1]);

        // Looks the token up again from the header, with the same result as the sessionToken read
        // above.
        var session = ServiceHost.GetService<AccountService>()
            .GetSessionByToken(request.Headers["x-bps-session"]);
        if (session == null)
            return new HTTPResponsePacket
            {
                Response = WebRoutingService.EmptyFailResponse
            };

        // Looks up the lobby service, which the cases below do not use; the message case fetches
        // it again inside RelayLobbyMessage.
        var teamService = ServiceHost.GetService<LobbyService>();
        var worldStateService = ServiceHost.GetService<WorldStateService>();

        var response = "";
        // Every action needs a numeric first segment. When the id does not parse, no case runs and
        // the reply is an empty string.
        if (ulong.TryParse(endpointString.Replace("lobby/", "").Split('/')[0], out var lobbyId))
        {
            switch (endpointString.Replace("lobby/", "").Split('/')[1])
            {
                case "leave":
                    // Notify the other members before leaving the lobby
                    Logging.Write(LogLevel.TRACE, "Lobby - Account {0} has left LobbyId {1}",
                        session.AccountInfo.Id, session.LobbyId);
                    NotifyMemberLeft(lobbyId, session);
                    // The lobby id is cleared only after NotifyMemberLeft has built its member
                    // list from the id in the URL, not from the session.
                    session.SetLobby(0);
                    response = WebRoutingService.EmptyOkResponse;
                    break;
                case "join":
                    // The session takes the lobby id from the URL; no team is joined here. The
                    // HTTP reply stays empty, and the confirmation reaches the caller only as the
                    // lobby.join-confirm push below.
                    session.SetLobby(lobbyId);
                    Logging.Write(LogLevel.TRACE, "Lobby - Account {0} has joined LobbyId {1}",
                        session.AccountInfo.Id, session.LobbyId);
                    var body2 ="";
                    // Like every push body in this file, it carries ack 1 and the base64 text of
                    // Certification.PSK in its headers. The lobby id comes from the session value
                    // set just above.
                    body2 = Json.Serialize(new
                    {
                        headers = new
                        {
                            psk = Convert.ToBase64String(Certification.PSK)
                        },
                        ack = 1,
                        @event = "lobby.join-confirm",
                        msg = new
                        {
                            sender = session.AccountInfo.Id,
                            member_id = 1,
                            lobby = new
                            {
                                id = session.LobbyId,
                                leader_id = 1,
                                members = new { },
                                data = new { }
                            },
                            member = new
                            {
                                data = new { },
                                username = "1",
                                state = 1,
                                id = 1
                            },
                            data = new { }
                        }
                    });
                    // The session's UDP endpoint is cast to IPEndPoint, and only its address
                    // string is passed on with the session's socket.
                    var _endpoint = (IPEndPoint)session.UDPEndPoint;
                    ServiceHost.GetService<HTTPService>().SendPushy(session.BethesdaSocket, body2, session, _endpoint.Address.ToString());
                    break;
                case "invite":

                    // The caller is told {"invited": 1} right away; the pushes below do not change
                    // this reply.
                    response = Json.Serialize(new
                    {
                        invited = 1
                    });
                    
                    // The request body is read as a LobbyInviteRequest, and only the first entry
                    // of account_ids is used, as the invited account id in both pushes below.
                    var gatewayLobbyInvite = Json.Deserialize<LobbyInviteRequest>(request.Body);
                    var body = Json.Serialize(new
                    {
                        headers = new
                        {
                            psk = Convert.ToBase64String(Certification.PSK)
                        },
                        ack = 1,
                        @event = "lobby.invite",
                        msg = new
                        {
                            sender = session.AccountInfo.Id,
                            member_id = 1,
                            lobby = new
                            {
                                id = session.LobbyId,
                                leader_id = 1,
                                members = new { },
                                data = new { }
                            },
                            member = new
                            {
                                data = new { },
                                username = "1",
                                state = 1,
                                id = 1
                            },
                            request = new
                            {
                                id = 1,
                                account_id = (uint)gatewayLobbyInvite.account_ids[0],
                                data = new { }
                            },
                            data = new { }
                        }
                    });
                        // This lobby.join-request-v2 body matches the invite body except for its
                        // event name, and it goes to the inviting session, not to the invitee.
                        var body3 = Json.Serialize(new
                        {
                            headers = new
                            {
                                psk = Convert.ToBase64String(Certification.PSK)
                            },
                            ack = 1,
                            @event = "lobby.join-request-v2",
                            msg = new
                            {
                                sender = session.AccountInfo.Id,
                                member_id = 1,
                                lobby = new
                                {
                                    id = session.LobbyId,
                                    leader_id = 1,
                                    members = new { },
                                    data = new { }
                                },
                                member = new
                                {
                                    data = new { },
                                    username = "1",
                                    state = 1,
                                    id = 1
                                },
                                request = new
                                {
                                    id = 1,
                                    account_id = (uint)gatewayLobbyInvite.account_ids[0],
                                    data = new { }
                                },
                                data = new { }
                            }
                        });
                    
                    // The invitee gets the lobby.invite push only when a session exists for that
                    // account id. The lobby.join-request-v2 push to the caller is sent either way.
                    var account = ServiceHost.GetService<AccountService>().GetSessionById((uint)gatewayLobbyInvite.account_ids[0]);
                    var _endpoint1 = (IPEndPoint)account?.UDPEndPoint;
                    var _endpoint2 = (IPEndPoint)session.UDPEndPoint;
                    if (account != null)
                        ServiceHost.GetService<HTTPService>().SendPushy(account.BethesdaSocket, body, account, _endpoint1.Address.ToString());
                    ServiceHost.GetService<HTTPService>().SendPushy(session.BethesdaSocket, body3, session, _endpoint2.Address.ToString());
                    

                    break;
                case "message":
                    // The relay runs before the reply is built, so its pushes go out even though
                    // the reply does not depend on them.
                    RelayLobbyMessage(session, request.Body);
                    // The reply describes a lobby in which the caller is both the leader and the
                    // only member, listed with state 0, whatever the real team holds.
                    response = Json.Serialize(new
                    {
                        data = new { },
                        lobby = new
                        {
                            id = session.LobbyId,
                            leader_id = session.AccountInfo.Id,
                            invited = new { },
                            members = new[]
                            {
                                new
                                {
                                    data = new { },
                                    username = session.AccountInfo.DisplayName,
                                    state = 0,
                                    id = session.AccountInfo.Id
                                }
                            },
                            numinvited = 0,
                            data = new { }
                        }
                    });
                    break;
                // Unlike the PUT route, this case reads the lobby id from the session and ignores
                // the id in the URL. It builds the same team list and reply shape.
                case "member-update":
                {
                    var lId = session.LobbyId;
                    var teamMembers = new List<LobbyTeamMember>();
                    var activeActorsInTheLobby = worldStateService.TeamManager[(uint)lId]?.GetTeamMembers();
                    if (activeActorsInTheLobby != null)
                    {
                        foreach (var activeActor in activeActorsInTheLobby)
                        {
                            if (worldStateService.ActorManager.TryGetPeer(activeActor.EntityId, out var peer))
                            {
                                if (peer?.AccountInfo != null)
                                {
                                    teamMembers.Add(new LobbyTeamMember()
                                    {
                                        data = new(),
                                        id = peer.AccountInfo.Id,
                                        state = 1,
                                        username = peer.AccountInfo.Username
                                    });
                                }
                            }
                        }
                    }

                    response = Json.Serialize(new { teamMembers });

                    break;
                }
                // Unknown actions are logged at debug level and answered with the empty ok
                // response, so the client still gets a success.
                default:
                    Logging.Write(LogLevel.DEBUG, "Lobby - No idea how to handle action {0}",
                        endpointString.Replace("lobby/", "").Split('/')[1]);

                    response = WebRoutingService.EmptyOkResponse;
                    
                    break;
            }
        }

        return new HTTPResponsePacket
        {
            Response = response
        };
    }

    /// <summary>
    /// Delivers a lobby message to each listed invitee that is connected and
    /// has not blocked the sender. Messages of type 6 go out as "lobby.invite",
    /// all others as "lobby.message".
    /// </summary>
    private static void RelayLobbyMessage(AccountSession sender, string body)
    {
        // These values are filled inside the try so they outlive the JsonDocument. They start
        // empty, and messageType starts at -1 so that a missing or non-integer MessageType is
        // relayed as an ordinary message.
        JsonElement messageObject = default;
        JsonElement? inviteData = null;
        var invitees = new List<ulong>();
        var messageType = -1;
        try
        {
            // A null body becomes an empty string, which the parser rejects with a JsonException.
            // Such a body, like any malformed one, is logged by the catch below and nothing is
            // relayed.
            using var document = JsonDocument.Parse(body ?? "");
            // A body without a top-level "message" property ends the relay silently, with no log
            // entry and no push.
            if (!document.RootElement.TryGetProperty("message", out var messageElement)) return;
            // The element is cloned because elements of a JsonDocument become unusable once the
            // document is disposed at the end of this using scope.
            messageObject = messageElement.Clone();
            if (messageElement.TryGetProperty("InviteData", out var inviteDataElement) &&
                inviteDataElement.ValueKind == JsonValueKind.Object)
                inviteData = inviteDataElement.Clone();
            if (messageElement.TryGetProperty("MessageType", out var messageTypeElement) &&
                messageTypeElement.TryGetInt32(out var mt))
                messageType = mt;
            // Only array entries that read as unsigned 64-bit numbers become invitees. Strings,
            // negative numbers and fractions are dropped, and an empty or missing array means
            // nothing is sent.
            if (messageElement.TryGetProperty("Invitees", out var inviteesElement) &&
                inviteesElement.ValueKind == JsonValueKind.Array)
                foreach (var invitee in inviteesElement.EnumerateArray())
                    if (invitee.TryGetUInt64(out var accountId))
                        invitees.Add(accountId);
        }
        catch (JsonException e)
        {
            Logging.Write(LogLevel.DEBUG, "Lobby message from account {0}: unreadable body ({1})",
                sender.AccountInfo.Id, e.Message);
            return;
        }

        // The emote is addressed to the sender's own actor, not to the invitee
        if (messageType == 6 && invitees.Count > 0)
            ServiceHost.GetService<WorldStateService>()
                ?.PlayEmote(sender.ActiveActor, 37033, 0, false);

        // Each invitee is handled on its own: a miss or a block skips only that invitee, and the
        // loop goes on.
        var lobbyService = ServiceHost.GetService<LobbyService>();
        foreach (var invitee in invitees)
        {
            var other = lobbyService.FindSessionByGameAccountId(invitee);
            // An invitee with no session, or whose session has no socket, is logged with its id as
            // 16 hex digits and skipped.
            if (other?.BethesdaSocket == null)
            {
                Logging.Write(LogLevel.TRACE,
                    "Lobby message from account {0}: invitee {1:X16} is not connected",
                    sender.AccountInfo.Id, invitee);
                continue;
            }

            // The invitee's block list is checked against the sender, so a recipient who blocked
            // the sender never receives the push.
            if (BlockList.IsBlocked(other.AccountInfo.MasterUidAndBuid, sender.AccountInfo.MasterUidAndBuid))
            {
                Logging.Write(LogLevel.TRACE,
                    "Lobby message from account {0} dropped: account {1} has blocked them",
                    sender.AccountInfo.Id, other.AccountInfo.Id);
                continue;
            }

            // The lobby snapshot names the sender as leader and only member with state 1. It is
            // rebuilt for each recipient but holds the same values every time.
            var lobby = new
            {
                id = sender.LobbyId,
                leader_id = sender.AccountInfo.Id,
                members = new[]
                {
                    new
                    {
                        id = sender.AccountInfo.Id,
                        username = sender.AccountInfo.DisplayName,
                        state = 1,
                        data = new { }
                    }
                },
                invited = new { },
                numinvited = 0,
                data = new { }
            };

            string formattedString;
            // Type 6 is relayed as lobby.invite and carries the InviteData object when one was
            // present, otherwise the whole message object. Every other type goes out as
            // lobby.message.
            if (messageType == 6)
            {
                formattedString = Json.Serialize(new
                {
                    headers = new { psk = Convert.ToBase64String(Certification.PSK) },
                    ack = 1,
                    @event = "lobby.invite",
                    msg = new
                    {
                        lobby,
                        sender = sender.AccountInfo.Id,
                        data = inviteData ?? messageObject
                    }
                });
            }
            else
            {
                // Here the message object is placed as its raw JSON text, so recipients get it as
                // a string rather than as a nested object.
                formattedString = Json.Serialize(new
                {
                    headers = new { psk = Convert.ToBase64String(Certification.PSK) },
                    ack = 1,
                    @event = "lobby.message",
                    msg = new
                    {
                        lobby,
                        sender = sender.AccountInfo.Id,
                        msg = messageObject.GetRawText()
                    }
                });
            }

            // A "as" cast is used here, so a missing endpoint gives a null address instead of an
            // exception.
            var endpoint = other.UDPEndPoint as IPEndPoint;
            ServiceHost.GetService<HTTPService>()
                .SendPushy(other.BethesdaSocket, formattedString, other, endpoint?.Address.ToString());
            Logging.Write(LogLevel.TRACE,
                "Lobby {0} from account {1} (lobby {2}) sent to account {3}",
                messageType == 6 ? "invite" : "message",
                sender.AccountInfo.Id, sender.LobbyId, other.AccountInfo.Id);
        }
    }


    /// <summary>
    /// Rebuilds the caller's lobby for reconnect: its id, leader and current members. A session
    /// with no lobby gets id 0, leader 0 and no members.
    /// </summary>
    [Route("/gateway/bps/pub/v3/lobby/reconnect", "post")]
    public HTTPResponsePacket GenerateLobbyReconnectResponse(HTTPRequestPacket request)
    {
        Logging.Write(LogLevel.TRACE, "BPS Reconnect Lobby request");
        
        var session = ServiceHost.GetService<AccountService>()
            .GetSessionByToken(request.Headers["x-bps-session"]);
        if (session == null)
            return new HTTPResponsePacket
            {
                Response = WebRoutingService.EmptyFailResponse
            };

        var worldStateService = ServiceHost.GetService<WorldStateService>();
        
        ulong lobbyId;
        List<LobbyTeamMember> teamMembers = new();
        // The leader stays 0 unless one of the listed members owns the team's leader actor.
        uint leaderAccountId = 0;
        if (session.LobbyId == 0)
        {
            lobbyId = 0;
            leaderAccountId = 0;
            session.LobbyId = lobbyId;
        }
        else
        {
            lobbyId = session.LobbyId;
            var team = worldStateService.TeamManager[(uint)lobbyId];
            var activeActorsInTheLobby = team?.GetTeamMembers();
            // The team leader is known only as an entity id, or 0 when there is no team. It is
            // turned into an account id in the loop below.
            var leaderEntityId = team?.GetTeamLeader() ?? 0;
            if (activeActorsInTheLobby != null)
            {
                foreach (var activeActor in activeActorsInTheLobby)
                {
                    if (worldStateService.ActorManager.TryGetPeer(activeActor.EntityId, out var peer))
                    {
                        if (peer?.AccountInfo != null)
                        {
                            teamMembers.Add(new LobbyTeamMember()
                            {
                                data = new(),
                                id = peer.AccountInfo.Id,
                                state = 1,
                                username = peer.AccountInfo.Username
                            });
                            // For example, if the team's leader entity is 500 and a peer's active
                            // actor has entity id 500, that peer's account id becomes leader_id. A
                            // peer without an active actor can never be leader.
                            if (peer.ActiveActor != null && leaderEntityId == peer.ActiveActor.EntityId)
                                leaderAccountId = peer.AccountInfo.Id;
                        }
                    }
                }
            }
        }

        // The reply holds only the lobby object, with no data wrapper, and fixed empty invite
        // fields.
        var formattedString = Json.Serialize(new
        {
            lobby = new
            {
                id = lobbyId,
                leader_id = leaderAccountId,
                invited = new { },
                members = teamMembers,
                numinvited = 0,
                data = new { }
            }
        });
            
        return new HTTPResponsePacket
        {
            Response = formattedString
        };
    }

    /// <summary>
    /// Creates, joins or lists a lobby. A session already in a lobby gets that lobby listed. A
    /// session without one either joins the lobby_id given in the body or, when it is 0, gets a new
    /// lobby with itself as leader.
    /// </summary>
    [Route("/gateway/bps/pub/v2/lobby", "post")]
    public HTTPResponsePacket LobbyResponse(HTTPRequestPacket request)
    {
        Logging.Write(LogLevel.TRACE, "BPS Lobby request");
        
        var session = ServiceHost.GetService<AccountService>()
            .GetSessionByToken(request.Headers["x-bps-session"]);
        if (session == null)
            return new HTTPResponsePacket
            {
                Response = WebRoutingService.EmptyFailResponse
            };

        var worldStateService = ServiceHost.GetService<WorldStateService>();
        
        ulong lobbyId;
        List<LobbyTeamMember> teamMembers = new();
        uint leaderAccountId = 0;
        // The request body is read only in this branch, so a session that already has a lobby
        // cannot move to another one through this route.
        if (session.LobbyId == 0)
        {
            var lobbyRequest = Json.Deserialize<LobbyJoinRequest>(request.Body);
            if (lobbyRequest.lobby_id != 0)
            {
                // When no team exists for the requested id, none of the joining steps below run:
                // the session keeps LobbyId 0, and the reply names the requested id with no
                // members and leader 0.
                lobbyId = (ulong)lobbyRequest.lobby_id;
                var team = worldStateService.TeamManager[(uint)lobbyId];
                var activeActorsInTheLobby = team?.GetTeamMembers();
                var leaderEntityId = team?.GetTeamLeader() ?? 0;
                if (activeActorsInTheLobby != null)
                {
                    // Existing members are collected before the joiner is added, so the join
                    // notice goes only to players who were already in the team.
                    var players = new List<AccountSession>();
                    foreach (var activeActor in activeActorsInTheLobby)
                    {
                        if (worldStateService.ActorManager.TryGetPeer(activeActor.EntityId, out var peer))
                        {
                            if (peer?.AccountInfo != null)
                            {
                                players.Add(peer);
                                teamMembers.Add(new LobbyTeamMember()
                                {
                                    data = new(),
                                    id = peer.AccountInfo.Id,
                                    state = 1,
                                    username = peer.AccountInfo.Username
                                });
                                if (peer.ActiveActor != null && leaderEntityId == peer.ActiveActor.EntityId)
                                    leaderAccountId = peer.AccountInfo.Id;
                            }
                        }
                    }
                    
                    // The joiner is listed last in the reply, after the members already present.
                    var joiner = new LobbyTeamMember()
                    {
                        data = new(),
                        id = session.AccountInfo.Id,
                        state = 1,
                        username = session.AccountInfo.Username
                    };
                    teamMembers.Add(joiner);
                    
                    // The caller's active actor joins the team before the session's LobbyId is set
                    // and before the others are told, so later listings already include the new
                    // member.
                    worldStateService.TeamManager.JoinTeam(lobbyId, session.ActiveActor.EntityId);
                    session.LobbyId = lobbyId;
                    
                    // Sent last, once the team and the session both record the join.
                    NotifyMemberJoined(lobbyId, joiner, players);
                }
            }
            else
            {
                // A fresh id comes from the TEAM pool, and the caller is recorded as leader and
                // only member. TeamManager is not called in this branch, so no team record is
                // created here.
                lobbyId = worldStateService.PoolService.GetFreeID(PoolTypes.TEAM);
                leaderAccountId = session.AccountInfo.Id;
                session.LobbyId = lobbyId;
                teamMembers.Add(new LobbyTeamMember()
                {
                    data = new(),
                    id = session.AccountInfo.Id,
                    state = 1,
                    username = session.AccountInfo.Username
                });
            }
        }
        else
        {
            // The same listing as the reconnect route, with the request body ignored.
            lobbyId = session.LobbyId;
            var team = worldStateService.TeamManager[(uint)lobbyId];
            var activeActorsInTheLobby = team?.GetTeamMembers();
            var leaderEntityId = team?.GetTeamLeader() ?? 0;
            if (activeActorsInTheLobby != null)
            {
                foreach (var activeActor in activeActorsInTheLobby)
                {
                    if (worldStateService.ActorManager.TryGetPeer(activeActor.EntityId, out var peer))
                    {
                        if (peer?.AccountInfo != null)
                        {
                            teamMembers.Add(new LobbyTeamMember()
                            {
                                data = new(),
                                id = peer.AccountInfo.Id,
                                state = 1,
                                username = peer.AccountInfo.Username
                            });
                            if (peer.ActiveActor != null && leaderEntityId == peer.ActiveActor.EntityId)
                                leaderAccountId = peer.AccountInfo.Id;
                        }
                    }
                }
            }
        }

        // Unlike the reconnect reply, this one wraps the lobby with an empty data object at the
        // top level.
        var formattedString = Json.Serialize(new
        {
            data = new { },
            lobby = new
            {
                id = lobbyId,
                leader_id = leaderAccountId,
                invited = new { },
                members = teamMembers,
                numinvited = 0,
                data = new { }
            }
        });
        return new HTTPResponsePacket
        {
            Response = formattedString
        };
    }
    
    /// <summary>
    /// Tells each member already in the team that a player joined.
    /// </summary>
    private static void NotifyMemberJoined(ulong lobbyId, LobbyTeamMember joiner, IEnumerable<AccountSession> existing)
    {
        // The body is built once and reused for every recipient. It carries the lobby id and the
        // joiner's full member entry.
        var body = Json.Serialize(new
        {
            headers = new { psk = Convert.ToBase64String(Certification.PSK) },
            ack = 1,
            @event = "lobby.member-join",
            msg = new
            {
                lobby = new { id = lobbyId },
                member = joiner
            }
        });

        foreach (var member in existing)
        {
            // Members without a socket are skipped, as is any entry whose account id equals the
            // joiner's, so the joiner is never told about their own join.
            if (member?.BethesdaSocket == null || member.AccountInfo.Id == (ulong)joiner.id) continue;
            var endpoint = member.UDPEndPoint as IPEndPoint;
            ServiceHost.GetService<HTTPService>().SendPushy(member.BethesdaSocket, body, member, endpoint?.Address.ToString());
            Logging.Write(LogLevel.TRACE, "Lobby {0}: told account {1} that account {2} joined",
                lobbyId, member.AccountInfo.Id, joiner.id);
        }
    }

    /// <summary>
    /// Tells the remaining members that a player left.
    /// </summary>
    private static void NotifyMemberLeft(ulong lobbyId, AccountSession leaver)
    {
        // The member list is read from the live team at call time, which is why the leave case
        // calls this before clearing the session's lobby id.
        var worldStateService = ServiceHost.GetService<WorldStateService>();
        var members = worldStateService?.TeamManager[(uint)lobbyId]?.GetTeamMembers();
        // Nothing is sent when the team does not exist or when the leaver has no account info.
        if (members == null || leaver?.AccountInfo == null) return;

        var body = Json.Serialize(new
        {
            headers = new { psk = Convert.ToBase64String(Certification.PSK) },
            ack = 1,
            @event = "lobby.member-leave",
            msg = new
            {
                lobby = new { id = lobbyId },
                member_id = leaver.AccountInfo.Id,
                reason = 0
            }
        });
        // Each team actor is mapped back to its session by entity id. Actors with no session, no
        // socket or no account info are skipped, and so is the leaver's own session.
        foreach (var teamMember in members)
        {
            if (!worldStateService.ActorManager.TryGetPeer(teamMember.EntityId, out var member)) continue;
            if (member?.BethesdaSocket == null || member.AccountInfo == null || member.AccountInfo.Id == leaver.AccountInfo.Id) continue;
            var endpoint = member.UDPEndPoint as IPEndPoint;
            ServiceHost.GetService<HTTPService>().SendPushy(member.BethesdaSocket, body, member, endpoint?.Address.ToString());
            Logging.Write(LogLevel.TRACE, "Lobby {0}: told account {1} that account {2} left",
                lobbyId, member.AccountInfo.Id, leaver.AccountInfo.Id);
        }
    }
    
    /// <summary>
    /// One member entry in lobby replies and notices. It is serialized with these lower-case names,
    /// and data defaults to an empty list.
    /// </summary>
    public class LobbyTeamMember
    {
        public string username { get; set; }
        public long state { get; set; }
        public long id { get; set; }
        public List<object> data { get; set; } = new();
    }
    /// <summary>
    /// Shape of an invite request body. The invite case reads only account_ids, and only its first
    /// entry.
    /// </summary>
    public class LobbyInviteRequest
    {
        public LobbyJoinRequest data { get; set; }
        public List<long> account_ids { get; set; } = new();
    }
    /// <summary>
    /// Sender details of a join request. Of its properties, only lobby_id is read in this file,
    /// where 0 means a new lobby should be created.
    /// </summary>
    public class LobbyJoinRequest
    {
        public uint SenderId { get; set; }
        public string SenderName { get; set; }
        public uint SenderRegion { get; set; }
        public uint SenderWorldId { get; set; }
        public uint SenderWorldRegion { get; set; }
        public long lobby_id { get; set; }
    }
}
