/*
 * Reads the shared Settings singleton into one SettingsDto and writes an edited DTO back,
 * validating and clamping values before SaveAll applies management settings and writes them to
 * disk. It also builds option lists for season rewards, live GLOB values and the current nuke
 * codes from the ESM data services, and edits accounts and the on-disk save states of characters.
 * The modManager field links the two halves of the settings flow: GetAll loads the mod list into
 * it, and SaveAll can only store enabled mods through that same instance. Every character edit
 * runs in the same order: enter a local-mutation scope, check the player is offline, load the
 * save, change it, persist it.
 */
using System.Globalization;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Models;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Management;
using Server76.Logic.ModSupport;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using static LocalizationHandler;

namespace Server76.Launcher.Bridge;

/// <summary>
/// Server settings panel — settings, mod catalog, accounts and save states.
/// </summary>
public class SettingsApi : IBridgeApi
{
    /// <summary>
    /// LoadMods assigns this on every GetAll and sets it to null when mod loading fails. SaveAll
    /// writes enabled mod names only through this instance, so mod selections sent before a
    /// successful GetAll are not stored.
    /// </summary>
    private ModManager? modManager;

    public string Prefix => "settings";

    // --- Settings ---

    public SettingsDto GetAll()
    {
        // The repairs below write into the shared settings object, so a later SaveSettings also
        // stores the filled-in defaults.
        var s = Settings.Instance;
        ServerNodeConfiguration.EnsureDefaults(s);
        // The panel gets a MOTD object and a notifications list even when the stored settings have
        // neither.
        s.MOTD ??= new SettingsMOTD();
        s.MOTD.Notifications ??= [];
        // Pads the notifications to at least four editable blocks, and a longer list is left as it
        // is. For example, one stored notification gets three empty ones appended. SaveAll later
        // drops any block whose header is blank.
        while (s.MOTD.Notifications.Count < 4)
            s.MOTD.Notifications.Add(new SettingsMOTDNotifications());

        // Nodes goes through a JSON serialize and deserialize round trip, so the panel gets
        // separate objects and its edits cannot reach s.Nodes before SaveAll. Difficulty is cast
        // to int and clamped to 0–4, so a stored 7 shows as 4. The music options are read from the
        // "Data" folder under GameDirectory, and a null directory gives just "Data".
        return new SettingsDto
        {
            Nodes = Json.Deserialize<List<ServerNodeSettings>>(
                Json.Serialize(s.Nodes))!,
            General = new GeneralDto
            {
                LogLevel = s.LogLevel.ToString(),
                LogLevels = Enum.GetNames(typeof(LogLevel)).ToList(),
                GameDirectory = s.GameDirectory,
                ServerMode = s.ServerMode.ToString(),
                WorldTypes = Enum.GetNames(typeof(WorldTypes)).ToList(),
                Difficulty = Math.Clamp((int)s.Difficulty, 0, 4),
                ChatToggleKey = s.ChatModToggleKey,
                RunServerAs = s.RunServerAs.ToString(),
                SelectedLanguage = s.SelectedLanguage,
                GameLanguage = s.GameLanguage,
                GameLanguages = GetGameLanguages(s.GameDirectory),
                Languages = Program.Localization.AvailableLanguages()
                    .Select(l => new IdNameDto { Id = l.Id, Name = l.Name }).ToList(),
                UseAutoLogin = s.UseAutoLogin,
                AutoLoginGuid = s.AutoLoginGUID,
                Users = LoadAutoLoginUsers(),
            },
            Server = new ServerDto
            {
                HttpsPort = s.HttpsPort,
                UdpPort = s.UdpPort,
                WebApiKey = s.WebAPIKey,
                ManagementPort = s.ManagementPort,
                ManagementEnabled = s.ManagementEnabled,
                WhitelistOnly = s.WhitelistOnly,
                AllowAccountImport = s.AllowAccountImport,
                OverrideIp = s.OverrideIP,
                LowMemoryMode = s.LowMemoryMode,
                HasPassword = ServerPassword.IsRequired,
            },
            World = new WorldDto
            {
                DebugEnableTeams = s.DebugEnableTeams,
                NukeTimer = s.EN_07_FleeBlastTimer.ToString(),
                HungerThirstRate = s.HungerThirstRateMultiplier,
                HungerThirstCanKill = s.HungerThirstCanKill,
                SaveAtNearestSpawnMarker = s.SaveAtNearestSpawnMarker,
                PersistentWorkshops = s.PersistentWorkshops,
                HalloweenDecorations = s.HalloweenDecorations,
                ChristmasDecorations = s.ChristmasDecorations,
                RestoreWhitespringRooms = s.RestoreWhitespringRooms,
                EnableVault94Raids = s.EnableVault94Raids,
                EnableVault96Raids = s.EnableVault96Raids,
                Vault94Mission = s.Vault94Mission,
                Vault96Mission = s.Vault96Mission,
                ProfileClient = s.ProfileClient,
                WeatherTypes = Enum.GetNames(typeof(Server76.Logic.World.Managers.WeatherTypes)).ToList(),
                WeatherForest = s.WeatherDefaultForest,
                WeatherSavage = s.WeatherDefaultSavageDivide,
                WeatherCranberry = s.WeatherDefaultCranberryBog,
                WeatherToxic = s.WeatherDefaultToxicValley,
                WeatherMire = s.WeatherDefaultMire,
                WeatherAshheap = s.WeatherDefaultAshheap,
            },
            Nw = new NwDto
            {
                Mods = s.Mods,
                MinPlayers = s.NWMinPlayers,
                StartCircle = s.NWStartCircle,
                DisableEndMatch = s.NWDisableEndMatch,
                Disable10OrLess = s.NWDisable10orLess,
                Disable2OrLess = s.NWDisable2orLess,
                DisableStationaryStorm = s.NWDisableStationaryStormDamage,
                DisableMovingStorm = s.NWDisableMovingStormDamage,
                BabylonAI = s.BabylonAI,
                ForcedMap0 = ClampMapIndex(s.NWForcedMap0),
                ForcedMap1 = ClampMapIndex(s.NWForcedMap1),
                MapNames = Server76.Logic.World.Babylon.BabylonConstants.ModMapNames.ToList(),
            },
            DailyOps = new DailyOpsDto
            {
                LocationIndex = s.DailyOpsLocationIndex.ToString(),
                WaveKeywordIndex = s.DailyOpsEnemyWaveKeywordIndex.ToString(),
                MutationSpellIndex = s.DailyOpsEnemyMutationSpellIndex.ToString(),
            },
            Seasons = new SeasonsDto
            {
                SeasonNumber = s.SeasonNumber,
                Rewards = (s.SeasonRewards ?? [])
                    .Where(r => r != null)
                    .Select(r => new SeasonRewardDto
                    {
                        SeasonNumber = r.SeasonNumber,
                        Rank = r.Rank,
                        FormId = r.FormId,
                        Name = r.Name,
                        Quantity = r.Quantity,
                        IsCurrency = r.Type == SeasonRewardType.Currency,
                    })
                    .ToList(),
            },
            Mods = LoadMods(),
            Discord = new DiscordDto
            {
                Enabled = s.EnableDiscordBot,
                ApiKey = s.DiscordAPIKey,
            },
            Motd = new MotdDto
            {
                ServerMessageOfTheDay = s.ServerMessageOfTheDay,
                Title = s.MOTD.Title,
                PreLoginText = s.MOTD.PreLoginText,
                MainLoginText = s.MOTD.MainLoginText,
                ImageUrl = s.MOTD.ImageURL,
                MainMenuMusic = s.MOTD.MainMenuMusic ?? "",
                Notifications = s.MOTD.Notifications
                    .Select(n => new MotdBlockDto
                    {
                        LargeImageUrl = n.LargeImageURL,
                        SmallImageUrl = n.SmallImageURL,
                        HeaderText = n.HeaderText,
                        SubHeaderText = n.SubHeaderText,
                        FooterText = n.FooterText,
                        BodyText = n.BodyText,
                        MoreInfoUrl = n.MoreInfoURL,
                    })
                    .ToList(),
                MainMenuMusicOptions = Server76.Logic.ESM.BA2MusicCatalog.GetMusicTracks(
                    Path.Combine(s.GameDirectory ?? "", "Data")),
            },
            Cheats = new CheatsDto
            {
                GodMode = s.GodMode,
                WeightCheat = s.WeightCheat,
                AllowNpcSwimming = s.AllowNpcSwimming,
            },
        };
    }

    /// <summary>
    /// Builds the auto-login user list from the AccountService. Any exception, such as a missing
    /// service, is logged at debug level and the users collected so far are returned, possibly
    /// none, so GetAll still succeeds.
    /// </summary>
    private static List<AutoLoginUserDto> LoadAutoLoginUsers()
    {
        var users = new List<AutoLoginUserDto>();
        try
        {
            var accountService = ServiceHost.GetService<AccountService>();
            foreach (var account in accountService.GetAccounts())
            {
                users.Add(new AutoLoginUserDto
                {
                    Username = account.Username,
                    Guid = account.MasterUidAndBuid.ToString(),
                });
            }
        }
        catch (Exception ex)
        {
            Logging.Write(LogLevel.DEBUG, "Settings: could not load accounts for auto-login: {0}", ex.Message);
        }

        // Sorts ordinally ignoring case, so "alice" comes before "Bob" even though lowercase sorts
        // after uppercase by code.
        return users
            .OrderBy(u => u.Username, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Maps the installed game languages of the given directory to id and name pairs. SaveAll
    /// checks the chosen game language against the same catalog.
    /// </summary>
    public List<IdNameDto> GetGameLanguages(string gameDirectory) =>
        GameLanguageCatalog.GetLanguages(gameDirectory)
            .Select(l => new IdNameDto { Id = l.Id, Name = l.Name })
            .ToList();

    /// <summary>
    /// Builds the mod section of GetAll and prepares the ModManager that SaveAll later uses.
    /// </summary>
    private ModsDto LoadMods()
    {
        try
        {
            // A fresh manager is created and initialised over ServerDataPath/Mods on every call,
            // replacing any earlier one.
            modManager = new ModManager();
            modManager.Init(Path.Combine(Settings.Instance.ServerDataPath, "Mods"), null);
            // Enabled state is found by checking each mod from GetAllMods for membership in this
            // set. This works by the mod objects' own equality.
            var enabled = modManager.GetEnabledMods().ToHashSet();
            // SyncedFiles and IniValues stay null, not empty, when a mod defines none. The INI
            // category and key are null for files with no ApplyToINI.
            var mods = modManager.GetAllMods().Select(m => new ModInfoDto
            {
                ModName = m.ModName,
                Author = m.Author,
                Version = m.Version,
                Description = m.Description,
                EntryPoint = m.EntryPoint,
                Enabled = enabled.Contains(m),
                SyncedFiles = m.SyncedFiles?.Select(f => new ModSyncFileDto
                {
                    FileName = f.FileName,
                    SyncWithClient = f.SyncWithClient,
                    IniCategory = f.ApplyToINI?.Category,
                    IniKey = f.ApplyToINI?.Key,
                }).ToList(),
                IniValues = m.IniValues?.Select(v => new ModIniValueDto
                {
                    Category = v.Category,
                    Key = v.Key,
                    Value = v.Value,
                }).ToList(),
            }).ToList();

            return new ModsDto { Available = true, Mods = mods };
        }
        catch (Exception ex)
        {
            // On failure the panel still gets a mod section, with Available false and the
            // exception message. The field is cleared so SaveAll skips mod changes.
            Logging.Write(LogLevel.DEBUG, "Settings: mod list failed: {0}", ex.Message);
            modManager = null;
            return new ModsDto
            {
                Available = false,
                Error = ex.Message,
                Mods = [],
            };
        }
    }

    /// <summary>
    /// A stored forced-map index below zero or above the catalog count shows as 0. For example, -3
    /// shows as map 0.
    /// </summary>
    private static int ClampMapIndex(int value) =>
        value < 0 || value > Server76.Logic.World.Babylon.BabylonConstants.ModMapNames.Count
            ? 0
            : value;

    /// <summary>
    /// Sections of the DTO that are null are skipped and keep their stored values. The language
    /// check and node validation throw before anything changes. The management-port check throws
    /// after Nodes and General have already been applied in memory. In that case SaveSettings is
    /// never reached, so those changes are not written, and Cancel can reload them away.
    /// </summary>
    public object SaveAll(SettingsDto dto)
    {
        var s = Settings.Instance;

        // The language is checked against the catalog of the directory being saved, not the stored
        // one, and the comparison ignores case. An empty language skips the check.
        if (!string.IsNullOrEmpty(dto.General?.GameLanguage) &&
            !GameLanguageCatalog.GetLanguages(dto.General.GameDirectory)
                .Any(l => string.Equals(l.Id, dto.General.GameLanguage, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("The selected game language is not installed in this game directory.");
        }

        // When Nodes is sent, ServerMode, UdpPort and OverrideIP below are left untouched and the
        // node list governs them. When Nodes is null, those three come from the General and Server
        // sections.
        if (dto.Nodes is not null)
        {
            // All validation messages are joined by newlines into one exception, and nothing is
            // applied.
            var validationErrors = ServerNodeConfiguration.Validate(dto.Nodes);
            if (validationErrors.Count > 0)
                throw new ArgumentException(string.Join(Environment.NewLine, validationErrors));

            // The copy goes through JSON so the stored list shares no objects with the DTO.
            // EnsureDefaults then fills in any missing node values.
            s.Nodes = Json.Deserialize<List<ServerNodeSettings>>(
                Json.Serialize(dto.Nodes));
            ServerNodeConfiguration.EnsureDefaults(s);
        }

        if (dto.General is { } g)
        {
            s.GameDirectory = g.GameDirectory;
            // A null game language is stored as an empty string.
            s.GameLanguage = g.GameLanguage ?? "";
            if (!string.IsNullOrEmpty(g.LogLevel))
            {
                // Enum.Parse is case-sensitive and throws on an unknown name. The logger switches
                // level at once, before the settings are written.
                s.LogLevel = Enum.Parse<LogLevel>(g.LogLevel);
                Logging.SetLogLevel(s.LogLevel);
            }
            if (dto.Nodes is null && !string.IsNullOrEmpty(g.ServerMode))
                s.ServerMode = Enum.Parse<WorldTypes>(g.ServerMode);
            // Clamps to 0–4 before the byte cast, so 9 is stored as 4 and -2 as 0.
            s.Difficulty = (DifficultyLevel)(byte)Math.Clamp(g.Difficulty, 0, 4);
            // Any key code outside 1–254 falls back to 88. For example, both 0 and 300 are stored
            // as 88.
            s.ChatModToggleKey = g.ChatToggleKey is >= 1 and <= 254 ? g.ChatToggleKey : 88;
            // Only the exact strings "Local" and "LAN" select those modes. Anything else,
            // including null or different casing, selects Global.
            s.RunServerAs = g.RunServerAs switch
            {
                "Local" => Settings.RunServerAsTypes.Local,
                "LAN" => Settings.RunServerAsTypes.LAN,
                _ => Settings.RunServerAsTypes.Global,
            };
            // An empty selection keeps the current UI language.
            if (!string.IsNullOrEmpty(g.SelectedLanguage))
                s.SelectedLanguage = g.SelectedLanguage;
            s.UseAutoLogin = g.UseAutoLogin;
            // The stored user is replaced only when auto-login is on and a user is selected.
            // Turning auto-login off keeps the old GUID and username.
            if (s.UseAutoLogin && g.SelectedUser is { } selectedUser)
            {
                s.AutoLoginGUID = selectedUser.Guid;
                s.AutoLoginUser = selectedUser.Username;
            }
        }

        // HTTPS port, management settings, access flags and the password are applied here. The UDP
        // port and override IP are applied only when no node list was sent.
        if (dto.Server is { } srv)
        {
            s.HttpsPort = srv.HttpsPort;
            if (dto.Nodes is null)
                s.UdpPort = srv.UdpPort;
            // The management port must be in 1–65535 and must differ from both the HTTPS port
            // being saved and LocalHttpPort. For example, HTTPS 8443 with management 8443 is
            // rejected.
            if (srv.ManagementPort is < 1 or > 65535 ||
                srv.ManagementPort == srv.HttpsPort ||
                srv.ManagementPort == s.LocalHttpPort)
            {
                throw new ArgumentException("Invalid management port.");
            }

            s.ManagementPort = srv.ManagementPort;
            s.ManagementEnabled = srv.ManagementEnabled;
            s.WhitelistOnly = srv.WhitelistOnly;
            s.AllowAccountImport = srv.AllowAccountImport;
            // The API key is stored as sent, including null or empty.
            s.WebAPIKey = srv.WebApiKey;
            // The override IP is trimmed, and null becomes an empty string.
            if (dto.Nodes is null)
                s.OverrideIP = srv.OverrideIp?.Trim() ?? "";
            s.LowMemoryMode = srv.LowMemoryMode;
            // ClearPassword takes priority over a new password. Either change is followed by
            // ServerAccessControl.RevokeAll. An empty password with ClearPassword off leaves the
            // current password and grants as they are.
            if (srv.ClearPassword)
            {
                ServerPassword.Clear();
                Server76.Logic.NetworkHandling.ServerAccessControl.RevokeAll();
            }
            else if (!string.IsNullOrEmpty(srv.ServerPassword))
            {
                ServerPassword.Set(srv.ServerPassword);
                Server76.Logic.NetworkHandling.ServerAccessControl.RevokeAll();
            }
        }

        if (dto.World is { } w)
        {
            s.DebugEnableTeams = w.DebugEnableTeams;
            // The rate multiplier is clamped to 0–10, so 25 is stored as 10 and -1 as 0.
            s.HungerThirstRateMultiplier = Math.Clamp(w.HungerThirstRate, 0f, 10f);
            s.HungerThirstCanKill = w.HungerThirstCanKill;
            s.SaveAtNearestSpawnMarker = w.SaveAtNearestSpawnMarker;
            s.PersistentWorkshops = w.PersistentWorkshops;
            s.HalloweenDecorations = w.HalloweenDecorations;
            s.ChristmasDecorations = w.ChristmasDecorations;
            s.RestoreWhitespringRooms = w.RestoreWhitespringRooms;
            s.EnableVault94Raids = w.EnableVault94Raids;
            s.EnableVault96Raids = w.EnableVault96Raids;
            // Mission values are clamped to -1..3 for Vault 94 and -1..2 for Vault 96.
            s.Vault94Mission = Math.Clamp(w.Vault94Mission, -1, 3);
            s.Vault96Mission = Math.Clamp(w.Vault96Mission, -1, 2);
            // Text that does not parse as an unsigned integer, such as "abc" or "-5", keeps the
            // current timer.
            if (!string.IsNullOrEmpty(w.NukeTimer) && uint.TryParse(w.NukeTimer, out var timer))
                s.EN_07_FleeBlastTimer = timer;
            // Empty weather fields keep the previous defaults. Non-empty values are stored without
            // checking them against the WeatherTypes names.
            if (!string.IsNullOrEmpty(w.WeatherForest)) s.WeatherDefaultForest = w.WeatherForest;
            if (!string.IsNullOrEmpty(w.WeatherAshheap)) s.WeatherDefaultAshheap = w.WeatherAshheap;
            if (!string.IsNullOrEmpty(w.WeatherCranberry)) s.WeatherDefaultCranberryBog = w.WeatherCranberry;
            if (!string.IsNullOrEmpty(w.WeatherMire)) s.WeatherDefaultMire = w.WeatherMire;
            if (!string.IsNullOrEmpty(w.WeatherToxic)) s.WeatherDefaultToxicValley = w.WeatherToxic;
            if (!string.IsNullOrEmpty(w.WeatherSavage)) s.WeatherDefaultSavageDivide = w.WeatherSavage;
        }

        if (dto.Nw is { } nw)
        {
            s.Mods = nw.Mods;
            // Negative player counts and start circles are stored as 0.
            s.NWMinPlayers = nw.MinPlayers < 0 ? 0 : nw.MinPlayers;
            s.NWStartCircle = nw.StartCircle < 0 ? 0 : nw.StartCircle;
            s.NWDisableEndMatch = nw.DisableEndMatch;
            s.NWDisable10orLess = nw.Disable10OrLess;
            s.NWDisable2orLess = nw.Disable2OrLess;
            s.NWDisableStationaryStormDamage = nw.DisableStationaryStorm;
            s.NWDisableMovingStormDamage = nw.DisableMovingStorm;
            s.BabylonAI = nw.BabylonAI;
            // Negative forced-map indexes become 0, and higher values are stored as sent.
            s.NWForcedMap0 = nw.ForcedMap0 < 0 ? 0 : nw.ForcedMap0;
            s.NWForcedMap1 = nw.ForcedMap1 < 0 ? 0 : nw.ForcedMap1;
        }

        // Each index is updated only if its text parses as an unsigned integer. Otherwise the
        // current value stays.
        if (dto.DailyOps is { } d)
        {
            if (uint.TryParse(d.WaveKeywordIndex, out var wave))
                s.DailyOpsEnemyWaveKeywordIndex = wave;
            if (uint.TryParse(d.LocationIndex, out var loc))
                s.DailyOpsLocationIndex = loc;
            if (uint.TryParse(d.MutationSpellIndex, out var mut))
                s.DailyOpsEnemyMutationSpellIndex = mut;
        }

        if (dto.Seasons is { } seasons)
        {
            // Any season other than 1 is stored as 2. For example, both 0 and 3 become season 2.
            s.SeasonNumber = seasons.SeasonNumber == 1 ? 1 : 2;
            // Rewards with no FormId are dropped, and a season outside 1–2 becomes 0. The FormId
            // is normalised, so " 0x1a2b" becomes "00001A2B". A blank name falls back to that
            // normalised id, and a quantity of zero or less becomes 1.
            s.SeasonRewards = (seasons.Rewards ?? [])
                .Where(r => r != null && !string.IsNullOrWhiteSpace(r.FormId))
                .Select(r => new SeasonRewardEntry
                {
                    SeasonNumber = r.SeasonNumber is 1 or 2 ? r.SeasonNumber : 0,
                    Rank = r.Rank,
                    Type = r.IsCurrency ? SeasonRewardType.Currency : SeasonRewardType.Item,
                    FormId = NormalizeFormId(r.FormId),
                    Name = string.IsNullOrWhiteSpace(r.Name) ? NormalizeFormId(r.FormId) : r.Name,
                    Quantity = r.Quantity <= 0 ? 1 : r.Quantity,
                })
                .ToList();
        }

        // Mod selections are saved only when names were sent and an earlier GetAll left a working
        // modManager.
        if (dto.Mods?.EnabledNames != null)
        {
            modManager?.SaveEnabledMods(dto.Mods.EnabledNames);
        }

        if (dto.Discord is { } discord)
        {
            s.EnableDiscordBot = discord.Enabled;
            s.DiscordAPIKey = discord.ApiKey;
        }

        // The notifications list is rebuilt entirely from the DTO rather than merged with the
        // stored one.
        if (dto.Motd is { } m)
        {
            s.ServerMessageOfTheDay = m.ServerMessageOfTheDay;
            s.MOTD ??= new SettingsMOTD();
            s.MOTD.Title = m.Title;
            s.MOTD.PreLoginText = m.PreLoginText;
            s.MOTD.MainLoginText = m.MainLoginText;
            s.MOTD.ImageURL = m.ImageUrl;
            s.MOTD.MainMenuMusic = m.MainMenuMusic ?? "";
            s.MOTD.Notifications = (m.Notifications ?? []).Select(n => new SettingsMOTDNotifications
            {
                LargeImageURL = n.LargeImageUrl,
                SmallImageURL = n.SmallImageUrl,
                HeaderText = n.HeaderText,
                SubHeaderText = n.SubHeaderText,
                FooterText = n.FooterText,
                BodyText = n.BodyText,
                MoreInfoURL = n.MoreInfoUrl,
            }).ToList();
            // Removes blocks whose header is blank, so GetAll's empty padding blocks are not
            // stored. The loop walks backwards so RemoveAt does not shift rows it has yet to
            // visit.
            for (var i = s.MOTD.Notifications.Count - 1; i >= 0; i--)
                if (string.IsNullOrWhiteSpace(s.MOTD.Notifications[i].HeaderText))
                    s.MOTD.Notifications.RemoveAt(i);
        }

        if (dto.Cheats is { } c)
        {
            s.GodMode = c.GodMode;
            s.WeightCheat = c.WeightCheat;
            s.AllowNpcSwimming = c.AllowNpcSwimming;
        }

        // Management settings are applied from memory before the write. If ApplySettings throws,
        // SaveSettings is not reached and nothing goes to disk.
        ManagementHost.ApplySettings();
        Settings.SaveSettings();
        return new { Saved = true };
    }

    /// <summary>
    /// Discards in-memory edits, including any that SaveAll applied before it threw, by reloading
    /// the settings from disk.
    /// </summary>
    public void Cancel() => Settings.LoadSettings();

    /// <summary>
    /// Lists the reward choices as a "(default)" entry with an empty value, then ENTM, CPRD and
    /// CNCY records each sorted by EditorId. Saved rewards missing from the catalog come next, plus
    /// generated summaries of the default rewards for seasons 1 and 2.
    /// </summary>
    public object GetSeasonRewardOptions()
    {
        var options = new List<SeasonOptionDto>
        {
            new() { Display = "(default)", Value = "" },
        };
        // The keys are 8-digit hex ids compared ignoring case. A later entry with the same id
        // overwrites the earlier one here, while the options list keeps both. FormCount therefore
        // counts distinct ids.
        var lookup = new Dictionary<string, SeasonOptionDto>(StringComparer.OrdinalIgnoreCase);
        var esm = ServiceHost.GetService<Server76.Logic.Services.ServiceClasses.ESMDataService>(false, true);
        // Without an ESMDataService the catalog lists are skipped and Available is false. Saved
        // rewards and defaults are still returned.
        var hasCatalog = esm is not null;

        if (hasCatalog)
        {
            foreach (var entm in esm!
                .Query<Server76.Logic.ESM.Signatures.ENTM>(x => x.Signature == "ENTM")
                .OrderBy(x => x.EditorId))
            {
                // "X8" gives uppercase, zero-padded hex, so 0x1F becomes "0000001F". This matches
                // NormalizeFormId's output, which keeps the lookup consistent.
                var formId = entm.FormID.ToString("X8");
                // A record with a blank EditorId is shown and named by its hex id.
                var name = string.IsNullOrWhiteSpace(entm.EditorId) ? formId : entm.EditorId;
                var option = new SeasonOptionDto
                {
                    Display = name,
                    Value = formId,
                    Name = name,
                    IsCurrency = false,
                };
                options.Add(option);
                lookup[formId] = option;
            }
            // CPRD records get a "[REWARD]" prefix in the display but are not marked as currency.
            foreach (var ange in esm.Query<Server76.Logic.ESM.Signatures.CPRD>(x => x.Signature == "CPRD")
                .OrderBy(x => x.EditorId))
            {
                var formId = ange.FormID.ToString("X8");
                var name = string.IsNullOrWhiteSpace(ange.EditorId) ? formId : ange.EditorId;
                var option = new SeasonOptionDto
                {
                    Display = "[REWARD] " + name,
                    Value = formId,
                    Name = name,
                    IsCurrency = false,
                };
                options.Add(option);
                lookup[formId] = option;
            }
            // Only CNCY records are flagged IsCurrency, which SaveAll turns into
            // SeasonRewardType.Currency.
            foreach (var cncy in esm.Query<Server76.Logic.ESM.Signatures.CNCY>(x => x.Signature == "CNCY")
                .OrderBy(x => x.EditorId))
            {
                var formId = cncy.FormID.ToString("X8");
                var name = string.IsNullOrWhiteSpace(cncy.EditorId) ? formId : cncy.EditorId;
                var option = new SeasonOptionDto
                {
                    Display = "[CURRENCY] " + name,
                    Value = formId,
                    Name = name,
                    IsCurrency = true,
                };
                options.Add(option);
                lookup[formId] = option;
            }
        }

        // Keep previously selected rewards visible even if this build index was not available.
        foreach (var existing in Settings.Instance.SeasonRewards ?? [])
        {
            if (existing is null || string.IsNullOrWhiteSpace(existing.FormId))
                continue;
            // Normalising lets a stored "0x1f" match the catalog key "0000001F", so it is not
            // listed twice.
            var formId = NormalizeFormId(existing.FormId);
            if (lookup.ContainsKey(formId))
                continue;
            // A saved currency reward keeps its "[CURRENCY]" tag even when it comes only from
            // settings.
            var label = string.IsNullOrWhiteSpace(existing.Name) ? formId : existing.Name;
            if (existing.Type == SeasonRewardType.Currency)
                label = "[CURRENCY] " + label;
            // The display adds the hex id in parentheses, so these entries stand apart from
            // catalog entries with similar names.
            var option = new SeasonOptionDto
            {
                Display = label + "  (" + formId + ")",
                Value = formId,
                Name = string.IsNullOrWhiteSpace(existing.Name) ? formId : existing.Name,
                IsCurrency = existing.Type == SeasonRewardType.Currency,
            };
            options.Add(option);
            lookup[formId] = option;
        }

        // Builds 198 default entries, one per rank 1–99 for each of seasons 1 and 2.
        var defaults = new[] { 1, 2 }
            .SelectMany(season => Enumerable.Range(1, 99).Select(rank =>
            {
                var reward = Server76.Logic.Data.WebMessages.Managers.SeasonRewardCatalog.GetDefault(season, rank);
                // The quantity is Atoms when there are Atoms and no entitlements. Otherwise it is
                // the single item's amount when there is exactly one item and no currency, or the
                // single currency's amount when there is exactly one currency and no items. Any
                // other case gives 1.
                var count = reward.Atoms > 0 && reward.Entitlements.Length == 0 ? reward.Atoms
                    : reward.Items.Count == 1 && reward.Currencies.Count == 0 ? reward.Items.Values.Single()
                    : reward.Currencies.Count == 1 && reward.Items.Count == 0 ? reward.Currencies.Values.Single()
                    : 1;
                // Strips the SCORE_ prefix and a trailing "_digits", turns underscores into
                // spaces, and splits lowercase-uppercase joins. For example,
                // "SCORE_S1_ENTM_PowerArmorPaint_03" becomes "PowerArmorPaint_03", then
                // "PowerArmorPaint", then "Power Armor Paint".
                var name = System.Text.RegularExpressions.Regex.Replace(reward.Name, "^SCORE_(S[12]_ENTM_|Reward_Consumable_)", "");
                name = System.Text.RegularExpressions.Regex.Replace(name, "_\\d+$", "");
                name = name.Replace("_", " ");
                name = System.Text.RegularExpressions.Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ");
                // Appends the quantity only above 1, for example "Stimpak × 5". Notes are then
                // added for extra unlocks, Atoms alongside entitlements, and rewards with more
                // than one item or currency.
                var label = name + (count > 1 ? " × " + count : "");
                if (reward.Entitlements.Length > 1) label += $" (+{reward.Entitlements.Length - 1} other unlocks)";
                if (reward.Atoms > 0 && reward.Entitlements.Length > 0) label += $" + {reward.Atoms} Atoms";
                if (reward.Items.Count + reward.Currencies.Count > 1) label += " (multiple items)";
                return new { SeasonNumber = season, Rank = rank, Name = name, Summary = label, Quantity = count };
            }))
            .ToList();

        // RankCount matches the 1–99 range used to build Defaults.
        return new
        {
            Available = hasCatalog,
            Options = options,
            FormCount = lookup.Count,
            Defaults = defaults,
            RankCount = 99,
        };
    }

    /// <summary>
    /// Trims the text, drops a "0x" prefix and reparses as hex into 8-digit uppercase, so " 0x1a2b
    /// " becomes "00001A2B". Null gives an empty string. Text that is not hex, or overflows 32 bits
    /// such as nine digits, comes back trimmed but otherwise unchanged.
    /// </summary>
    private static string NormalizeFormId(string? formId)
    {
        var value = (formId ?? "").Trim();
        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            value = value[2..];

        return uint.TryParse(value, NumberStyles.HexNumber, null, out var parsed)
            ? parsed.ToString("X8")
            : value;
    }

    // --- Live ESM globals ---

    /// Live ESM globals: the stored override (GlobalSetting.GameValue) when
    /// present, else the record's FLTV from the ESM.
    public object GetGlobals()
    {
        var dataService = ServiceHost.GetService<ESMDataService>();
        var globs = dataService?.Query<GLOB>(item => item.Signature == "GLOB");
        // With no service or no GLOB records, the panel gets Available false and an empty row
        // list.
        if (globs is null || !globs.Any())
            return new { Available = false, Rows = new List<object>() };

        // Maps each stored override by form id. This needs one GlobalSetting row per id, since
        // ToDictionary throws on duplicate keys. SetGlobal deletes a matching row before adding
        // its own.
        var overrides = dataService!.Query<GlobalSetting>(item => true)
            .ToDictionary(g => g.Value, g => g.GameValue);

        // Rows are sorted by EditorId. A stored override replaces the record's FLTV value in
        // Current.
        var rows = globs
            .OrderBy(item => item.EditorId)
            .Select(g => new
            {
                g.EditorId,
                FormId = g.FormID,
                FormIdHex = g.FormID.ToString("X8"),
                Current = overrides.TryGetValue(g.FormID, out var o) ? o : g.Fltv,
            })
            .ToList<object>();

        return new { Available = true, Rows = rows };
    }

    /// Live nuke codes for the current week.
    public object GetNukeCodes()
    {
        var week = Server76.Logic.EventQuestsContainer.Nuke_Codes.GetCurrentWeekForDisplay();
        // No current week gives only Available false.
        if (week == null)
            return new { Available = false };

        // Each page letter is paired with the digit at the same index, so 'C' and 7 give "C-7".
        // PageDigits needs at least as many entries as PageLetters.
        var silos = week.Silos.Select(s => new
        {
            s.SiloName,
            Code = s.CodeString,
            s.Keyword,
            s.Word,
            Pages = s.PageLetters.Select((c, i) => $"{c}-{s.PageDigits[i]}").ToList(),
        }).ToList();

        // The "o" format gives round-trip ISO 8601 strings with the offset kept.
        return new
        {
            Available = true,
            week.WeekIndex,
            StartsUtc = week.StartsUtc.ToString("o"),
            EndsUtc = week.EndsUtc.ToString("o"),
            Silos = silos,
        };
    }

    /// <summary>Writes/updates a GlobalSetting row and live game value.</summary>
    public object SetGlobal(uint formId, string editorId, float value)
    {
        // Stores the override first, then pushes it into the running world when a
        // WorldStateService exists. Without one, only the stored row changes.
        var dataService = ServiceHost.GetService<ESMDataService>();

        // Only the first matching row is removed before the new one is added.
        var existing = dataService.Query<GlobalSetting>(item => item.Value == formId).FirstOrDefault();
        if (existing != null)
            dataService.Delete(existing);

        dataService.Add(new GlobalSetting
        {
            Value = formId,
            Text = editorId,
            GameValue = value,
        });

        var worldStateService = ServiceHost.GetService<WorldStateService>(false, false);
        if (worldStateService is not null)
        {
            // Queues the global-value update for the connected clients first, then raises the
            // story event. After that it reapplies enable links for this global and refreshes
            // enable state in loaded cells, all after the value has changed.
            worldStateService.QueueAll(worldStateService.GlobalValues.UpdateValueByFormId(formId, value), null);
            worldStateService.StoryManager.InvokeLCPGlobalValueEvent(true, new Server76.Logic.World.Managers.StoryManagerEventData { actor = null, objectRefID2 = formId });
            worldStateService.StoryTellers.ApplyGlobalEnableLinks(formId);
            worldStateService.CellManager.RefreshLoadedCellsEnableState();
        }

        return new { Saved = true, Message = $"Saved {editorId} = {value}" };
    }

    // --- Account and save-state editors ---

    // Record types that count as inventory items.
    private static readonly string[] ItemSignatures = ["WEAP", "ARMO", "AMMO", "ALCH", "MISC", "NOTE", "BOOK", "KEYM", "CMPO", "CNCY"];

    // Names for known currencies, used when the ESM gives no name.
    private static readonly IReadOnlyDictionary<uint, string> CurrencyNames = new Dictionary<uint, string>
    {
        [0xF] = "Caps",
        [0x003f1b3a] = "Babylon Tutorial Flag",
        [0x003f7410] = "Legendary Scrip",
        [0x003fcbb3] = "Standard Perk Card Pack",
        [0x003fcbb4] = "Gold Perk Card Pack",
        [0x0042175f] = "Tadpole Badge",
        [0x00421760] = "Possum Badge",
        [0x00538f6d] = "Beginner Perk Card Pack",
        [0x00557b22] = "Overseer Ticket",
        [0x0055c1c8] = "Gold Bullion",
        [0x005ad146] = "Perk Coin",
    };

    // A record resolved by FormID from any available ESM source.
    private sealed class ResolvedForm
    {
        public uint FormId;
        public string? EditorId;
        public string? Signature;
        public string? Name;
    }

    /// Name-level record lookup across every available ESM source: the
    /// raw ESM index, the core ESM parse, then the ESM browser's index.
    /// Null when nothing matches.
    private static ResolvedForm? ResolveFormId(uint formId)
    {
        // Form id 0 never resolves.
        if (formId == 0)
            return null;

        // 0. The raw ESM index.
        var esmService = ServiceHost.GetService<ESMService>(false, false);
        // The raw ESM index is tried first and only once it reports ready. Its hit wins over the
        // other sources.
        if (esmService?.RawEsmReady == true)
        {
            var rawForm = esmService.GetRawForm(formId);
            if (rawForm is not null)
            {
                return new ResolvedForm
                {
                    FormId = formId,
                    EditorId = rawForm.EditorId,
                    Signature = rawForm.Signature,
                    Name = esmService.GetRawName(formId),
                };
            }
        }

        // 1. Core ESM parse content.
        var dataService = ServiceHost.GetService<ESMDataService>(false, false);
        var match = dataService?.GetSignatureByFormID(formId);
        // The signature found for the id is used to fetch the full form, whose "Editorid" and
        // "Name" values are read by field name.
        if (match is { Signature: var signature })
        {
            var form = dataService!.GetSignature(formId, signature);
            if (form is not null)
            {
                return new ResolvedForm
                {
                    FormId = formId,
                    EditorId = form.GetValue<string>("Editorid"),
                    Signature = signature.ToString(),
                    Name = form.GetValue<string>("Name"),
                };
            }
        }

        // 2. Any loaded ESM's fast browse index.
        var browsedForm = EsmBrowserApi.Instance?.LookupForm(formId);
        // Tried last, and only when an EsmBrowserApi instance exists.
        if (browsedForm is not null)
        {
            return new ResolvedForm
            {
                FormId = formId,
                EditorId = browsedForm.EditorId,
                Signature = browsedForm.Signature,
                Name = EsmBrowserApi.Instance!.LookupFormName(formId),
            };
        }

        return null;
    }

    /// A hex FormID ("00000015") or an EditorID ("Caps"), resolved
    /// against every available source. Null resolution means the query
    /// did not match anything.
    private static (ResolvedForm? resolved, uint typedFormId) ResolveQuery(string query)
    {
        // A null or blank query gives no match and id 0.
        var q = (query ?? "").Trim();
        if (q.Length == 0)
            return (null, 0);

        var hex = q.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? q[2..] : q;
        uint typedFormId = 0;
        // Up to eight hex digits that are not zero count as a typed FormID. An EditorID that
        // happens to be valid hex, such as "CAFE", is tried as a FormID first and only then looked
        // up by name.
        var isHex = hex.Length <= 8 && uint.TryParse(hex, NumberStyles.HexNumber, null, out typedFormId) && typedFormId != 0;
        if (isHex && ResolveFormId(typedFormId) is { } byId)
            return (byId, typedFormId);

        // Editor IDs are resolved only through the raw ESM index.
        var esmService = ServiceHost.GetService<ESMService>(false, false);
        if (esmService?.RawEsmReady == true)
        {
            // Tries each item signature in ItemSignatures order and returns the first hit. If no
            // source can describe that id, it returns a minimal form carrying the query as
            // EditorId and the signature searched.
            foreach (var rawSignature in ItemSignatures)
            {
                var rawFormId = esmService.GetRawFormIdByEditorId(q, rawSignature);
                if (rawFormId != 0 && ResolveFormId(rawFormId) is { } rawResolved)
                    return (rawResolved, rawFormId);

                if (rawFormId != 0)
                    return (new ResolvedForm { FormId = rawFormId, EditorId = q, Signature = rawSignature }, rawFormId);
            }
        }

        // A typed hex id that no source knows is still returned, so callers can treat it as
        // unverified.
        return (null, isHex ? typedFormId : 0);
    }

    // Player data edits require the player to be offline: edits to a
    // logged-in player would be overwritten when the session saves.
    private static void EnsureOffline(uint accountId, uint playerId)
    {
        // A missing AccountService or session counts as offline, as does a disconnected session.
        var session = ServiceHost.GetService<AccountService>(false, false)?.GetSessionById(accountId, playerId);
        if (session is { IsDisconnected: false })
        {
            throw new InvalidOperationException("Player is online - edits would be overwritten. Disconnect them first.");
        }
    }

    private static Server76.Logic.Data.Models.DBModels.SaveStateModels.SaveStateActorModel LoadSave(uint accountId, uint playerId)
    {
        var save = ServiceHost.GetService<SaveStateService>().LoadPlayerObject(accountId, playerId);
        // Edits need an existing save file. A character with only a Player row cannot be edited
        // here.
        return save ?? throw new InvalidOperationException("No save state on disk for this character.");
    }

    private static void Persist(Server76.Logic.Data.Models.DBModels.SaveStateModels.SaveStateActorModel save)
    {
        ServiceHost.GetService<SaveStateService>().SavePlayerObject(save);
    }

    /// Keeps the Player row's summary fields in step with the save state.
    private static void SyncPlayerRow(Server76.Logic.Data.Models.DBModels.SaveStateModels.SaveStateActorModel save)
    {
        // Runs after Persist so the Player row's summary shows the saved values. It does nothing
        // when the row is missing or belongs to another account.
        var dataService = ServiceHost.GetService<PlayerDataService>();
        var player = dataService.Get<Player>(save.PlayerId);
        if (player is null || player.AccountId != save.AccountId)
            return;
        player.Name = save.Name;
        player.Level = save.Level;
        player.ExperiencePoints = save.XP;
        player.OverseerRank = save.OverseerRank;
        // The update time is stored as Unix seconds.
        player.Updated = DateTimeOffset.Now.ToUnixTimeSeconds();
        dataService.Update(player);
    }

    private static bool HasExtraData(Server76.Logic.Data.Models.DBModels.SaveStateModels.SaveStateActorInventoryModel item)
    {
        // An ExtraDataList that is null, empty, "[]" or the text "null" counts as no extra data.
        // Only such stacks can be merged by AddInventoryItem.
        return !(string.IsNullOrEmpty(item.ExtraDataList) || item.ExtraDataList is "[]" or "null");
    }

    /// The named inventory container inside a save state: player
    /// inventory, the stash box, or the scrap box.
    private static List<Server76.Logic.Data.Models.DBModels.SaveStateModels.SaveStateActorInventoryModel> GetContainer(Server76.Logic.Data.Models.DBModels.SaveStateModels.SaveStateActorModel save, string container) => container switch
    {
        "inventory" => save.Inventory ??= [],
        "stash" => save.Stash ??= [],
        "scrapbox" => save.ScrapBox ??= [],
        _ => throw new InvalidOperationException("Unknown container '" + container + "'."),
    };

    /// Every account with its live online state.
    public object GetAccounts()
    {
        var dataService = ServiceHost.GetService<PlayerDataService>();
        var accountService = ServiceHost.GetService<AccountService>(false, false);
        // Online is true only when the account has a session that is not disconnected.
        return dataService.GetAll<Server76.Logic.Data.Models.Account>().Select(a =>
        {
            var session = accountService?.GetSessionById(a.Id);
            return new { a.Id, a.Username, a.DisplayName, a.Role, a.IsAdmin, Online = session is { IsDisconnected: false } };
        }).ToList<object>();
    }

    public object GetAccountInfo(uint accountId)
    {
        var dataService = ServiceHost.GetService<PlayerDataService>();
        var account = dataService.Get<Server76.Logic.Data.Models.Account>(accountId);
        if (account is null)
            return new { Found = false };

        var session = ServiceHost.GetService<AccountService>(false, false)?.GetSessionById(accountId);
        // Characters counts save states on disk, not Player rows.
        var saves = ServiceHost.GetService<SaveStateService>().GetPlayerSaves(accountId);
        return new
        {
            Found = true,
            account.Id,
            account.Username,
            account.DisplayName,
            account.Role,
            account.IsAdmin,
            Guid = account.MasterUidAndBuid.ToString(),
            Characters = saves.Count,
            Online = session is { IsDisconnected: false },
        };
    }

    public object CreateAccount(string username, string password, string displayName, string role, bool isAdmin)
    {
        // A null id makes AccountAdministration.Save treat the input as a new account.
        return AccountAdministration.Save(null, new AccountInput(username, password, displayName, role, isAdmin));
    }

    /// <summary>
    /// Throws when the management host has no local URL, which the message tells the user to fix in
    /// settings.
    /// </summary>
    public string GetManagementUrl() => ManagementHost.LocalUrl
        ?? throw new InvalidOperationException("Server management is not running. Enable it in Server settings and save first.");

    /// <summary>
    /// Hex-encodes 32 random bytes from the platform's cryptographic generator into 64 uppercase
    /// characters.
    /// </summary>
    public string GenerateApiKey() => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));

    // Account row only; the password stays untouched.
    public object UpdateAccountFields(uint accountId, string username, string displayName, string role, bool isAdmin) =>
        AccountAdministration.Save(accountId, new AccountInput(username, null, displayName, role, isAdmin));

    public object ResetPassword(uint accountId, string password)
    {
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException("Password cannot be empty.");
        // Reads the current account so that username, display name, role and admin flag are sent
        // unchanged and only the password differs.
        var account = ServiceHost.GetService<PlayerDataService>().Get<Server76.Logic.Data.Models.Account>(accountId)
            ?? throw new InvalidOperationException("Account not found.");
        return AccountAdministration.Save(accountId, new AccountInput(account.Username, password, account.DisplayName, account.Role, account.IsAdmin));
    }

    public object DeleteAccount(uint accountId)
    {
        // Reports success whenever AccountAdministration.Delete returns without throwing.
        AccountAdministration.Delete(accountId);
        return new { Deleted = true };
    }

    public object GetPlayers(uint accountId)
    {
        var saveStateService = ServiceHost.GetService<SaveStateService>();
        var dataService = ServiceHost.GetService<PlayerDataService>();
        // Characters with a save state come first with HasSave true. Player rows of this account
        // with no save are then added with HasSave false, and a null name shows as "(unnamed)".
        var saves = saveStateService.GetPlayerSaves(accountId);
        // Characters with no save state on disk still show up.
        var players = saves.Select(p => new { p.PlayerId, p.Name, p.Level, HasSave = true })
            .Cast<object>()
            .ToList();
        var saved = saves.Select(s => s.PlayerId).ToHashSet();
        foreach (var player in dataService.Query<Player>(p => p.AccountId == accountId))
        {
            if (!saved.Contains(player.Id))
            {
                players.Add(new { PlayerId = player.Id, Name = player.Name ?? "(unnamed)", Level = player.Level, HasSave = false });
            }
        }

        return players;
    }

    public object DeletePlayer(uint accountId, uint playerId)
    {
        // The mutation scope is held by using until the method returns or throws, so it covers the
        // offline check and every write. Each character editor below opens it the same way.
        using var localMutation = Server76.Logic.MultiNode.SessionOwnership.EnterLocalMutation(accountId);
        EnsureOffline(accountId, playerId);
        var dataService = ServiceHost.GetService<PlayerDataService>();
        var player = dataService.Get<Player>(playerId);
        // Only a Player row belonging to this account is deleted. The save-state deletion runs
        // either way.
        if (player is not null && player.AccountId == accountId)
        {
            dataService.Delete(player);
        }

        ServiceHost.GetService<SaveStateService>().DeletePlayer(accountId, playerId);
        Logging.Write(LogLevel.INFO, "User management: deleted character {0} of account {1}", playerId, accountId);
        return new { Deleted = true };
    }

    public object GetPlayerData(uint accountId, uint playerId)
    {
        var dataService = ServiceHost.GetService<PlayerDataService>();
        var saveStateService = ServiceHost.GetService<SaveStateService>();
        var save = saveStateService.LoadPlayerObject(accountId, playerId);
        if (save is null)
            return new { Found = false };

        var session = ServiceHost.GetService<AccountService>(false, false)?.GetSessionById(accountId, playerId);
        // EditorId falls back to the hex id. The name comes from the ESM, then the known-currency
        // table, then null.
        var currencies = save.Currencies
            .Select(c =>
            {
                var resolved = ResolveFormId(c.Key);
                return new
                {
                    FormId = c.Key,
                    FormIdHex = c.Key.ToString("X8"),
                    EditorId = resolved?.EditorId ?? c.Key.ToString("X8"),
                    Name = CurrencyName(c.Key, resolved?.Name),
                    Amount = c.Value,
                };
            })
            .ToList();

        // The location is sent as 8-digit hex, and the three containers are built as indexed rows
        // for the editors below.
        return new
        {
            Found = true,
            Online = session is { IsDisconnected: false },
            Name = save.Name,
            Level = save.Level,
            XP = save.XP,
            OverseerRank = save.OverseerRank,
            AccountName = dataService.Get<Server76.Logic.Data.Models.Account>(save.AccountId)?.DisplayName,
            BaseHealth = save.BaseHealth,
            Health = save.Health,
            Position = save.Position,
            Rotation = save.Rotation,
            LocationId = save.LocationId.ToString("X8"),
            Currencies = currencies,
            Inventory = BuildInventoryRows(save.Inventory),
            Stash = BuildInventoryRows(save.Stash),
            ScrapBox = BuildInventoryRows(save.ScrapBox),
        };
    }

    public object UpdatePlayerFields(uint accountId, uint playerId, string name, int level, int xp, int overseerRank, float health, float baseHealth, float[] position)
    {
        using var localMutation = Server76.Logic.MultiNode.SessionOwnership.EnterLocalMutation(accountId);
        EnsureOffline(accountId, playerId);
        var save = LoadSave(accountId, playerId);
        // The name is trimmed, and an empty result throws before anything is changed.
        name = (name ?? "").Trim();
        if (name.Length == 0)
            throw new InvalidOperationException("Name cannot be empty.");

        save.Name = name;
        // XP is floored at 0, overseer rank at 1 and both health values at 1. For example, health
        // 0 is stored as 1.
        save.Level = Server76.Logic.World.Classes.Actor.NormalizePlayerLevel(level);
        save.XP = Math.Max(0, xp);
        save.OverseerRank = Math.Max(1, overseerRank);
        save.BaseHealth = Math.Max(1f, baseHealth);
        save.Health = Math.Max(1f, health);
        // The position is replaced only by exactly three finite numbers. A NaN value or a
        // two-element array keeps the old position.
        if (position is { Length: 3 } && position.All(float.IsFinite))
            save.Position = position; // Rotation deliberately untouched
        Persist(save);
        SyncPlayerRow(save);
        return new { Saved = true };
    }

    public object SetCurrency(uint accountId, uint playerId, uint formId, uint amount)
    {
        using var localMutation = Server76.Logic.MultiNode.SessionOwnership.EnterLocalMutation(accountId);
        EnsureOffline(accountId, playerId);
        var save = LoadSave(accountId, playerId);
        (save.Currencies ??= [])[formId] = amount;
        Persist(save);
        return new { Saved = true };
    }

    public object RemoveCurrency(uint accountId, uint playerId, uint formId)
    {
        using var localMutation = Server76.Logic.MultiNode.SessionOwnership.EnterLocalMutation(accountId);
        EnsureOffline(accountId, playerId);
        var save = LoadSave(accountId, playerId);
        // A missing currency or dictionary changes nothing, but the save is still written.
        save.Currencies?.Remove(formId);
        Persist(save);
        return new { Saved = true };
    }

    // Every CNCY record the loaded ESM knows about, plus the known
    // currencies, so granting a currency is a dropdown pick.
    public object GetCurrencyTypes()
    {
        var esmService = ServiceHost.GetService<ESMService>(false, false);
        var rawReady = esmService?.RawEsmReady == true;
        // The known currencies are always listed, even without the raw ESM. Distinct removes
        // overlap with the ESM ids, and id 0 is excluded.
        var ids = CurrencyNames.Keys.AsEnumerable();
        if (rawReady)
        {
            ids = ids.Concat(esmService!.GetRawFormIdsByType("CNCY"));
        }
        var rows = ids.Distinct().Where(id => id != 0).Select(id =>
        {
            var resolved = ResolveFormId(id);
            return new
            {
                FormId = id,
                FormIdHex = id.ToString("X8"),
                EditorId = resolved?.EditorId,
                Name = CurrencyName(id, resolved?.Name),
            };
        }).OrderBy(r => r.Name ?? r.EditorId)
          .ToList<object>();

        return new { Available = true, Rows = rows };
    }

    public object LookupForm(string query)
    {
        var (resolved, typedFormId) = ResolveQuery(query);
        if (resolved is not null)
        {
            // A form with no signature counts as an item, which matches AddInventoryItem accepting
            // it.
            return new
            {
                Found = true,
                resolved.FormId,
                FormIdHex = resolved.FormId.ToString("X8"),
                resolved.EditorId,
                resolved.Signature,
                resolved.Name,
                IsItem = resolved.Signature is null || ItemSignatures.Contains(resolved.Signature),
            };
        }

        // An unmatched typed hex id is echoed back flagged Unverified. Text that is neither gives
        // id 0 and no hex.
        return new
        {
            Found = false,
            FormId = typedFormId,
            FormIdHex = typedFormId != 0 ? typedFormId.ToString("X8") : null,
            Unverified = typedFormId != 0,
        };
    }

    public object AddInventoryItem(uint accountId, uint playerId, string container, string query, uint count)
    {
        using var localMutation = Server76.Logic.MultiNode.SessionOwnership.EnterLocalMutation(accountId);
        EnsureOffline(accountId, playerId);
        var (resolved, typedFormId) = ResolveQuery(query);
        // Unverified typed ids are accepted. Only forms known to have a signature outside
        // ItemSignatures are rejected.
        if (resolved is null && typedFormId == 0)
            throw new InvalidOperationException("'" + query + "' is not a FormID, and no loaded ESM source knows it as an EditorID.");
        if (resolved?.Signature is not null && !ItemSignatures.Contains(resolved.Signature))
            throw new InvalidOperationException(resolved.Signature + " records are not inventory items.");

        var itemId = resolved?.FormId ?? typedFormId;
        // A count of 0 is treated as 1.
        if (count == 0) count = 1;
        var save = LoadSave(accountId, playerId);
        var items = GetContainer(save, container);
        // Adds only to a stack that is not equipped and has no extra data. For example, adding 5
        // to a plain stack of 10 gives 15, while an equipped copy or one with extra data leads to
        // a new row.
        var existing = items.FirstOrDefault(i => i.ItemFormID == itemId && !i.IsEquipped && !HasExtraData(i));
        if (existing is not null)
        {
            existing.Count += count;
        }
        else
        {
            items.Add(new Server76.Logic.Data.Models.DBModels.SaveStateModels.SaveStateActorInventoryModel { ItemFormID = itemId, Count = count, ExtraDataList = "" });
        }
        Persist(save);
        return new { Saved = true, FormId = itemId };
    }

    public object UpdateInventoryItem(uint accountId, uint playerId, string container, int index, uint expectedFormId, uint count)
    {
        using var localMutation = Server76.Logic.MultiNode.SessionOwnership.EnterLocalMutation(accountId);
        EnsureOffline(accountId, playerId);
        var save = LoadSave(accountId, playerId);
        var items = GetContainer(save, container);
        // The index and expected form id both have to match, so an edit aimed at a row that moved
        // since the panel read it is refused.
        if (index < 0 || index >= items.Count || items[index].ItemFormID != expectedFormId)
            throw new InvalidOperationException("Row changed on disk - refresh and retry.");

        // count 0 removes the row outright
        if (count == 0)
            items.RemoveAt(index);
        else
            items[index].Count = count;
        Persist(save);
        return new { Saved = true };
    }

    public object RemoveInventoryItem(uint accountId, uint playerId, string container, int index, uint expectedFormId)
    {
        using var localMutation = Server76.Logic.MultiNode.SessionOwnership.EnterLocalMutation(accountId);
        EnsureOffline(accountId, playerId);
        var save = LoadSave(accountId, playerId);
        var items = GetContainer(save, container);
        if (index < 0 || index >= items.Count || items[index].ItemFormID != expectedFormId)
            throw new InvalidOperationException("Row changed on disk - refresh and retry.");

        // Later rows shift down by one, so indexes the panel holds are stale until it rereads the
        // data.
        items.RemoveAt(index);
        Persist(save);
        return new { Saved = true };
    }

    private static List<object> BuildInventoryRows(List<Server76.Logic.Data.Models.DBModels.SaveStateModels.SaveStateActorInventoryModel>? inventoryData)
    {
        var inventory = new List<object>();
        // A null container gives no rows. Index is the list position that the update and remove
        // calls check against.
        for (var i = 0; i < (inventoryData?.Count ?? 0); i++)
        {
            var item = inventoryData![i];
            var resolved = ResolveFormId(item.ItemFormID);
            inventory.Add(new
            {
                Index = i,
                FormId = item.ItemFormID,
                FormIdHex = item.ItemFormID.ToString("X8"),
                EditorId = resolved?.EditorId,
                Name = resolved?.Name,
                Signature = resolved?.Signature,
                item.Count,
                HasExtra = HasExtraData(item),
                item.IsEquipped,
            });
        }
        return inventory;
    }

    /// Granted-currency name: the ESM name when the engine knows it,
    /// else this table's name, else null.
    private static string? CurrencyName(uint formId, string? esmName) =>
        string.IsNullOrWhiteSpace(esmName) ? CurrencyNames.GetValueOrDefault(formId) : esmName;
}
