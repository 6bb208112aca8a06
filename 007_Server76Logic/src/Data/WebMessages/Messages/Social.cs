/*
 * Serves the social and friends HTTP routes: the friend list, friend requests, blocking,
 * unfriending, profile and status lookups, and acknowledgements for friend messages. All social
 * state lives in JSON files under the server data path at World/{buid}/FriendList/friendlist.json
 * and World/{buid}/FriendRequests/Received|Sent/{otherBuid}.json, with blocks kept through
 * BlockList. Most handlers resolve the caller's session from a token header, resolve target
 * accounts by buid, update the files of both accounts, and then push the change to live sessions
 * through PresenceBroadcaster. Almost every social v3 reply is wrapped as {code: 16000, response:
 * ...}.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Models;
using Server76.Logic.Data.WebMessages.Routing;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Data.WebMessages.Messages
{
    /// <summary>
    /// Route handlers are instance methods marked with Route attributes. The class has no fields,
    /// so every call reads and writes the on-disk files again and shares no in-memory state between
    /// requests.
    /// </summary>
    class Social
    {
        /// <summary>
        /// Serves the caller's friend list. When the URL carries further segments after
        /// /social/v3/friends, it dispatches on the first segment and returns that handler's body
        /// instead.
        /// </summary>
        [Route("/social/v3/friends/?", "get")]
        public HTTPResponsePacket GetFriendsList(HTTPRequestPacket request)
        {

            // Lowercases the URL, removes the route prefix and splits the rest on '/', dropping
            // empty parts. For example, "/social/v3/friends/requests/sent" becomes ["requests",
            // "sent"], while the bare "/social/v3/friends/" becomes an empty array and falls
            // through to the friend-list path.
            var SubRequests = request.Url.ToLower().Replace("/social/v3/friends", "").Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Any leftover segment selects the sub-request branch, and that branch always returns
            // before the friend list is built.
            if (SubRequests.Any())
            {
                Logging.Write(LogLevel.Trace, "FriendList uri parameters: {0}", new object[] { string.Join("/", SubRequests) });

                // Stays empty for an unknown first segment, or for "requests/x" where x is not
                // "sent". The reply body is then an empty string, not a JSON envelope.
                string? response = "";

                switch (SubRequests[0])
                {
                    case "search":
                        // Delegates to SearchForFriend, which reads its term from
                        // request.Parameters["search_term"], not from the path segments.
                        response = SearchForFriend(request).Response;
                        break;
                    case "block":
                        {
                            var blockedSession = GetSession(request);
                            var blockedAccount = blockedSession?.AccountInfo;
                            // With no session or no account info the list is empty, so the reply
                            // carries an empty blocked array instead of failing.
                            var blocked = blockedAccount == null ? new List<BlockedAccount>() : BlockList.Read(blockedAccount.MasterUidAndBuid);
                            // Each stored block entry is expanded into the client's profile shape.
                            // The buid doubles as service_account_id, and the platform fields are
                            // fixed to "bnet".
                            response = Json.Serialize(new
                            {
                                code = 16000,
                                response = new
                                {
                                    blocked = blocked.Select(b => new { buid = b.buid, username = b.username, country = "", service_account_id = b.buid, avatar = "", platform = "bnet", service_platform = "bnet", authentications = new { } })
                                }
                            });
                            break;
                        }
                    case "messages":
                        // No message store exists, so the message inbox is always empty.
                        response = Json.Serialize(new
                        {
                            code = 16000,
                            response = new
                            {
                                friend_messages = Array.Empty<object>()
                            }
                        });
                        break;
                    case "refresh":
                        response = RefreshFirstPartyFriends(request).Response;
                        break;
                    case "requests":
                        // A bare "requests" returns the caller's received requests.
                        // "requests/sent" returns the requests the caller sent.
                        switch (SubRequests.Length)
                        {
                            case > 1:
                                if (SubRequests[1] == "sent")
                                {
                                    response = SentFriendRequests(request).Response;
                                }
                                break;
                            default:
                                response = RequestFriend(request).Response;
                                break;
                        }
                        break;
                    default:
                        // An unrecognised segment is only logged, and the empty response set above
                        // is still returned.
                        Logging.Write(LogLevel.Debug, "Unknown social parameter");
                        break;
                }
                return new HTTPResponsePacket(response);
            }

            // Default path: builds the full friend list with live presence for each stored friend.
            Logging.Write(LogLevel.Debug, "Get Friend list request");
            var accountService = ServiceHost.GetService<AccountService>();
            var worldStateService = ServiceHost.GetService<WorldStateService>();
            var session = accountService.GetSessionByToken(request.Headers["X-Session-Token"]);
            // ReadFriendList resolves the session on its own and falls back to the x-bps-session
            // header, so it can find a list even when the session lookup on the line above does
            // not.
            List<FriendData> friends = ReadFriendList(request);

            List<FriendData> updatedFriendList = new List<FriendData>();
            // Holds the buid strings of accounts the caller has blocked. These are matched against
            // each friend's MasterUidAndBuid.ToString(), so the two sides must use the same GUID
            // string format.
            var localBlocked = session?.AccountInfo == null
                ? new HashSet<string>()
                : BlockList.Read(session.AccountInfo.MasterUidAndBuid)
                    .Select(b => b.buid).ToHashSet();
            // An exception partway through the loop ends it. The error is logged, and the friends
            // converted so far are still serialized and returned.
            try
            {
                foreach (FriendData friend in friends)
                {
                    var buid = friend.buid;
                    // The stored buid is resolved again so that the username and buid reflect the
                    // current account data, not what was saved in friendlist.json.
                    var friendData = accountService.GetAccountDataByGUID(buid);
                    // Friends whose account no longer resolves are dropped silently, so
                    // total_count can be lower than the number of stored entries.
                    if (friendData == null) continue;
                    var status = "offline";
                    var statusInfo = new List<UserStatusInfo>();
                    // A friend with no session keeps status "offline" and an empty status_info
                    // list.
                    var friendsession = accountService.GetSessionByBuid(friendData.MasterUidAndBuid);
                    // Presence published by the friend's own host.
                    if (friendsession != null && PresenceBroadcaster.EffectiveStatus(friendsession) != "offline")
                    {
                        // Status comes from PresenceBroadcaster.EffectiveStatus, not from the
                        // stored presence, which AddFriendToList always writes as offline.
                        status = PresenceBroadcaster.EffectiveStatus(friendsession);
                        var customData = new List<CustomData>();
                        // custom_data is filled only when the friend's session has published
                        // presence. Otherwise an online friend is sent with an empty custom_data
                        // list.
                        if (friendsession.Presence != null)
                        {
                            // Mostly copies the friend's published presence. CurrentWorldRegion is
                            // filled from the same CurrentRegionId, while the environment, access
                            // type and platform account id are fixed values.
                            customData.Add(new CustomData
                            {
                                AvatarFormID = friendsession.AvatarId,
                                CurrentLobbyId = (long)friendsession.LobbyId,
                                CurrentRegionId = friendsession.Presence.customData.CurrentRegionId,
                                CurrentWorldAccessType = 1,
                                CurrentWorldId = friendsession.Presence.customData.CurrentWorldId,
                                CurrentWorldRegion = friendsession.Presence.customData.CurrentRegionId,
                                CurrentWorldType = friendsession.Presence.customData.CurrentWorldType,
                                EnvironmentId = "prodpc01",
                                IsInCharGen = friendsession.Presence.customData.IsInCharGen,
                                IsInQuickPlay = friendsession.Presence.customData.IsInQuickPlay,
                                IsPrivateWorldOwner = friendsession.Presence.customData.IsPrivateWorldOwner,
                                PlatformAccountId = "",
                                SelectedCharacterId = friendsession.Presence.customData.SelectedCharacterId
                            });
                        }
                        
                        string? offlineStatus = null;
                        if (status == "offline")
                        {
                            offlineStatus = ":{\"seconds\":0,\"timestamp\":\"2023-04-15T20:39:10Z\",\"text\":\"offline for 1 hour(s)\"}";
                        }

                        // An online friend always gets one status entry marked player_status
                        // "online" and joinable, whatever EffectiveStatus returned.
                        statusInfo.Add(
                            new UserStatusInfo
                            {
                                last_activity_timestamp = DateTime.UtcNow,
                                product_id = "Project76",
                                extended_game_status = Array.Empty<object>(),
                                main_game_status = "",
                                joinable_status = new()
                                {
                                    joinable = true,
                                    connection_data = null
                                },
                                player_status = "online",
                                platform = "BNET",
                                custom_data = customData,
                                offline_status = offlineStatus,
                                idle_status = null
                            }
                        );
                    }
                    
                    // Each output entry is rebuilt from account data. friends_since is the time of
                    // this request, not the stored date, and blocked comes from the block list,
                    // not from the stored flag.
                    updatedFriendList.Add(new()
                    {
                        username = friendData.Username,
                        presence = new UserPresence()
                        {
                            first_party_status = status,
                            status = status,
                            status_info = statusInfo
                        },


                        service_account_id = friendData.MasterUidAndBuid.ToString(),

                        friendship_type = "bnet",
                        buid = friendData.MasterUidAndBuid.ToString(),
                        friends_since = DateTime.UtcNow,
                        blocked = localBlocked.Contains(friendData.MasterUidAndBuid.ToString()),

                        game_account_id = null,


                    });


                }

            }
            catch (Exception ex)
            {
                // The error is logged and the method goes on, so the client receives a partial
                // list instead of an error.
                Logging.Write(LogLevel.Error, "Error creating friends list {0}", new object[] { ex.ToString() });
            }




            // total_count is computed from the list that is actually emitted, after skipped and
            // failed entries.
            var friendListJson = Json.Serialize(new
            {
                code = 16000,
                response = new
                {
                    friend_list = updatedFriendList,
                    total_count = updatedFriendList.Count
                }
            });

            return new HTTPResponsePacket
            {
                Response = friendListJson
            };
        }
        /// <summary>
        /// Builds a friend entry describing the session's own account: always online, not joinable,
        /// with no custom data. It reads session.AccountInfo directly, so the caller must supply a
        /// session whose account info is set.
        /// </summary>
        private FriendData LocalPlayerFriendData(AccountSession session)
        {
            string? offlineStatus = null;
            string status = "online";

            var statusInfo = new List<UserStatusInfo>
            {
                new ()
                {
                    product_id = "Project76",
                    last_activity_timestamp = DateTime.UtcNow,
                    player_status = status,
                    platform = "BNET",
                    extended_game_status = Array.Empty<object>(),
                    main_game_status = "",
                    joinable_status = new()
                    {
                        joinable = false,
                        connection_data = null
                    },
                    idle_status = null,
                    offline_status = offlineStatus,
                    custom_data = null
                }
            };


            // The buid and service_account_id are both the account's MasterUidAndBuid as a string,
            // matching the format of stored friend entries.
            return new FriendData()
            {
                username = session.AccountInfo.Username,
                game_account_id = null,
                friends_since = DateTime.UtcNow,
                blocked = false,
                service_account_id = session.AccountInfo.MasterUidAndBuid.ToString(),
                buid = session.AccountInfo.MasterUidAndBuid.ToString(),
                friendship_type = "bnet",
                presence = new()
                {
                    first_party_status = status,
                    status = status,
                    status_info = statusInfo
                }
                
            };
        }

        /// <summary>
        /// I don't think this bps pub is tied to the social api. Might just be upc. It is used by the shop modals. API def might be wrong.
        /// </summary>
        [Route("/gateway/bps/pub/friends/list", "post")]
        public HTTPResponsePacket BPSFriendsList(HTTPRequestPacket request)
        {
            
            // Reads the same stored friend list as the social route but answers in a flat display
            // format. Every friend is reported with the same fixed avatar id and the status "Main
            // Menu", whatever their real presence.
            Logging.Write(LogLevel.Debug, "Get Friend list request");
            var accountService = ServiceHost.GetService<AccountService>();
            List<FriendData> friends = ReadFriendList(request);

            List<FriendDisplayData> friendDisplayDatas = new List<FriendDisplayData>();
            
            foreach(FriendData friend in friends)
            {
                // Resolves each stored buid to current account data to get the numeric id and
                // username.
                var friendData = accountService.GetAccountDataByGUID(friend.buid);

                friendDisplayDatas.Add(new()
                {
                    id = friendData.Id,
                    username = friendData.Username,
                    provider_id = friendData.MasterUidAndBuid.ToString(),
                    avatar_id = 643660,
                    status = "Main Menu"
                });
            }
            // This reply has no code/response envelope, unlike the social v3 routes.
            string response = Json.Serialize(new {
                friends = friendDisplayDatas
            });

            return new HTTPResponsePacket
            {
                Response = response
            };
        }



        /// <summary>
        /// Removes each listed friend from both accounts' friend lists and pushes the
        /// removal to both sessions. Answers with an empty response list.
        /// </summary>
        [Route("/social/v3/friends/unfriend", "post")]
        public HTTPResponsePacket RemoveFriendFromFriendsList(HTTPRequestPacket request)
        {
            Logging.Write(LogLevel.Debug, "Remove Friend {0}", new object[] { request.Body });

            var accountService = ServiceHost.GetService<AccountService>();
            var session = GetSession(request);
            // A body that deserializes to null yields an empty buid list, so nothing is removed
            // and the success reply is still sent.
            var buids = Json.Deserialize<FriendRequestBuids>(request.Body)?.buids ?? new List<string>();

            // Without an authenticated session the request changes nothing and still returns the
            // success reply.
            if (session?.AccountInfo != null)
            {
                foreach (var buid in buids)
                {
                    var friendAccount = accountService.GetAccountDataByGUID(buid);
                    if (friendAccount == null) continue;
                    // The friendship is removed from both accounts' files. Each call does nothing
                    // when the entry is missing, so repeating an unfriend is harmless.
                    RemoveFriendFromList(session.AccountInfo.MasterUidAndBuid, friendAccount.MasterUidAndBuid);
                    RemoveFriendFromList(friendAccount.MasterUidAndBuid, session.AccountInfo.MasterUidAndBuid);
                    // The caller's own session is told first. The friend's session is then looked
                    // up by buid and may be absent when the friend is offline.
                    PresenceBroadcaster.PushFriendshipRemoved(session, friendAccount.MasterUidAndBuid);
                    PresenceBroadcaster.PushFriendshipRemoved(accountService.GetSessionByBuid(friendAccount.MasterUidAndBuid),
                        session.AccountInfo.MasterUidAndBuid);
                }
            }

            return new HTTPResponsePacket(Json.Serialize(new { code = 16000, response = new { response_list = Array.Empty<object>() } }));
        }



        [Route("/social/v3/friends/block", "post")]
        public HTTPResponsePacket BlockPlayer(HTTPRequestPacket request)
        {
            // Blocking and unblocking share one code path; the flag selects whether an entry is
            // re-added after removal.
            return SetBlocked(request, true);
        }

        [Route("/social/v3/friends/unblock", "post")]
        public HTTPResponsePacket UnblockPlayer(HTTPRequestPacket request)
        {
            return SetBlocked(request, false);
        }

        /// <summary>
        /// Updates the caller's block list for each requested buid. It keeps the friend-list
        /// blocked flag in step, clears pending inbound requests when blocking, pushes each change,
        /// and returns one success entry per processed target.
        /// </summary>
        private HTTPResponsePacket SetBlocked(HTTPRequestPacket request, bool block)
        {
            Logging.Write(LogLevel.Debug, "{0} Player {1}", new object[] { block ? "Block" : "Unblock", request.Body });

            var accountService = ServiceHost.GetService<AccountService>();
            var session = GetSession(request);
            var buids = Json.Deserialize<FriendRequestBuids>(request.Body)?.buids ?? new List<string>();

            var fails = new List<object>();
            if (session?.AccountInfo != null)
            {
                var ownerBuid = session.AccountInfo.MasterUidAndBuid;
                // The block list is read once, changed in memory across all buids, and written
                // back once after the loop.
                var list = BlockList.Read(ownerBuid);

                foreach (var buid in buids)
                {
                    var target = accountService.GetAccountDataByGUID(buid);
                    // Unknown accounts and the caller's own account are skipped and get no entry
                    // in the result list.
                    if (target == null || target.MasterUidAndBuid == ownerBuid) continue;
                    var targetBuid = target.MasterUidAndBuid.ToString();

                    // Removing before adding keeps at most one entry per target. Blocking twice
                    // refreshes blocked_since instead of duplicating the entry, and unblocking is
                    // just this removal.
                    list.RemoveAll(b => b.buid == targetBuid);
                    if (block)
                    {
                        list.Add(new BlockedAccount
                        {
                            buid = targetBuid,
                            username = target.Username,
                            blocked_since = DateTime.UtcNow
                        });
                        // Blocking clears a pending inbound request: the requester must not be
                        // able to keep knocking, and re-friending is gated on unblocking.
                        if (File.Exists(FriendRequestFile(ownerBuid, "Received", target.MasterUidAndBuid)))
                        {
                            // The target is passed as requester and the owner as receiver. This
                            // deletes the owner's Received/{target}.json and the target's
                            // Sent/{owner}.json.
                            DeleteFriendRequestFiles(target.MasterUidAndBuid, ownerBuid);
                            // Tells the target's side that its request is gone.
                            PresenceBroadcaster.PushFriendRequestCancelled(target.MasterUidAndBuid, session);
                        }
                    }
                    // Only the owner's friend list changes; the target's copy of the friendship
                    // keeps its own flag.
                    SetFriendBlockedFlag(ownerBuid, target.MasterUidAndBuid, block);
                    PresenceBroadcaster.PushBlockChanged(session, target.MasterUidAndBuid, block);
                    // Every processed target, whether blocked or unblocked, gets a code-16000
                    // entry.
                    fails.Add(new { buid = targetBuid, code = 16000 });
                }
                // Written even when no buid was processed, so the owner's block file is rewritten
                // on every authenticated call.
                BlockList.Write(ownerBuid, list);
            }

            return new HTTPResponsePacket(Json.Serialize(new { code = 16000, response = new { response_list = fails } }));
        }

        /// <summary>
        /// Flips the owner's FriendList.blocked flag for one friend (block/unblock
        /// symmetry). No-op when the owner does not have the friendship on file.
        /// </summary>
        private static void SetFriendBlockedFlag(Guid ownerBuid, Guid friendBuid, bool blocked)
        {
            // The owner's friend list file. Without it there is no friendship on file to flag.
            var path = Path.Combine(Settings.Instance.ServerDataPath, "World", ownerBuid.ToString(), "FriendList", "friendlist.json");
            if (!File.Exists(path)) return;

            var list = Json.Deserialize<List<FriendData>>(File.ReadAllText(path)) ?? new List<FriendData>();
            var friend = list.FirstOrDefault(f => f.buid == friendBuid.ToString());
            // Returns without writing when the friend is not listed or the flag already matches,
            // so repeated calls do not touch the file.
            if (friend == null || friend.blocked == blocked) return;

            friend.blocked = blocked;
            File.WriteAllText(path, Json.Serialize(list));
        }

        /// <summary>
        /// Called when the player removes received friend messages from their inbox
        /// (body {"muids":[...]}). No message store exists, so every id is acknowledged.
        /// </summary>
        [Route("/social/v3/friends/messages/delete", "post")]
        public HTTPResponsePacket DeleteFriendMessages(HTTPRequestPacket request)
        {
            // Received-message deletion only needs the number of ids, read from the "muids" array.
            return FriendMessageBatch(request, "muids");
        }

        /// <summary>
        /// Bulk retract of sent friend messages ({"muids":[...]}) - same result shape;
        /// no per-message history is kept.
        /// </summary>
        [Route("/social/v3/friends/messages/sent/delete", "post")]
        public HTTPResponsePacket DeleteSentFriendMessages(HTTPRequestPacket request)
        {
            // Uses the same "muids" key as received-message deletion, so both return one entry per
            // listed id.
            return FriendMessageBatch(request, "muids");
        }

        /// <summary>
        /// Message status change per id; acknowledged with one result per item.
        /// </summary>
        [Route("/social/v3/friends/messages/status", "post")]
        public HTTPResponsePacket SetFriendMessageStatus(HTTPRequestPacket request)
        {
            // Status updates send their ids under "message_statuses" instead of "muids".
            return FriendMessageBatch(request, "message_statuses");
        }

        /// <summary>
        /// All friend-message actions acknowledge with one {"code":16000} entry per id
        /// and keep no per-message history. The requested ids are read back so the
        /// result list length mirrors the request.
        /// </summary>
        private static HTTPResponsePacket FriendMessageBatch(HTTPRequestPacket request, string listKey)
        {
            // Stays 0 when the body is unreadable or the key is missing, and the reply then
            // carries an empty list.
            var count = 0;
            try
            {
                // An empty or null body is parsed as "{}", so it produces zero results instead of
                // a parse error.
                using var doc = System.Text.Json.JsonDocument.Parse(
                    string.IsNullOrEmpty(request.Body) ? "{}" : request.Body);
                // A key whose value is not an array is ignored. For example,
                // {"muids":["a","b","c"]} gives count 3, while {"muids":"a"} gives 0.
                if (doc.RootElement.TryGetProperty(listKey, out var ids)
                    && ids.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    count = ids.GetArrayLength();
                }
            }
            catch (System.Text.Json.JsonException e)
            {
                // A malformed body is logged and answered with an empty result list, not an error
                // reply.
                Logging.Write(LogLevel.Error, "Friend message batch: unreadable body ({0})", new object[] { e.Message });
            }
            return new HTTPResponsePacket(Json.Serialize(new
            {
                code = 16000,
                response = new
                {
                    response_list = Enumerable.Range(0, count).Select(_ => new { code = 16000 })
                }
            }));
        }

        /// <summary>
        /// Returns one profile entry (buid, username, avatar, block state, status and
        /// status info) per requested account.
        /// </summary>
        [Route("/social/v3/friends/profiles/list", "post")]
        public HTTPResponsePacket ListProfiles(HTTPRequestPacket request)
        {
            var accountService = ServiceHost.GetService<AccountService>();
            var session = GetSession(request);
            // The caller's blocked buids decide each profile's blocked value. Without a session
            // nothing is reported as blocked.
            var blocked = session?.AccountInfo == null
                ? new HashSet<string>()
                : BlockList.Read(session.AccountInfo.MasterUidAndBuid).Select(b => b.buid).ToHashSet();
            var buids = Json.Deserialize<FriendRequestBuids>(request.Body)?.buids ?? new List<string>();

            var profiles = new List<object>();
            foreach (var buid in buids)
            {
                var account = accountService.GetAccountDataByGUID(buid);
                // Unknown buids are dropped, so the result list can be shorter than the request.
                // This differs from the message routes, which mirror the request length.
                if (account == null) continue;
                // Presence is built from account data alone, so offline accounts still get a
                // profile entry.
                var presence = PresenceBroadcaster.BuildAccountPresence(account);
                profiles.Add(new
                {
                    code = 16000,
                    response = new
                    {
                        buid = account.MasterUidAndBuid.ToString(),
                        username = account.Username,
                        avatar = "",
                        blocked = blocked.Contains(account.MasterUidAndBuid.ToString()),
                        status = presence.status,
                        status_info = presence.status_info
                    }
                });
            }
            return new HTTPResponsePacket(Json.Serialize(new { code = 16000, response = new { response_list = profiles } }));
        }

        /// <summary>
        /// Returns one status entry (buid, status, status info) per requested account.
        /// </summary>
        [Route("/social/v3/friends/status/list", "post")]
        public HTTPResponsePacket ListStatuses(HTTPRequestPacket request)
        {
            var accountService = ServiceHost.GetService<AccountService>();
            // Needs no session: any buid list in the body is answered.
            var buids = Json.Deserialize<FriendRequestBuids>(request.Body)?.buids ?? new List<string>();

            var profiles = new List<object>();
            foreach (var buid in buids)
            {
                var account = accountService.GetAccountDataByGUID(buid);
                // Unresolvable buids are left out of the results.
                if (account == null) continue;
                var presence = PresenceBroadcaster.BuildAccountPresence(account);
                profiles.Add(new
                {
                    code = 16000,
                    response = new
                    {
                        buid = account.MasterUidAndBuid.ToString(),
                        status = presence.status,
                        status_info = presence.status_info
                    }
                });
            }
            return new HTTPResponsePacket(Json.Serialize(new { code = 16000, response = new { response_list = profiles } }));
        }

        /// <summary>
        /// Also reached through GetFriendsList when the URL segment is "refresh".
        /// </summary>
        [Route("/social/v3/friends/refresh", "post")]
        public HTTPResponsePacket RefreshFirstPartyFriends(HTTPRequestPacket request)
        {
            // No-op: acknowledged with an empty list.
            return new HTTPResponsePacket(Json.Serialize(new
            {
                code = 16000,
                response = new
                {
                    response_list = Array.Empty<object>()
                }
            }));
        }

        [Route("/social/v3/friends/requests/accept", "post")]
        public HTTPResponsePacket AcceptFriendRequest(HTTPRequestPacket request)
        {
            string? response = null;

            var accountService = ServiceHost.GetService<AccountService>();

            var buids = Json.Deserialize<FriendRequestBuids>(request.Body);

            // Only the first buid in the body is used; it names the account whose request is being
            // accepted.
            var account = accountService.GetAccountDataByGUID(buids!.buids[0]);
            var accepterSession = GetSession(request);
            // Only a request that is pending in the accepter's Received folder can be accepted.
            if (account != null
                && accepterSession?.AccountInfo != null
                && File.Exists(FriendRequestFile(accepterSession.AccountInfo.MasterUidAndBuid, "Received", account.MasterUidAndBuid)))
            {
                // Success shape: one {buid, username, code} result.
                response = Json.Serialize(new
                {
                    code = 16000,
                    response = new
                    {
                        response_list = new[] { new { buid = account.MasterUidAndBuid.ToString(), username = account.Username, code = 16000 } }
                    }
                });

                // Adds each account to the other's friend list and records the Friends Made stat.
                // It re-reads the body and session on its own.
                WriteFriendList(request);
                // Then deletes the pending files on both sides, so the request no longer appears
                // as received or sent.
                DeleteFriendRequestJson(request);

                // Both sessions refresh: requester gains the new friend, requestee's
                // incoming request disappears.
                var token = request.Headers.ContainsKey("X-Session-Token")
                    ? request.Headers["X-Session-Token"]
                    : request.Headers["x-bps-session"];
                // The accepter is resolved again from the token, without the header checks
                // GetSession performs.
                var accepter = accountService.GetSessionByToken(token);
                var requester = accountService.GetSessionByBuid(account.MasterUidAndBuid);
                // The friendship push happens only when both accounts have live sessions. An
                // offline requester still gets the friend-list entry on disk.
                if (accepter != null && requester != null)
                    PresenceBroadcaster.PushFriendshipCreated(accepter, requester);
            }
            else
            {
                // An unknown buid or a missing pending file is logged but still answered with code
                // 16000 and an empty list.
                Logging.Write(LogLevel.Error, "AcceptFriendRequest: unknown buid or no pending request {0}", new object[] { buids?.buids.FirstOrDefault() });
                response = Json.Serialize(new { code = 16000, response = new { response_list = Array.Empty<object>() } });
            }


            return new HTTPResponsePacket
            {
                Response = response
            };
        }

        [Route("/social/v3/friends/requests/reject", "post")]
        public HTTPResponsePacket RejectFriendRequest(HTTPRequestPacket request)
        {
            // Removes the pending files for the first buid in the body as requester and the caller
            // as receiver. No friend-list change and no push happen here.
            DeleteFriendRequestJson(request);
            return new HTTPResponsePacket(Json.Serialize(new { code = 16000, response = new { response_list = Array.Empty<object>() } }));
        }
        
        [Route("/social/v3/friends/requests", "post")]
        public HTTPResponsePacket SendFriendRequest(HTTPRequestPacket request)
        {
            // Records and pushes the request for every buid in the body. The reply is the same
            // empty list whether or not anything was written.
            WriteFriendRequestJson(request);

            return new HTTPResponsePacket(Json.Serialize(new { code = 16000, response = new { response_list = Array.Empty<object>() } }));
        }



        /// <summary>
        /// Has no route of its own. It is reached through GetFriendsList when the first URL segment
        /// is "requests" and returns the caller's received requests.
        /// </summary>
        public HTTPResponsePacket RequestFriend(HTTPRequestPacket request)
        {
            Logging.Write(LogLevel.Debug, "Request Friend {0}", new object[] { request.Body });
            return new HTTPResponsePacket(Json.Serialize(new { code = 16000, response = new { response_list = Array.Empty<object>(), requests_list = ReadFriendRequestsReceivedJsons(request) } }));
        }

        [Route("/social/v3/friends/requests/cancel", "post")]
        public HTTPResponsePacket CancelFriendRequest(HTTPRequestPacket request)
        {
            var accountService = ServiceHost.GetService<AccountService>();
            var session = GetSession(request);
            // A body that deserializes to null gives an empty list and nothing is cancelled.
            var buids = Json.Deserialize<FriendRequestBuids>(request.Body)?.buids ?? new List<string>();

            // Cancel outstanding requests both ways: our sent entry for the target and their
            // received entry for us.
            if (session?.AccountInfo != null)
            {
                foreach (var buid in buids)
                {
                    var targetAccount = accountService.GetAccountDataByGUID(buid);
                    if (targetAccount == null) continue;
                    // The caller is passed as requester. This deletes the target's
                    // Received/{caller}.json and the caller's Sent/{target}.json.
                    DeleteFriendRequestFiles(session.AccountInfo.MasterUidAndBuid, targetAccount.MasterUidAndBuid);
                    // Each cancelled request is pushed from the caller's session so the target's
                    // view can drop it.
                    PresenceBroadcaster.PushFriendRequestCancelled(session, targetAccount.MasterUidAndBuid);
                }
            }

            return new HTTPResponsePacket(Json.Serialize(new { code = 16000, response = new { response_list = Array.Empty<object>() } }));
        }

        [Route("/social/v3/friends/requests/sent", "post")]
        public HTTPResponsePacket SentFriendRequests(HTTPRequestPacket request)
        {
            // Lists the requests the caller has sent, read from the caller's Sent folder.
            return new HTTPResponsePacket(Json.Serialize(new {
                code = 16000,
                response = new {
                    response_list = Array.Empty<object>(),
                    requests_list = ReadFriendRequestsSentJsons(request)
                }
            }));
        }
        [Route("/social/v3/friends/search?", "post")]
        public HTTPResponsePacket SearchForFriend(HTTPRequestPacket request)
        {
            Logging.Write(LogLevel.Debug, "Search for friend {0}", new object[] { request.Body });

            var accountService = ServiceHost.GetService<AccountService>();

            // The search term comes from request parameters and is treated as an exact username: a
            // hit returns one result and a miss returns an empty list.
            var username = request.Parameters["search_term"];
            Account? account = null;
            string response = "";
            if (accountService.AccountExists(username))
            {
                account = accountService.GetAccountByUsername(username);
                // This reply has no code field. The buid is serialized directly as a Guid value,
                // not through ToString as elsewhere.
                response = Json.Serialize(new
                {
                    response = new
                    {
                        result = new[] { new { buid = account.MasterUidAndBuid, username = account.Username, avatar = "643660" } }
                    }
                });
            }
            else
            {
                response = Json.Serialize(new
                {
                    response = new
                    {
                        result = Array.Empty<object>()
                    }
                });
            }
            return new HTTPResponsePacket(response);
        }

        /// <summary>
        /// Resolves the authenticated session from the request token headers.
        /// X-Session-Token is preferred; x-bps-session is the fallback.
        /// </summary>
        private static AccountSession? GetSession(HTTPRequestPacket request)
        {
            // X-Session-Token takes precedence. x-bps-session is used only when the first header
            // is absent.
            var token = request.Headers.ContainsKey("X-Session-Token")
                ? request.Headers["X-Session-Token"]
                : request.Headers.ContainsKey("x-bps-session") ? request.Headers["x-bps-session"] : null;
            // With neither header present, the method returns null without asking the account
            // service.
            return token == null ? null : ServiceHost.GetService<AccountService>().GetSessionByToken(token);
        }

        /// <summary>
        /// Resolves the accepter's session and deletes both sides of a pending
        /// request file. Scope is the FriendRequests folder only.
        /// </summary>
        private void DeleteFriendRequestJson(HTTPRequestPacket request)
        {
            var requestBuids = Json.Deserialize<FriendRequestBuids>(request.Body);
            // Reads the first buid in the body as the other party. A missing or empty buid list
            // leaves the other account null and the method skips.
            var otherAccount = requestBuids?.buids?.Count > 0
                ? ServiceHost.GetService<AccountService>().GetAccountDataByGUID(requestBuids.buids[0])
                : null;

            var session = GetSession(request);
            if (session?.AccountInfo == null || otherAccount == null)
            {
                Logging.Write(LogLevel.Error, "DeleteFriendRequestJson: no session or account - skipping");
                return;
            }

            // The body's account is the requester and the caller is the receiver, so this removes
            // the caller's Received/{other}.json and the other's Sent/{caller}.json.
            DeleteFriendRequestFiles(otherAccount.MasterUidAndBuid, session.AccountInfo.MasterUidAndBuid);
        }

        /// <summary>
        /// Deletes both sides of the file-backed pending friend request between two
        /// accounts: the receiver's Received/{requester}.json and the requester's
        /// Sent/{receiver}.json.
        /// </summary>
        private static void DeleteFriendRequestFiles(Guid requester, Guid receiver)
        {
            var receivedPath = FriendRequestFile(receiver, "Received", requester);
            var sentPath = FriendRequestFile(requester, "Sent", receiver);
            if (File.Exists(receivedPath)) File.Delete(receivedPath);
            if (File.Exists(sentPath)) File.Delete(sentPath);
        }

        /// <summary>
        /// Builds {ServerDataPath}/World/{owner}/FriendRequests/{direction}/{other}.json. The
        /// direction is "Received" or "Sent", so each pair of accounts has at most one file per
        /// direction.
        /// </summary>
        private static string FriendRequestFile(Guid owner, string direction, Guid other) =>
            Path.Combine(Settings.Instance.ServerDataPath, "World", owner.ToString(),
                "FriendRequests", direction, $"{other}.json");

        /// <summary>
        /// Removes the friend entry pointing at friendBuid from the owner's
        /// FriendList/friendlist.json, if present. No-op when the
        /// list or entry does not exist.
        /// </summary>
        private static void RemoveFriendFromList(Guid ownerBuid, Guid friendBuid)
        {
            var path = Path.Combine(Settings.Instance.ServerDataPath, "World", ownerBuid.ToString(),
                "FriendList", "friendlist.json");
            // An owner without a friend list file has nothing to remove.
            if (!File.Exists(path)) return;

            var list = Json.Deserialize<List<FriendData>>(File.ReadAllText(path)) ?? new List<FriendData>();
            // The file is written back only when at least one entry matched, and every entry for
            // that buid is removed.
            if (list.RemoveAll(f => f.buid == friendBuid.ToString()) > 0)
                File.WriteAllText(path, Json.Serialize(list));
        }

        /// <summary>
        /// Resolves the calling session from the request token and reads that account's
        /// World/{buid}/FriendList/friendlist.json under the server data path.
        /// </summary>
        private List<FriendData> ReadFriendList(HTTPRequestPacket request)
        {
            string? sessionToken = null;
            // X-Session-Token is preferred and x-bps-session is the fallback. The fallback is read
            // without checking that the header exists.
            if (request.Headers.ContainsKey("X-Session-Token"))
            {
                sessionToken = request.Headers["X-Session-Token"];
            }
            else
            {
                sessionToken = request.Headers["x-bps-session"];
            }

            var sessions = ServiceHost.GetService<AccountService>();
            var session = sessions.GetSessionByToken(sessionToken);
            // A missing session is logged and gives an empty list, so callers build an empty reply
            // instead of failing.
            if (session?.AccountInfo == null)
            {
                Logging.Write(LogLevel.Error, "ReadFriendList: no session for token (X-Session-Token present: {0}) - returning empty list",
                    new object[] { request.Headers.ContainsKey("X-Session-Token") });
                return new List<FriendData>();
            }
            var buid = session.AccountInfo.MasterUidAndBuid.ToString();
            string friendListFolder = Path.Combine(Settings.Instance.ServerDataPath, "World", buid, "FriendList");
            var friends = new List<FriendData>();
            var filePath = Path.Combine(friendListFolder, "friendlist.json");
            // A missing folder or file means the account has no friends yet, and the empty list is
            // returned.
            if (Directory.Exists(friendListFolder) && File.Exists(filePath))
            {
                friends = Json.Deserialize<List<FriendData>>(File.ReadAllText(filePath));
            }
            return friends;
        }

        private void WriteFriendList(HTTPRequestPacket request)
        {
            var accountService = ServiceHost.GetService<AccountService>();

            var buids = Json.Deserialize<FriendRequestBuids>(request.Body);

            // The first buid in the body is the requester being accepted.
            var account = accountService.GetAccountDataByGUID(buids!.buids[0]);

            var accepter = GetSession(request);
            // Without the accepter's session neither list is written and no stat is recorded.
            if (accepter?.AccountInfo == null)
            {
                Logging.Write(LogLevel.Error, "WriteFriendList: no session for token - cannot write friend list");
                return;
            }
            // Each side is written to its own account folder.
            AddFriendToList(accepter.AccountInfo.MasterUidAndBuid, account.MasterUidAndBuid, account.Username);
            // The reverse entry goes into the requester's own folder, so each account reads its
            // friendships only from its own file.
            AddFriendToList(account.MasterUidAndBuid, accepter.AccountInfo.MasterUidAndBuid, accepter.AccountInfo.Username);

            // Both accounts just gained a friend: record the Friends Made stat against
            // each side's active actor (the requester's actor is null when offline).
            var challengeManager = ServiceHost.GetService<WorldStateService>(false, true)?.ChallengeManager;
            // The accepter always has a session here, but the stat call is skipped when the world
            // state service or its challenge manager is unavailable.
            challengeManager?.RecordStat(accepter.ActiveActor, "Friends Made", 1);
            if (challengeManager != null)
            {
                var requester = accountService.GetSessionByBuid(account.MasterUidAndBuid);
                // The requester's session is looked up by buid. When the requester is offline,
                // null is passed as the actor.
                challengeManager.RecordStat(requester?.ActiveActor, "Friends Made", 1);
            }
        }

        /// <summary>
        /// Appends one friend entry to ownerBuid's friendlist file, unless that
        /// buid is already present.
        /// </summary>
        private void AddFriendToList(Guid ownerBuid, Guid friendBuid, string friendUsername)
        {
            // The target folder is {ServerDataPath}/World/{owner}/FriendList.
            var friendListFolder = Path.Combine(Settings.Instance.ServerDataPath, "World", ownerBuid.ToString(), "FriendList");
            var friends = new List<FriendData>();
            var filePath = Path.Combine(friendListFolder, "friendlist.json");

            // The folder is created on first use, so the first friendship for an account also
            // creates its FriendList directory.
            if (!Directory.Exists(friendListFolder)) Directory.CreateDirectory(friendListFolder);
            if (File.Exists(filePath))
            {
                friends = Json.Deserialize<List<FriendData>>(File.ReadAllText(filePath));
            }
            // Duplicate protection: an accept that repeats leaves the existing entry and file
            // unchanged.
            if (friends.Any(f => f.buid == friendBuid.ToString()))
            {
                return;
            }
            // New entries are stored as offline with empty status info. Live status is filled in
            // only when GetFriendsList builds its reply.
            friends.Add(new FriendData
            {
                username = friendUsername,
                friends_since = DateTime.Now,
                blocked = false,
                buid = friendBuid.ToString(),
                service_account_id = friendBuid.ToString(),
                friendship_type = "bnet",
                presence = new UserPresence
                {
                    first_party_status = "offline",
                    status = "offline",
                    status_info = new List<UserStatusInfo>()
                }
            });

            File.WriteAllText(filePath, Json.Serialize(friends));
        }

        /// <summary>
        /// Writes a pending request under the two accounts' own FriendRequests
        /// folders: Received/{requesterBuid}.json for the requestee and
        /// Sent/{requesteeBuid}.json for the requester. Requests to a target that
        /// has blocked the requester are dropped.
        /// </summary>
        private void WriteFriendRequestJson(HTTPRequestPacket request)
        {
            // Reads only X-Session-Token, without the x-bps-session fallback that GetSession and
            // ReadFriendList allow.
            string? sessionToken = request.Headers["X-Session-Token"];
            var sessions = ServiceHost.GetService<AccountService>();
            var session = sessions.GetSessionByToken(sessionToken);
            if (session?.AccountInfo == null)
            {
                Logging.Write(LogLevel.Error, "WriteFriendRequestJson: no session for token - cannot record friend request");
                return;
            }

            var buids = Json.Deserialize<FriendRequestBuids>(request.Body);
            // Every buid in the body gets its own request pair. Unknown accounts are skipped
            // without a reply entry.
            foreach (var pendingRequestGuid in buids.buids)
            {
                var accountService = ServiceHost.GetService<AccountService>();
                var targetAccount = accountService.GetAccountDataByGUID(pendingRequestGuid);
                if (targetAccount == null) continue;
                // The target's block list is checked against the requester's buid, so a target
                // that blocked the requester never receives the request.
                if (BlockList.IsBlocked(targetAccount.MasterUidAndBuid, session.AccountInfo.MasterUidAndBuid))
                {
                    // The invite is refused outright when the target has the requester
                    // blocked; nothing is recorded on either side.
                    Logging.Write(LogLevel.Debug, "Friend request from {0} to {1} dropped: blocked", new object[] { session.AccountInfo.Username, targetAccount.Username });
                    continue;
                }
                // The request is stored twice: under the target's Received folder and under the
                // requester's Sent folder.
                var pendingFolder = Path.Combine(Settings.Instance.ServerDataPath, "World", targetAccount.MasterUidAndBuid.ToString(), "FriendRequests", "Received");
                var sentFolder = Path.Combine(Settings.Instance.ServerDataPath, "World", session.AccountInfo.MasterUidAndBuid.ToString(), "FriendRequests", "Sent");

                // The target's Received folder is created on first use.
                if (!Directory.Exists(pendingFolder)) Directory.CreateDirectory(pendingFolder);

                var pendingRequest = new FriendRequest
                {
                    request_date = Json.Serialize(DateTime.Now),

                    requester = new FriendRequestRequestingAccount()
                    {
                        username = session.AccountInfo.Username,
                        buid = session.AccountInfo.MasterUidAndBuid,
                        avatar = session.AvatarId.ToString()
                    }
                };

                // Named after the requester's buid, so a repeated request to the same target
                // overwrites the earlier file instead of adding another.
                var filePath = Path.Combine(pendingFolder, $"{session.AccountInfo.MasterUidAndBuid}.json");
                var filePathContent = Json.Serialize(pendingRequest);

                File.WriteAllText(filePath, filePathContent);
                
                //sent
                if (!Directory.Exists(sentFolder)) Directory.CreateDirectory(sentFolder);

                var sentRequest = new SentFriendRequest
                {
                    request_date = Json.Serialize(DateTime.Now),

                    receiver = new SentFriendRequestReceivingAccount()
                    {
                        username = targetAccount.Username,
                        buid = targetAccount.MasterUidAndBuid,
                        avatar = null
                    }
                };

                // Named after the target's buid, matching the name that DeleteFriendRequestFiles
                // later builds for the Sent side.
                var sentFilePath = Path.Combine(sentFolder, $"{targetAccount.MasterUidAndBuid}.json");
                

                var sentfilePathContent = Json.Serialize(sentRequest);

                File.WriteAllText(sentFilePath, sentfilePathContent);

                // Push the new incoming request to the target's open session.
                PresenceBroadcaster.PushFriendRequestReceived(session, targetAccount.MasterUidAndBuid);
            }
        }

        /// <summary>
        /// Reads every .json file under the caller's World/{buid}/FriendRequests/Sent
        /// folder - the requests this account has sent.
        /// </summary>
        private List<SentFriendRequest> ReadFriendRequestsSentJsons(HTTPRequestPacket request)
        {
            string? sessionToken = request.Headers["X-Session-Token"];
            var sessions = ServiceHost.GetService<AccountService>();
            // Without a session the sent list is empty, not an error.
            var session = sessions.GetSessionByToken(sessionToken);
            if (session?.AccountInfo == null)
            {
                return new List<SentFriendRequest>();
            }
            string sentFolder = Path.Combine(Settings.Instance.ServerDataPath, "World", session.AccountInfo.MasterUidAndBuid.ToString(), "FriendRequests", "Sent");

            List<SentFriendRequest> results = new List<SentFriendRequest>();

            if (Directory.Exists(sentFolder))
            {
                // Every .json file in the folder counts as one sent request. Directory.GetFiles
                // does not guarantee the order of the returned files.
                var filePaths = Directory.GetFiles(sentFolder, "*.json");

                foreach (var filePath in filePaths)
                {
                    // Each file is deserialized on its own and added as read.
                    var sentRequest = Json.Deserialize<SentFriendRequest>(File.ReadAllText(filePath));
                    results.Add(sentRequest);
                }
            }
            return results;

        }

        /// <summary>
        /// Reads every .json file under the caller's World/{buid}/FriendRequests/Received
        /// folder - the pending requests waiting on this account.
        /// </summary>
        private List<FriendRequest> ReadFriendRequestsReceivedJsons(HTTPRequestPacket request)
        {
            string? sessionToken = request.Headers["X-Session-Token"];
            var sessions = ServiceHost.GetService<AccountService>();
            // Reads only X-Session-Token. Without a session the received list is empty.
            var session = sessions.GetSessionByToken(sessionToken);
            if (session?.AccountInfo == null)
            {
                return new List<FriendRequest>();
            }
            string receivedFolder = Path.Combine(Settings.Instance.ServerDataPath, "World", session.AccountInfo.MasterUidAndBuid.ToString(), "FriendRequests", "Received");

            List<FriendRequest> results = new List<FriendRequest>();

            if (Directory.Exists(receivedFolder))
            {
                // Each .json file is one pending request. WriteFriendRequestJson names the file
                // after the requester, so there is one file per requesting account.
                var filePaths = Directory.GetFiles(receivedFolder, "*.json");

                foreach (var filePath in filePaths)
                {
                    // Each file holds a FriendRequest with the requester's username, buid and
                    // avatar, as WriteFriendRequestJson wrote it.
                    var receivedRequest = Json.Deserialize<FriendRequest>(File.ReadAllText(filePath));
                    results.Add(receivedRequest);
                }
            }
            return results;

        }
    }
}
