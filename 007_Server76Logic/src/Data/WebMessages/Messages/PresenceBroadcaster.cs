/*
 * Builds presence and friendship notifications for game accounts and pushes them through the HTTP
 * service over each recipient session's push socket. Status is first reduced by EffectiveStatus,
 * where appearing offline outranks do-not-disturb, and any status other than offline is treated as
 * physically online. Full friend presence comes from BuildFriendPresence, while live updates use
 * the leaner JSON from BuildPresencePayload. Broadcast fans that JSON out to every other active
 * session, and SyncExistingTo replays it to one newcomer. The friend-request, block and friendship
 * pushes each serialize a small anonymous object and silently do nothing when the recipient has no
 * push socket.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.Services;
using Server76.Logic.Data.Models;

namespace Server76.Logic.Data.WebMessages.Messages;

public static class PresenceBroadcaster
{
    /// <summary>
    /// Status strings sent as first_party_status and global_status. Every "physically online" test
    /// is a comparison against Offline, so "dnd" and "in_game" both count as online.
    /// </summary>
    private const string Online = "online";
    private const string Offline = "offline";
    private const string DoNotDisturb = "dnd";
    private const string InGame = "in_game";
    /// <summary>
    /// Fixed values stamped into every payload. IsoFormat is used for pushed timestamps, and
    /// OfflineStampFormat for offline_status stamps.
    /// </summary>
    private const string ProductId = "Project76";
    private const string PlatformBnet = "BNET";
    private const string FriendshipTypeBnet = "bnet";
    private const string EnvironmentId = "prodpc01";
    private const string IsoFormat = "yyyy-MM-ddTHH:mm:sszzz";
    private const string OfflineStampFormat = "yyyy-MM-ddTHH:mm:ssZ";

    /// <summary>
    /// GamingServices is the first numeric argument on every SendPushyNotification call here. The
    /// remaining constants select the message kind for each push method.
    /// </summary>
    private const ushort GamingServices = 16479;
    private const ushort FriendCreated = 2001;
    private const ushort FriendRemoved = 2002;
    private const ushort AccountBlocked = 2004;
    private const ushort AccountUnblocked = 2005;
    private const ushort FriendRequestsReceived = 2006;
    private const ushort FriendRequestsCancelled = 2007;
    private const ushort PushyNotify = 2008;

    // Account is invisible to friends (shows offline) while appearing offline.
    public static string EffectiveStatus(AccountSession session)
        => session?.AccountInfo is null || session.AppearOffline ? "offline"
           : (session.DoNotDisturb ? DoNotDisturb : Online);

    /// <summary>
    /// Precondition: account is non-null, since its id is read for the lookup. With a live session,
    /// the full friend presence is built and only its presence part is kept. Otherwise a minimal
    /// offline presence is made with no product_id, platform or custom data.
    /// </summary>
    public static UserPresence BuildAccountPresence(Account account)
    {
        AccountService accounts = ServiceHost.GetService<AccountService>();
        AccountSession session = accounts.GetSessionByBuid(account.MasterUidAndBuid);
        return session?.AccountInfo is not null
            ? BuildFriendPresence(session, EffectiveStatus(session)).presence
            : new UserPresence
            {
                first_party_status = Offline, status = Offline,
                status_info =
                [
                    new UserStatusInfo
                    {
                        // With no session there is no stored activity time. Both the last activity
                        // and the offline stamp are set to the current UTC time, with zero
                        // seconds.
                        last_activity_timestamp = DateTime.UtcNow, main_game_status = "",
                        joinable_status = new JoinableStatus { joinable = false, connection_data = null },
                        player_status = Offline, custom_data = [],
                        offline_status = new { seconds = 0, timestamp = DateTime.UtcNow.ToString(OfflineStampFormat), text = Offline }
                    }
                ]
            };
    }
    // Full friend payload from a session's live credentials. Pushy updates use the leaner
    // payloads below.
    // status is the exact first_party_status string the client receives.
    public static FriendData BuildFriendPresence(AccountSession session, string status = Online)
    {
        // Example: status "dnd" gives first_party_status "dnd" but player_status "online",
        // joinable true and custom data filled. Status "offline" gives an empty custom_data list,
        // an empty main_game_status and an offline_status object.
        bool physicallyOnline = status != Offline;
        List<CustomData> customData = [];
        // Custom data is added only when the session has a Presence with non-null customData.
        // Otherwise the list stays empty rather than holding zeroed fields.
        if (physicallyOnline && session.Presence?.customData is { } c)
            customData.Add(new CustomData
            {
                AvatarFormID = session.AvatarId,
                CurrentLobbyId = (long)session.LobbyId,
                CurrentRegionId = c.CurrentRegionId,
                CurrentWorldAccessType = 1,
                CurrentWorldId = c.CurrentWorldId,
                CurrentWorldRegion = c.CurrentRegionId,
                CurrentWorldType = c.CurrentWorldType,
                EnvironmentId = EnvironmentId,
                IsInCharGen = c.IsInCharGen,
                IsInQuickPlay = c.IsInQuickPlay,
                IsPrivateWorldOwner = c.IsPrivateWorldOwner,
                PlatformAccountId = "",
                SelectedCharacterId = c.SelectedCharacterId,
            });

        // Requires session.AccountInfo to be non-null. BuildAccountPresence and PushFriendship
        // check this before calling. friends_since is the current time and blocked is always
        // false.
        return new FriendData
        {
            username = session.AccountInfo.Username,
            presence = new UserPresence
            {
                first_party_status = status,
                status = status,
                status_info =
                [
                    new UserStatusInfo
                    {
                        last_activity_timestamp = DateTime.UtcNow,
                        // Only Offline clears main_game_status/player_status.
                        main_game_status = physicallyOnline ? session.Presence?.main_game_status ?? "" : "",
                        product_id = ProductId,
                        joinable_status = new JoinableStatus { joinable = physicallyOnline, connection_data = null },
                        extended_game_status = Array.Empty<object>(),
                        player_status = physicallyOnline ? Online : Offline,
                        platform = PlatformBnet,
                        custom_data = customData,
                        offline_status = physicallyOnline ? null : new { seconds = 0, timestamp = DateTime.UtcNow.ToString(OfflineStampFormat), text = Offline },
                        idle_status = null,
                    },
                ],
            },
            service_account_id = session.AccountInfo.MasterUidAndBuid.ToString(),
            friendship_type = FriendshipTypeBnet,
            buid = session.AccountInfo.MasterUidAndBuid.ToString(),
            friends_since = DateTime.UtcNow,
            blocked = false,
            game_account_id = null
        };
    }

    // Entry point for presence-layer changes (DND/hidden/lobby/char-create)
    public static void BroadcastPresence(AccountSession changed) => Broadcast(changed, EffectiveStatus(changed));
    
    /// <summary>
    /// Forces offline whatever the session's DND or appear-offline flags are.
    /// </summary>
    public static void BroadcastOffline(AccountSession changed) => Broadcast(changed, Offline);

    // Lean payload for pushy updates; customData carries the session's live avatar/lobby.
    private static string BuildPresencePayload(AccountSession changed, string status)
    {
        // Unlike BuildFriendPresence, missing presence fields here default to 0 or false, so an
        // online payload always carries a custom_data object.
        bool physicallyOnline = status != Offline;
        CustomData customData = new()
        {
            AvatarFormID = changed.AvatarId, CurrentLobbyId = (long)changed.LobbyId,
            CurrentRegionId = changed.Presence?.customData?.CurrentRegionId ?? 0, CurrentWorldAccessType = 1,
            CurrentWorldId = changed.Presence?.customData?.CurrentWorldId ?? 0,
            CurrentWorldRegion = changed.Presence?.customData?.CurrentRegionId ?? 0,
            CurrentWorldType = changed.Presence?.customData?.CurrentWorldType ?? 0,
            EnvironmentId = EnvironmentId,
            IsInCharGen = changed.Presence?.customData?.IsInCharGen ?? false,
            IsInQuickPlay = changed.Presence?.customData?.IsInQuickPlay ?? false,
            IsPrivateWorldOwner = changed.Presence?.customData?.IsPrivateWorldOwner ?? false,
            PlatformAccountId = "",
            SelectedCharacterId = changed.Presence?.customData?.SelectedCharacterId ?? 0,
        };
        // Requires changed.AccountInfo to be non-null. Broadcast checks this, and SyncExistingTo
        // skips sessions without it.
        string buid = changed.AccountInfo.MasterUidAndBuid.ToString();
        // The buid and timestamp are computed once, so both payload shapes share them.
        string timestamp = DateTime.UtcNow.ToString(IsoFormat);
        // Example: online with no Presence, or with a null main_game_status, gives "in_game".
        // Offline always gives an empty string.
        string gameStatus = physicallyOnline ? changed.Presence?.main_game_status ?? InGame : "";
        // The offline shape omits custom_data. The online shape embeds custom_data as a JSON
        // string inside the outer JSON and sends player_status "online" even when global_status is
        // "dnd". joinable is false in both shapes.
        string payload = !physicallyOnline
            ? Json.Serialize(new
            {
                buid, extended_game_status = Array.Empty<object>(), global_status = status,
                is_global_status_changed = true, joinable_status = new { joinable = false },
                last_activity_timestamp = timestamp, product_id = ProductId, main_game_status = gameStatus,
                player_status = status, platform = PlatformBnet,
            })
            : Json.Serialize(new
            {
                buid, custom_data = Json.Serialize(customData), extended_game_status = Array.Empty<object>(),
                global_status = status, is_global_status_changed = true, joinable_status = new { joinable = false },
                last_activity_timestamp = timestamp, product_id = ProductId, main_game_status = gameStatus,
                player_status = Online, platform = PlatformBnet,
            });

        return payload;
    }

    // Live presence update to every online account. Offline accounts' silence is the feature
    // working — they request a snapshot when they come online.
    private static void Broadcast(AccountSession changed, string status)
    {
        AccountService accounts = ServiceHost.GetService<AccountService>();
        HTTPService http = ServiceHost.GetService<HTTPService>();

        // Returns without sending or logging if the account service has no session map or the
        // changed session has no account info.
        if (accounts?.ActiveSessions is null || changed?.AccountInfo is null)
            return;

        bool isOnline = status != Offline;
        // The payload is built once and reused for every recipient. Recipients are not filtered by
        // friendship or block state.
        string payload = BuildPresencePayload(changed, status);
        int sent = 0, skipped = 0;
        foreach (KeyValuePair<uint, AccountSession> kvp in accounts.ActiveSessions)
        {
            AccountSession other = kvp.Value;
            // Skips null entries and the changed session itself, so nobody is notified of their
            // own update.
            if (other is null || ReferenceEquals(other, changed))
                continue;

            if (other.PushySocket is null)
            {
                // Sessions without a push socket are counted as skipped rather than treated as
                // failures.
                skipped++;
                continue;
            }

            // A failed send is logged at debug level and the loop goes on, so one broken socket
            // does not stop the other recipients. A failed send is counted as neither sent nor
            // skipped.
            try
            {
                // The topic depends only on online versus offline, so "dnd" goes out as
                // "presence-online".
                http.SendPushyNotification(other, GamingServices, PushyNotify,
                    payload, isOnline ? "presence-online" : "presence-offline");
                sent++;
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Debug, "Presence broadcast to account {0} failed: {1}",
                    other.AccountInfo?.Id, ex.Message);
            }
        }

        // The total is the full session count, including the changed session. Example: 5 sessions,
        // one of them the changer and one without a socket, with no errors, logs 3 pushed, 1
        // skipped, 5 total.
        Logging.Write(LogLevel.Info,
            "Presence broadcast [{0}] for account {1} ({2}): pushed to {3} player(s), {4} skipped (no BPS socket), {5} total online. Payload: {6}",
            status, changed.AccountInfo.Id, changed.AccountInfo.Username,
            sent, skipped, accounts.ActiveSessions.Count, payload);
    }

    // One-shot replay of online players for a newcomer.
    public static void SyncExistingTo(AccountSession newcomer)
    {
        AccountService accounts = ServiceHost.GetService<AccountService>();
        HTTPService http = ServiceHost.GetService<HTTPService>();

        // Nothing can be replayed unless the newcomer already has a push socket and account info.
        if (accounts?.ActiveSessions is null || newcomer?.PushySocket is null || newcomer.AccountInfo is null)
            return;

        int synced = 0;
        foreach (KeyValuePair<uint, AccountSession> kvp in accounts.ActiveSessions)
        {
            AccountSession other = kvp.Value;
            if (other is null || ReferenceEquals(other, newcomer) || other.AccountInfo is null)
                continue;

            // Hidden reads as offline since it uses the same effective-status rule as live updates.
            string status = EffectiveStatus(other);
            // Only sessions that can receive live updates, have a Presence and are effectively
            // online are replayed. Hidden and offline players are left out.
            if (other.PushySocket is null || other.Presence is null || status == Offline)
                continue;

            try
            {
                // Each player gets its own payload, built from its current state at sync time.
                http.SendPushyNotification(newcomer, GamingServices, PushyNotify,
                    BuildPresencePayload(other, status), "presence-sync");
                synced++;
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Debug,
                    "Presence sync of account {0} to newcomer {1} failed: {2}",
                    other.AccountInfo?.Id, newcomer.AccountInfo?.Id, ex.Message);
            }
        }

        Logging.Write(LogLevel.Info, "Presence sync: replayed {0} online player(s) to newcomer {1} ({2})",
            synced, newcomer.AccountInfo.Id, newcomer.AccountInfo.Username);
    }

    /// <summary>
    /// Uses the same format as BuildPresencePayload timestamps.
    /// </summary>
    private static string NowIso() => DateTime.UtcNow.ToString(IsoFormat);

    /// <summary>
    /// Does nothing without requester account info. If the target has no session or no push socket,
    /// the request notice is dropped rather than queued.
    /// </summary>
    public static void PushFriendRequestReceived(AccountSession requester, Guid targetBuid)
    {
        AccountService accounts = ServiceHost.GetService<AccountService>();
        HTTPService http = ServiceHost.GetService<HTTPService>();
        if (requester?.AccountInfo is null)
            return;

        // The avatar id is sent as a string.
        var requesterInfo = new
        {
            buid = requester.AccountInfo.MasterUidAndBuid.ToString(),
            username = requester.AccountInfo.Username,
            avatar = requester.AvatarId.ToString(),
        };

        AccountSession target = accounts.GetSessionByBuid(targetBuid);
        if (target?.PushySocket is not null)
            http.SendPushyNotification(target, GamingServices, FriendRequestsReceived,
                Json.Serialize(new { request_date = NowIso(), requester = requesterInfo }), "friend-request-received");
    }

    public static void PushFriendRequestCancelled(AccountSession requester, Guid targetBuid)
    {
        if (requester?.AccountInfo is null)
            return;

        // Resolves the target session by BUID and delegates to the other overload, which handles a
        // missing session through its socket check.
        PushFriendRequestCancelled(requester.AccountInfo.MasterUidAndBuid,
            ServiceHost.GetService<AccountService>().GetSessionByBuid(targetBuid));
    }

    // For cancels where only the requester's BUID is known.
    public static void PushFriendRequestCancelled(Guid requesterBuid, AccountSession target)
    {
        // A null target or a target without a socket ends the call silently.
        if (target?.PushySocket is null)
            return;

        ServiceHost.GetService<HTTPService>().SendPushyNotification(target, GamingServices, FriendRequestsCancelled,
            Json.Serialize(new { requester = new { buid = requesterBuid.ToString() } }), "friend-request-cancelled");
    }

    // Live notify a blocking account of its target's current presence (or offline if unknown)
    public static void PushBlockChanged(AccountSession blocker, Guid targetBuid, bool blocked)
    {
        if (blocker?.PushySocket is null)
            return;

        // The target account is looked up by its BUID string, not by session, so an unknown BUID
        // falls back to an offline presence.
        Data.Models.Account targetAccount = ServiceHost.GetService<AccountService>().GetAccountDataByGUID(targetBuid.ToString());
        // With a known account, BuildAccountPresence applies EffectiveStatus, so a hidden target
        // is reported as offline here as well.
        UserPresence presence = targetAccount is null
            ? new UserPresence { status = Offline, status_info = [] }
            : BuildAccountPresence(targetAccount);

        // idle_status and offline_status are lifted from the first status entry to the top level.
        // They are null when status_info is empty, as in the unknown-account fallback.
        UserStatusInfo status = presence.status_info?.FirstOrDefault();
        string payload = Json.Serialize(new
        {
            target_buid = targetBuid.ToString(),
            target_presence = new
            {
                buid = targetBuid.ToString(),
                status = presence.status,
                status_info = presence.status_info,
                idle_status = status?.idle_status,
                offline_status = status?.offline_status,
            },
        });

        // The blocked flag picks both the message id and the topic.
        ServiceHost.GetService<HTTPService>().SendPushyNotification(blocker, GamingServices,
            blocked ? AccountBlocked : AccountUnblocked, payload, blocked ? "blocked" : "unblocked");
    }

    // Sent to the non-initiating player so their friend list drops the entry in real-time
    public static void PushFriendshipRemoved(AccountSession recipient, Guid exFriendBuid)
    {
        // Only the former friend's BUID is sent; the recipient's client drops the entry by that
        // id.
        if (recipient?.PushySocket is null)
            return;

        ServiceHost.GetService<HTTPService>().SendPushyNotification(recipient, GamingServices, FriendRemoved,
            Json.Serialize(new { friend = new { buid = exFriendBuid.ToString() } }), "friendship-removed");
    }

    // Called on every friendship creation path
    public static void PushFriendshipCreated(AccountSession a, AccountSession b)
    {
        // Each direction checks its own recipient's socket, so one side can be notified while the
        // other is not.
        PushFriendship(a, b);
        PushFriendship(b, a);
    }

    /// <summary>
    /// Returns early if the recipient cannot receive pushes or the new friend has no account info,
    /// which BuildFriendPresence would otherwise dereference.
    /// </summary>
    private static void PushFriendship(AccountSession recipient, AccountSession newFriend)
    {
        if (recipient?.PushySocket is null || newFriend?.AccountInfo is null)
            return;

        HTTPService http = ServiceHost.GetService<HTTPService>();
        // Uses EffectiveStatus, so a hidden new friend is announced as offline and a DND one as dnd.
        UserPresence presence = BuildFriendPresence(newFriend, EffectiveStatus(newFriend)).presence;
        // Status and status_info are copied from the built presence to the top level.
        // friends_since is an IsoFormat string here, not the DateTime inside FriendData, which is
        // discarded.
        string payload = Json.Serialize(new
        {
            friends_since = NowIso(),
            bnet_friendship = true,
            firstparty_friendships = Array.Empty<string>(),
            status = presence.status,
            status_info = presence.status_info,
            friend = new
            {
                buid = newFriend.AccountInfo.MasterUidAndBuid.ToString(),
                username = newFriend.AccountInfo.Username,
                blocked = false,
            },
        });

        http.SendPushyNotification(recipient, GamingServices, FriendCreated, payload, "friendship-created");
    }
}
