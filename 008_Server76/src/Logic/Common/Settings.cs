using System.Text.Json.Serialization;
using Server76.Common;

namespace Server76.Logic.Common;

/// <summary>
/// The process-wide settings, kept as JSON in one file (Server76Settings.json beside the
/// executable unless ConfigureFile names another).
/// </summary>
public static class Settings
{
    /// <summary>
    /// Lan, Global and Dedicated are other spellings of LAN and Internet.
    /// </summary>
    public enum RunServerAsTypes
    {
        Local = 0,
        LAN = 1,
        Lan = LAN,
        Internet = 2,
        Global = Internet,
        Dedicated = Internet,
        Remote = 3,
        Helper = 4,
    }

    private static SettingsFileStore store = new(Path.Combine(AppContext.BaseDirectory, "Server76Settings.json"));

    public static SettingsContainer Instance { get; private set; } = new SettingsContainer();

    // The store last loaded, and whether its file could not be read.
    private static SettingsFileStore loadedStore;
    private static bool unreadable;

    public static string FilePath => store.Path;

    /// <summary>
    /// Later loads and saves use this file; with writeBackup, each save first copies the old file
    /// to a .bak beside it.
    /// </summary>
    public static void ConfigureFile(string path, bool writeBackup = true)
    {
        store = new SettingsFileStore(path, writeBackup);
    }

    /// <summary>
    /// A missing file gives the defaults and writes them; a file that does not parse is logged and
    /// the defaults are used without overwriting it: saves leave it alone until a load reads it. A
    /// reload of the same file keeps the LocalHttpPort and ExternalIP the program picked at run time.
    /// </summary>
    public static void LoadSettings(bool verbose = true)
    {
        SettingsContainer loaded, previous = loadedStore == store ? Instance : null;
        loadedStore = store;
        unreadable = false;
        try
        {
            loaded = store.Load();
        }
        catch (Exception ex)
        {
            Logging.Write(LogLevel.Error, "Settings: {0} could not be read: {1}", store.Path, ex.Message);
            loaded = new SettingsContainer();
            unreadable = true;
        }

        Instance = loaded ?? new SettingsContainer();
        if (previous != null) (Instance.LocalHttpPort, Instance.ExternalIP) = (previous.LocalHttpPort, previous.ExternalIP);
        if (unreadable) return;
        Logging.LogVerbosity = Instance.LogLevel;
        if (verbose) Logging.Write(LogLevel.Informational, "Settings loaded from {0}", store.Path);
        if (loaded == null) SaveSettings(verbose);
    }

    /// <summary>
    /// While a node profile is overlaid, the file gets the settings as they are without it.
    /// </summary>
    public static void SaveSettings(bool verbose = true)
    {
        if (unreadable)
        {
            Logging.Write(LogLevel.Error, "Settings: {0} could not be read, so it is not saved over", store.Path);
            return;
        }

        store.Save(Instance.ActiveNodeProfile?.ForPersistence() ?? Instance);
        if (verbose) Logging.Write(LogLevel.Informational, "Settings saved to {0}", store.Path);
    }
}

/// <summary>
/// One settings file as JSON. Saves go through a temporary file, so a crash never leaves half a
/// file behind.
/// </summary>
public class SettingsFileStore(string path, bool writeBackup = true)
{
    public string Path { get; } = System.IO.Path.GetFullPath(path);

    /// <summary>Null when the file is not there.</summary>
    public SettingsContainer Load() => File.Exists(Path) ? Json.Deserialize<SettingsContainer>(File.ReadAllText(Path)) : null;

    public void Save(SettingsContainer settings)
    {
        string directory = System.IO.Path.GetDirectoryName(Path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        if (writeBackup && File.Exists(Path)) File.Copy(Path, Path + ".bak", true);
        string temp = Path + ".tmp";
        File.WriteAllText(temp, Json.Serialize(settings));
        File.Move(temp, Path, true);
    }
}

public class SettingsContainer
{
    // Files and folders
    public string GameDirectory { get; set; } = "";
    public string GameExecutable { get; set; } = "Fallout76.exe";
    public string DataDirectory { get; set; }
    public string ServerDataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "ServerData");
    public string CacheDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "Cache");
    public string Locale { get; set; } = "en";
    public string SelectedLanguage { get; set; } = "en";
    public string GameLanguage { get; set; } = "";
    public LogLevel LogLevel { get; set; } = LogLevel.Informational;
    public bool EULAAccepted { get; set; }
    public bool IsServer { get; set; }
    public int ESMCacheBudgetMB { get; set; } = 512;
    public bool LowMemoryMode { get; set; }

    // Network
    public Settings.RunServerAsTypes RunServerAs { get; set; } = Settings.RunServerAsTypes.Local;
    public int HttpsPort { get; set; } = 2102;
    public int UdpPort { get; set; } = 7600;
    public int LocalHttpPort { get; set; }
    public string ExternalIP { get; set; } = "0.0.0.0";
    public string OverrideIP { get; set; } = "";
    public int PeerTimeoutSeconds { get; set; } = 60;
    public int SnapshotRate { get; set; } = 30;
    public int RMSGSlotSize { get; set; } = 3;
    public int RMSGMsgBudget { get; set; } = 64;
    public int RMSGByteBudget { get; set; } = 16000;
    public bool DebugDisableCompression { get; set; }
    public string ServerPassword { get; set; } = "";

    // Management and accounts
    public bool ManagementEnabled { get; set; }
    public int ManagementPort { get; set; } = 8080;
    public string WebAPIKey { get; set; }
    public bool WhitelistOnly { get; set; }
    public bool AllowAccountImport { get; set; } = true;
    public bool CreateAccountOnNonExist { get; set; }
    public bool UseAutoLogin { get; set; }
    public string AutoLoginGUID { get; set; } = "";
    public string AutoLoginUser { get; set; } = "";
    public bool UseProfanityFilter { get; set; }
    public bool EnableDiscordBot { get; set; }
    public string DiscordAPIKey { get; set; } = "";

    // Updates
    public bool CheckForUpdates { get; set; } = true;
    public bool NotifyOnUpdate { get; set; } = true;
    public bool AutoUpdate { get; set; }
    public string UpdateServer { get; set; } = "";
    public string DiffServer { get; set; } = "";

    // Nodes
    public WorldTypes ServerMode { get; set; } = WorldTypes.Adventure;
    public List<ServerNodeSettings> Nodes { get; set; } = [];
    public string NodeDisplayName { get; set; } = "";
    public List<string> NodeEsmFiles { get; set; }
    public List<string> NodePlugins { get; set; }
    public string NodeRegistrationKey { get; set; } = "";
    public SecondaryNodeSettings SecondaryNode { get; set; }

    [JsonIgnore]
    public RuntimeNodeProfile ActiveNodeProfile { get; set; }

    // World
    public bool Mods { get; set; } = true;
    public DifficultyLevel Difficulty { get; set; } = DifficultyLevel.Normal;
    public int ChatModToggleKey { get; set; } = 88;
    public string StartLocation { get; set; } = "";
    public bool OverrideStartLocation { get; set; }
    public double MaxCellTime { get; set; } = 10;
    public double UnloadCellAfterMinutes { get; set; } = 10;
    public bool DebugEnableTeams { get; set; }
    public bool DebugLogBehaviorSequences { get; set; }
    public uint EN_07_FleeBlastTimer { get; set; } = 180;
    public float HungerThirstRateMultiplier { get; set; } = 1f;
    public bool HungerThirstCanKill { get; set; }
    public bool SaveAtNearestSpawnMarker { get; set; }
    public bool PersistentWorkshops { get; set; }
    public bool HalloweenDecorations { get; set; }
    public bool ChristmasDecorations { get; set; }
    public bool RestoreWhitespringRooms { get; set; }
    public bool EnableVault94Raids { get; set; } = true;
    public bool EnableVault96Raids { get; set; } = true;
    public int Vault94Mission { get; set; } = -1;
    public int Vault96Mission { get; set; } = -1;
    public bool ProfileClient { get; set; }
    public string WeatherDefaultForest { get; set; } = "DefaultWeather";
    public string WeatherDefaultSavageDivide { get; set; } = "DefaultWeather";
    public string WeatherDefaultCranberryBog { get; set; } = "DefaultWeather";
    public string WeatherDefaultToxicValley { get; set; } = "DefaultWeather";
    public string WeatherDefaultMire { get; set; } = "DefaultWeather";
    public string WeatherDefaultAshheap { get; set; } = "DefaultWeather";
    public uint DailyOpsLocationIndex { get; set; }
    public uint DailyOpsEnemyWaveKeywordIndex { get; set; }
    public uint DailyOpsEnemyMutationSpellIndex { get; set; }
    public bool GodMode { get; set; }
    public bool WeightCheat { get; set; }
    public bool AllowNpcSwimming { get; set; }

    // Battle royale
    public int NWMinPlayers { get; set; } = 1;
    public int NWStartCircle { get; set; }
    public bool NWDisableEndMatch { get; set; }
    public bool NWDisable10orLess { get; set; }
    public bool NWDisable2orLess { get; set; }
    public bool NWDisableStationaryStormDamage { get; set; }
    public bool NWDisableMovingStormDamage { get; set; }
    public bool BabylonAI { get; set; }
    public int NWForcedMap0 { get; set; }
    public int NWForcedMap1 { get; set; }

    // Seasons and messages
    public int SeasonNumber { get; set; } = 1;
    public List<SeasonRewardEntry> SeasonRewards { get; set; } = [];
    public string ServerMessageOfTheDay { get; set; } = "";
    public SettingsMOTD MOTD { get; set; } = new SettingsMOTD();
}

public class SettingsMOTD
{
    public string Title { get; set; } = "";
    public string PreLoginText { get; set; } = "";
    public string MainLoginText { get; set; } = "";
    public string ImageURL { get; set; } = "";
    public string MainMenuMusic { get; set; } = "";
    public List<SettingsMOTDNotifications> Notifications { get; set; } = [];
}

public class SettingsMOTDNotifications
{
    public string LargeImageURL { get; set; } = "";
    public string SmallImageURL { get; set; } = "";
    public string HeaderText { get; set; } = "";
    public string SubHeaderText { get; set; } = "";
    public string FooterText { get; set; } = "";
    public string BodyText { get; set; } = "";
    public string MoreInfoURL { get; set; } = "";
}

/// <summary>
/// SeasonNumber 0 applies to every season.
/// </summary>
public class SeasonRewardEntry
{
    public int SeasonNumber { get; set; }
    public int Rank { get; set; }
    public SeasonRewardType Type { get; set; }
    public string FormId { get; set; }
    public string Name { get; set; }
    public int Quantity { get; set; } = 1;
}

/// <summary>
/// One world this host runs. The first enabled entry is the primary (master) world.
/// </summary>
public class ServerNodeSettings
{
    public string Id { get; set; }
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public WorldTypes WorldType { get; set; } = WorldTypes.Adventure;
    public int UdpPort { get; set; }
    public string AdvertisedHost { get; set; } = "";
    public string ServerKey { get; set; } = "";
    public List<string> EsmFiles { get; set; }
    public List<string> Plugins { get; set; }
}

/// <summary>
/// Set on a process that runs as a secondary node of a master at MasterUrl.
/// </summary>
public class SecondaryNodeSettings
{
    public string NodeId { get; set; }
    public string MasterUrl { get; set; }
    public string Key { get; set; }
    public string CertificateSha256 { get; set; }
    public bool Supervised { get; set; }

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(NodeId)) throw new ArgumentException("Secondary node id is required.");
        if (string.IsNullOrEmpty(Key)) throw new ArgumentException("Secondary node key is required.");
        if (!Uri.TryCreate(MasterUrl, UriKind.Absolute, out Uri uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            throw new ArgumentException("Secondary node master URL must be an absolute http(s) URL.");
    }
}

public static class ServerNodeConfiguration
{
    public const string PrimaryNodeId = "master";

    /// <summary>
    /// Settings with no node list get one primary node built from the flat fields. Nodes without
    /// an id or a port get one.
    /// </summary>
    public static void EnsureDefaults(SettingsContainer settings)
    {
        settings.Nodes ??= [];
        settings.Nodes.RemoveAll(n => n is null);
        if (settings.Nodes.Count == 0)
        {
            settings.Nodes.Add(new ServerNodeSettings
            {
                Id = PrimaryNodeId,
                Name = settings.NodeDisplayName ?? "",
                WorldType = settings.ServerMode,
                UdpPort = settings.UdpPort,
                AdvertisedHost = settings.OverrideIP ?? "",
            });
        }

        for (int i = 0; i < settings.Nodes.Count; i++)
        {
            ServerNodeSettings node = settings.Nodes[i];
            if (string.IsNullOrWhiteSpace(node.Id)) node.Id = i == 0 ? PrimaryNodeId : $"node{i}";
            if (node.UdpPort == 0) node.UdpPort = settings.UdpPort + i;
            node.Name ??= "";
            node.AdvertisedHost ??= "";
        }
    }

    /// <summary>
    /// Returns one message per problem; an empty list means the nodes are valid.
    /// </summary>
    public static List<string> Validate(IEnumerable<ServerNodeSettings> nodes)
    {
        var errors = new List<string>();
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ports = new HashSet<int>();
        foreach (ServerNodeSettings node in nodes ?? [])
        {
            if (node is null)
            {
                errors.Add("A node entry is empty.");
                continue;
            }

            if (string.IsNullOrWhiteSpace(node.Id) || node.Id.Length > 64)
                errors.Add("Node ID must have 1 to 64 characters.");
            else if (!ids.Add(node.Id))
                errors.Add($"Node ID {node.Id} is used twice.");

            if (node.UdpPort is < 1 or > 65535)
                errors.Add($"Node {node.Id}: UDP port must be between 1 and 65535.");
            else if (node.Enabled && !ports.Add(node.UdpPort))
                errors.Add($"Node {node.Id}: UDP port {node.UdpPort} is used twice.");

            if (node.WorldType == WorldTypes.Invalid || !Enum.IsDefined(node.WorldType))
                errors.Add($"Node {node.Id}: world type is not valid.");
        }

        return errors;
    }

    /// <summary>
    /// Copies the node's world type, port, host, name and plugin lists over the flat settings.
    /// </summary>
    public static void ApplyProfile(SettingsContainer settings, string nodeId)
    {
        EnsureDefaults(settings);
        ServerNodeSettings node = settings.Nodes.FirstOrDefault(n => string.Equals(n.Id, nodeId, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"No node profile named {nodeId}.");
        settings.ServerMode = node.WorldType;
        settings.UdpPort = node.UdpPort;
        if (!string.IsNullOrWhiteSpace(node.AdvertisedHost)) settings.OverrideIP = node.AdvertisedHost;
        if (!string.IsNullOrWhiteSpace(node.Name)) settings.NodeDisplayName = node.Name;
        if (node.EsmFiles is not null) settings.NodeEsmFiles = node.EsmFiles.ToList();
        if (node.Plugins is not null) settings.NodePlugins = node.Plugins.ToList();
    }
}
