using Jint.Native.Function;
using Jint.Native.Object;
using Jint.Native;
using Server76.Logic.Common;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Text.Json.Serialization;

namespace Server76.Logic.ModSupport
{
    /// <summary>
    /// Manifest of one mod, read from JSON. Members marked JsonIgnore are set at runtime and are
    /// never read from the manifest.
    /// </summary>
    public class ModEntry
    {
        public string? ModName { get; set; }
        public string? Author { get; set; }
        public string? Description { get; set; }
        public string? EntryPoint { get; set; }
        public bool RequiresFSE { get; set; } = false;
        public List<ModSyncFileEntry>? SyncedFiles { get; set; } = null;
        public List<ModSyncSettingEntry>? IniValues { get; set; } = null;
        public string? Version { get; set; } = null;

        public string? ModPath { get; set; }

        public ModSyncFileEntryINI? ApplyToINI { get; set; }
        public List<string>? EsmDefinitions { get; set; } = null;
        /// <summary>
        /// Game mode names (WorldTypes) that activate this mod.
        /// Empty or null means all modes (backward compatible).
        /// </summary>
        public List<string>? GameModes { get; set; } = null;

        [JsonIgnore]
        public ModContext? Context { get; private set; } = null;

        /// <summary>Whether this mod was enabled by the user.</summary>
        [JsonIgnore]
        public bool Enabled { get; set; }

        /// <summary>True if this mod was generated from a standard .esp file (not a user-authored mod).</summary>
        public bool IsGenerated { get; set; } = false;

        /// <summary>
        /// Optional explicit client plugin load order.
        /// </summary>
        public List<string>? ClientPluginLoadOrder { get; set; } = null;

        public bool SupportsMode(WorldTypes mode)
        {
            // A missing or empty list matches every mode.
            if (GameModes == null || GameModes.Count == 0) return true;
            // Names are matched case-insensitively. A name that does not parse as a WorldTypes
            // value is skipped rather than reported, so a list of only unknown names matches no
            // mode. Enum.TryParse also accepts numeric strings, so "2" matches the mode with that
            // value.
            return GameModes.Any(m => Enum.TryParse<WorldTypes>(m, ignoreCase: true, out var parsed) && parsed == mode);
        }

        /// <summary>Default true.</summary>
        [JsonIgnore]
        public bool ModeActive { get; set; } = true;

        public void CreateContext(WorldStateService worldState, string directory, ModEventBus events, ModCommandRegistry? commands = null)
        {
            // The server data path is removed wherever it appears in the string, not only as a
            // prefix. GetESMESPFiles relies on ModPath, so this must run first.
            ModPath = directory.Replace(Settings.Instance.ServerDataPath, "");
            // With no EntryPoint the mod has no script, and Context stays null.
            if (!string.IsNullOrWhiteSpace(EntryPoint))
                Context = new ModContext(Path.Combine(directory, EntryPoint), worldState, events, ModName, commands);
        }

        public override string ToString()
        {
            // Without FSE the string keeps a trailing space.
            return $"{ModName} {Version} {(RequiresFSE ? "(FSE)" : "")}";
        }


        /// <summary>
        /// The list is null when the mod declares no synced files. Paths are joined onto ModPath,
        /// so CreateContext must have run.
        /// </summary>
        public (string?, List<string>?) GetESMESPFiles()
        {
            if (SyncedFiles != null)
            {
                return (ModName, SyncedFiles
                    .Where(x => x.FileName.Contains(".esm", StringComparison.OrdinalIgnoreCase) || x.FileName.Contains(".esl", StringComparison.OrdinalIgnoreCase) || x.FileName.Contains(".esp", StringComparison.OrdinalIgnoreCase))
                    .Select(item => Path.Combine(ModPath!, item.FileName)).ToList());
            }

            return (ModName, null);
        }
    }

    public class ModSyncFileEntry
    {
        public uint CRC { get; set; }
        public string? FileName { get; set; }
        public bool SyncWithClient { get; set; } = false;  

        public ModSyncFileEntryINI? ApplyToINI { get; set; }

        [JsonIgnore]
        public bool RegisterAsTestFile
        {
            get
            {
                // True only when the name ends in .esm, .esp or .esl, in any case. A null name
                // gives false.
                return FileName is not null && (FileName.EndsWith(".esm", StringComparison.OrdinalIgnoreCase) || FileName.EndsWith(".esp", StringComparison.OrdinalIgnoreCase) || FileName.EndsWith(".esl", StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Subdirectory on the client where this file should be installed.
        /// </summary>
        public string? TargetDir { get; set; } = null;

        /// <summary>
        /// Whether to overwrite the file on the client if it already exists
        /// with a different CRC. Default true (always update).
        /// Set to false for user-customizable files (.ini, .json) that
        /// players can edit locally and should not be overwritten on mismatch.
        /// </summary>
        public bool Overwrite { get; set; } = true;

        /// <summary>
        /// Instructions for generating this file from a patch or recipe applied to a file
        /// from the game's own archives. Generated files do not ship in the mod folder but
        /// are built on server startup/mod reload.
        /// </summary>
        public ModSyncFileBuildSpec? BuildFrom { get; set; } = null;
    }

    /// <summary>
    /// ModFileBuilder requires SourceArchive, SourceEntry and exactly one of Patch or Recipe.
    /// </summary>
    public class ModSyncFileBuildSpec
    {
        /// <summary>
        /// Path, relative to the mod folder, of a FilePatch file to apply
        /// </summary>
        public string? Patch { get; set; } = null;
        public string? Recipe { get; set; } = null;
        public string? SourceArchive { get; set; } = null;
        public string? SourceEntry { get; set; } = null;

        /// <summary>
        /// Entry path the patched file is stored under inside the written archive. Defaults to SourceEntry.
        /// </summary>
        public string? PackAs { get; set; } = null;
    }

    public class ModSyncSettingEntry
    {
        public string? Category { get; set; }
        public string? Key { get; set; }
        public string? Value { get; set; }
    }

    public class ModSyncFileEntryINI
    {
        public string? Category { get; set; }
        public string? Key { get; set; }
    }
}
