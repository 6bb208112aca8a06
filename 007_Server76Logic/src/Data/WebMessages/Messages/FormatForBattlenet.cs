/*
 * Property-bag classes whose property names are the JSON field names sent to and read from the
 * client. They cover blocked accounts, friend entries with nested presence, status info and custom
 * data, and friend-request records. Several properties have defaults, so an object built with only
 * some fields set still serializes usable values for the rest.
 */
using Server76.Logic.Data.Models;

namespace Server76.Logic.Data.WebMessages.Messages;

// Battle.net payload shapes.
public class BlockedAccount
{
    /// <summary>
    /// Kept as a string; BlockList.IsBlocked compares it with Guid.ToString(), so it must hold that
    /// exact form.
    /// </summary>
    public string buid { get; set; }
    public string username { get; set; }
    public DateTime blocked_since { get; set; }
}

public class FriendData
{
    public string username { get; set; }
    public UserPresence presence { get; set; } = new();
    public string service_account_id { get; set; }
    public string friendship_type { get; set; } = "bnet";
    /// <summary>
    /// Defaults to the moment the object is constructed, in UTC, unless a caller sets it.
    /// </summary>
    public DateTime friends_since { get; set; } = DateTime.UtcNow;
    public string buid { get; set; }
    public bool blocked { get; set; }
    public string game_account_id { get; set; }
}

public class UserPresence
{
    public string status { get; set; }
    public string first_party_status { get; set; }
    public List<UserStatusInfo> status_info { get; set; }
}

public class FriendDisplayData
{
    public long id { get; set; }
    public string username { get; set; }
    public string provider_id { get; set; }
    public uint avatar_id { get; set; }
    public string status { get; set; }
}

public class UserStatusInfo
{
    public DateTime last_activity_timestamp { get; set; }
    public string main_game_status { get; set; }
    public string product_id { get; set; } = "Project76";
    public JoinableStatus joinable_status { get; set; }
    /// <summary>
    /// Typed as object so callers can assign any shape; PresenceBroadcaster assigns an empty array
    /// in place of this default list.
    /// </summary>
    public object extended_game_status { get; set; } = new List<object>();
    public string player_status { get; set; } = "offline";
    public string platform { get; set; } = "BNET";
    public List<CustomData> custom_data { get; set; }
    /// <summary>
    /// offline_status and idle_status are object so they can hold anonymous objects or null;
    /// PresenceBroadcaster fills offline_status with a seconds, timestamp and text object when
    /// offline.
    /// </summary>
    public object offline_status { get; set; }
    public object idle_status { get; set; }
}

public class CustomData
{
    public uint AvatarFormID { get; set; }
    public long CurrentLobbyId { get; set; }
    public long CurrentRegionId { get; set; }
    public long CurrentWorldAccessType { get; set; }
    public long CurrentWorldRegion { get; set; }
    public long CurrentWorldId { get; set; }
    public long CurrentWorldType { get; set; }
    /// <summary>
    /// Same value as PresenceBroadcaster's EnvironmentId constant, so custom data built without it
    /// still matches.
    /// </summary>
    public string EnvironmentId { get; set; } = "prodpc01";
    public bool IsInCharGen { get; set; }
    public bool IsInQuickPlay { get; set; }
    public bool IsPrivateWorldOwner { get; set; }
    public string PlatformAccountId { get; set; }
    public long SelectedCharacterId { get; set; }
}

public class JoinableStatus
{
    public bool joinable { get; set; }
    public string connection_data { get; set; }
}

public class FriendRequestBuids
{
    public List<string> buids { get; set; }
}

public class FriendRequest
{
    public string request_date { get; set; }
    public FriendRequestRequestingAccount requester { get; set; }
}

public class FriendRequestRequestingAccount
{
    /// <summary>
    /// Typed as Guid here, unlike the string buid fields on BlockedAccount and FriendData.
    /// </summary>
    public Guid buid { get; set; }
    public string username { get; set; }
    public string avatar { get; set; }
}

public class SentFriendRequest
{
    public string request_date { get; set; }
    public SentFriendRequestReceivingAccount receiver { get; set; }
}

public class SentFriendRequestReceivingAccount
{
    public Guid buid { get; set; }
    public string username { get; set; }
    public string avatar { get; set; }
}
