using Server76.Logic.Data.WebMessages.Messages;

namespace Server76.Logic.Data.WebMessages.Packets
{
    /// <summary>Body of /session/login and /session/external-login.</summary>
    public class LoginPacket
    {
        public string username { get; set; }
        public string password { get; set; }
        public string language { get; set; }
        public string client_id { get; set; }
    }

    /// <summary>External login by the account's login GUID instead of a name.</summary>
    public class LoginPacketSession
    {
        public string code { get; set; }
    }

    /// <summary>Body of /session/game-code-login.</summary>
    public class BeamSessionLogin
    {
        public string code { get; set; }
    }

    /// <summary>Gateway login and login-queue bodies: the session token from the login.</summary>
    public class BeamSessionStart
    {
        public string access_token { get; set; }
    }

    /// <summary>Body of the matchmaker find requests.</summary>
    public class MatchFindPacket
    {
        public int character_id { get; set; }
        public int type { get; set; }
        public int world_id { get; set; }
        public bool fill { get; set; }
    }

    /// <summary>Presence blob the client sends over its websocket.</summary>
    public class PresencePacket
    {
        public string main_game_status { get; set; }
        public CustomData customData { get; set; }
    }

    /// <summary>Body of /log/v3/collect_logdata: a client telemetry event.</summary>
    public class LogDataV3Packet
    {
        public int product_id { get; set; }
        public string event_type { get; set; }
        public LogDataV3Data logdata { get; set; }
    }

    public class LogDataV3Data
    {
        public LogDataV3Payload payload { get; set; }
    }

    public class LogDataV3Payload
    {
        public string buid { get; set; }
    }
}
