/*
 * Declares plain data classes that group the launcher's settings into sections under one root,
 * SettingsDto, with one property per section. They hold no logic. Properties without an
 * initializer start at the type default (null, 0 or false). A few are given non-default starting
 * values, and those hold only on a newly constructed instance.
 */
using Server76.Logic.Common;
using System.Collections.Generic;
using Server76.Common;

namespace Server76.Launcher.Bridge
{
    /// <summary>
    /// Root container that holds the node list and one object per section. Every one of these
    /// properties starts null until something assigns it, so a reader has to expect a missing
    /// section.
    /// </summary>
    public class SettingsDto
    {
        public List<ServerNodeSettings> Nodes { get; set; }
        public GeneralDto General { get; set; }
        public ServerDto Server { get; set; }
        public WorldDto World { get; set; }
        public NwDto Nw { get; set; }
        public DailyOpsDto DailyOps { get; set; }
        public SeasonsDto Seasons { get; set; }
        public ModsDto Mods { get; set; }
        public DiscordDto Discord { get; set; }
        public MotdDto Motd { get; set; }
        public CheatsDto Cheats { get; set; }
    }

    /// <summary>
    /// Id and Name pair shared by GeneralDto.GameLanguages and GeneralDto.Languages, so both lists
    /// carry the same two-field shape.
    /// </summary>
    public class IdNameDto { public string Id { get; set; } public string Name { get; set; } }

    /// <summary>
    /// The same type serves for each entry in GeneralDto.Users and for GeneralDto.SelectedUser. A
    /// selected user therefore has the same shape as a list entry.
    /// </summary>
    public class AutoLoginUserDto { public string Username { get; set;} public string Guid { get;set; } }

    public class GeneralDto
    {
        /// <summary>
        /// LogLevel is a single string, while LogLevels beside it is a list of strings that starts
        /// null.
        /// </summary>
        public string LogLevel { get; set;}
        public List<string> LogLevels { get; set;}
        public string GameDirectory { get; set;}
        public string ServerMode { get; set;}
        public List<string> WorldTypes { get; set;}
        /// <summary>
        /// Difficulty and ChatToggleKey are plain ints. Nothing here limits their range, and both
        /// start at 0.
        /// </summary>
        public int Difficulty { get; set;}
        public int ChatToggleKey { get; set;}
        public string RunServerAs { get; set;}
        public string SelectedLanguage { get; set;}
        public string GameLanguage { get; set;}
        public List<IdNameDto> GameLanguages { get; set;}
        public List<IdNameDto> Languages { get; set;}
        public bool UseAutoLogin { get; set;}
        public string AutoLoginGuid { get; set;}
        public List<AutoLoginUserDto> Users { get; set;}
        public AutoLoginUserDto SelectedUser { get; set;}
    }

    public class ServerDto
    {
        public int HttpsPort { get; set;}
        public int UdpPort { get; set;}
        /// <summary>
        /// A new instance starts with 8080 here. HttpsPort and UdpPort have no initializer, so they
        /// start at 0.
        /// </summary>
        public int ManagementPort { get; set;} = 8080;
        public string WebApiKey { get; set;}
        /// <summary>
        /// Starts true, unlike every other bool in ServerDto, which starts false.
        /// </summary>
        public bool AllowAccountImport { get; set;} = true;
        public bool ManagementEnabled { get; set;}
        public bool WhitelistOnly { get; set;}
        /// <summary>
        /// OverrideIp and WebApiKey are free strings with no format check at this level.
        /// </summary>
        public string OverrideIp { get; set;}
        public bool LowMemoryMode { get; set;}
        public bool HasPassword { get; set;}
        public string ServerPassword { get; set;}
        /// <summary>
        /// HasPassword, ServerPassword and ClearPassword are independent fields, and nothing in
        /// this class keeps them consistent with each other.
        /// </summary>
        public bool ClearPassword { get; set;}
    }

    public class WorldDto
    {
        public bool DebugEnableTeams { get; set;}
        public string NukeTimer { get; set;}
        public float HungerThirstRate { get; set;}
        public bool HungerThirstCanKill { get; set;}
        public bool SaveAtNearestSpawnMarker { get; set;}
        public bool PersistentWorkshops { get; set;}
        public bool HalloweenDecorations { get; set;}
        public bool ChristmasDecorations { get; set;}
        public bool RestoreWhitespringRooms { get; set;}
        public int Vault94Mission { get; set;}
        /// <summary>
        /// Starts true even though Vault94Mission above starts at 0.
        /// </summary>
        public bool EnableVault94Raids { get; set;} = true;
        public int Vault96Mission { get; set;}
        /// <summary>
        /// Starts true as well, matching the Vault 94 pair.
        /// </summary>
        public bool EnableVault96Raids { get; set;} = true;
        public bool ProfileClient { get; set;}
        /// <summary>
        /// WeatherTypes is a list that starts null, and each Weather* region field below is a
        /// separate string that starts null.
        /// </summary>
        public List<string> WeatherTypes { get; set;}
        public string WeatherForest { get; set;}
        public string WeatherSavage { get; set;}
        public string WeatherCranberry { get; set;}
        public string WeatherToxic { get; set;}
        public string WeatherMire { get; set;}
        public string WeatherAshheap { get; set;}
    }

    public class NwDto
    {
        public bool Mods { get; set;}
        public int MinPlayers { get; set;}
        public int StartCircle { get; set;}
        public bool DisableEndMatch { get; set;}
        public bool Disable10OrLess { get; set;}
        public bool Disable2OrLess { get; set;}
        public bool DisableStationaryStorm { get; set;}
        public bool DisableMovingStorm { get; set;}
        public bool BabylonAI { get; set;}
        /// <summary>
        /// ForcedMap0 and ForcedMap1 are ints that start at 0, and MapNames is a list that starts
        /// null. No index check ties them together here.
        /// </summary>
        public int ForcedMap0 { get; set;}
        public int ForcedMap1 { get; set;}
        public List<string> MapNames { get; set; }
    }

    public class DailyOpsDto
    {
        /// <summary>
        /// These three fields are strings despite their names, so no numeric parsing happens in
        /// this class.
        /// </summary>
        public string LocationIndex { get; set;}
        public string WaveKeywordIndex { get; set;}
        public string MutationSpellIndex { get; set;}
    }

    public class SeasonsDto
    {
        public int SeasonNumber { get; set;}
        /// <summary>
        /// Each reward carries its own SeasonNumber and Rank. The list may therefore hold entries
        /// for seasons other than the SeasonNumber field above, and nothing here filters them.
        /// </summary>
        public List<SeasonRewardDto> Rewards { get; set;}
    }

    public class SeasonRewardDto
    {
        public int SeasonNumber { get; set;}
        public int Rank { get; set;}
        public string FormId { get; set;}
        public string Name { get; set;}
        public int Quantity { get; set;}
        public bool IsCurrency { get; set;}
    }

    /// <summary>
    /// No property in this file has this type.
    /// </summary>
    public class SeasonOptionDto
    {
        public string Display { get; set;}
        public string Value { get; set;}
        public string Name { get; set;}
        public bool IsCurrency { get; set;}
    }

    public class ModsDto
    {
        public bool Available { get; set;}
        public string Error { get; set;}
        /// <summary>
        /// A list of mod descriptions, unlike NwDto.Mods, which is a bool with the same name.
        /// </summary>
        public List<ModInfoDto> Mods { get; set;}
        public List<string> EnabledNames { get; set;}
    }

    public class ModInfoDto
    {
        public string ModName { get; set;}
        public string Author { get; set;}
        public string Version { get; set;}
        public string Description { get; set;}
        public string EntryPoint { get; set;}
        public bool Enabled { get; set;}
        /// <summary>
        /// Both lists start null until assigned, so a mod built without them has neither synced
        /// files nor INI values.
        /// </summary>
        public List<ModSyncFileDto> SyncedFiles { get; set;}
        public List<ModIniValueDto> IniValues { get; set;}
    }

    /// <summary>
    /// Each synced file may name an INI category and key. Those are plain strings and are not
    /// matched against IniValues here.
    /// </summary>
    public class ModSyncFileDto { public string FileName { get; set;} public bool SyncWithClient { get;set; } public string IniCategory { get;set; } public string IniKey { get;set; } }
    public class ModIniValueDto { public string Category { get; set;} public string Key { get;set; } public string Value { get;set; } }

    public class DiscordDto { public bool Enabled { get; set;} public string ApiKey { get;set; } }

    public class MotdDto
    {
        public string ServerMessageOfTheDay { get; set;}
        public string Title { get; set;}
        public string PreLoginText { get; set;}
        public string MainLoginText { get; set;}
        public string ImageUrl { get; set;}
        public string MainMenuMusic { get; set;}
        public List<string> MainMenuMusicOptions { get; set;}
        /// <summary>
        /// Notifications starts null, and each MotdBlockDto in it holds its own URLs and text
        /// fields.
        /// </summary>
        public List<MotdBlockDto> Notifications { get; set;}
    }

    public class MotdBlockDto
    {
        public string LargeImageUrl { get; set;}
        public string SmallImageUrl { get; set;}
        public string HeaderText { get; set;}
        public string SubHeaderText { get; set;}
        public string FooterText { get; set;}
        public string BodyText { get; set;}
        public string MoreInfoUrl { get; set;}
    }

    public class CheatsDto
    {
        /// <summary>
        /// All three cheat toggles start false on a new instance.
        /// </summary>
        public bool GodMode { get; set;}
        public bool WeightCheat { get; set;}
        public bool AllowNpcSwimming { get; set;}
    }
}
