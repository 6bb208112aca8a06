/*
 * Finds the installed game languages by opening the localization archives in the game's Data
 * folder and reading their file-name tables, then writes a chosen language into the game's INI
 * file. GetLanguages filters archive names and passes each match to ReadLanguages, which pulls
 * language IDs out of string-table entry names. DisplayName then labels each ID. Apply runs the
 * same scan again before writing, so it selects only a language still found on disk.
 */
using System.Text;
using System.Text.RegularExpressions;
using Server76.Common;
using Server76.Logic.Common;

namespace Server76.Logic.ESM;

/// <summary>
/// Discovers the language packs shipped with the installed game and selects
/// one by rewriting the language entry of the game's INI file.
/// </summary>
public static class GameLanguageCatalog
{
    public sealed class Language
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public static List<Language> GetLanguages(string gameDirectory)
    {
        // Case-insensitive sorted set: an ID found in several archives appears once, and the list
        // comes out sorted.
        var ids = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(gameDirectory))
            return new List<Language>();

        var data = Path.Combine(gameDirectory, "Data");
        if (!Directory.Exists(data))
            return new List<Language>();

        try
        {
            foreach (var file in Directory.EnumerateFiles(data))
            {
                var name = Path.GetFileName(file);
                // Only files named like "SeventySix - ...Localization....ba2" are opened; every
                // other file in Data is skipped without reading.
                if (!name.StartsWith("SeventySix - ", StringComparison.OrdinalIgnoreCase)
                    || !name.Contains("Localization", StringComparison.OrdinalIgnoreCase)
                    || !name.EndsWith(".ba2", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    ids.UnionWith(ReadLanguages(file));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Logging.Write(LogLevel.Debug, "Game-language scan skipped {0}: {1}", file, ex.Message);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logging.Write(LogLevel.Debug, "Game-language scan failed: {0}", ex.Message);
        }

        return ids.Select(id => new Language
        {
            Id = id,
            Name = DisplayName(id)
        }).ToList();
    }

    static List<string> ReadLanguages(string path)
    {
        using var stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream, Encoding.ASCII);
        // The BA2 header is 24 bytes: a 4-byte magic, a 4-byte version, a 4-byte type, a 4-byte
        // file count and an 8-byte name-table offset (4+4+4+4+8 = 24). That is why shorter streams
        // and offsets below 24 are rejected.
        if (stream.Length < 24 || new string(reader.ReadChars(4)) != "BTDX")
            return new List<string>(); // not a Bethesda archive

        // BA2: magic, version, type, file count, name-table offset.
        reader.ReadUInt32();
        if (new string(reader.ReadChars(4)) != "GNRL")
            return new List<string>(); // not a general-file archive

        var count = reader.ReadUInt32();
        var nameTable = reader.ReadUInt64();
        if (nameTable < 24 || nameTable >= (ulong)stream.Length)
            return new List<string>();

        stream.Position = (long)nameTable;
        var ids = new List<string>();
        // Each name-table entry is a 16-bit length followed by that many ASCII bytes. Backslashes
        // become slashes, so a name such as strings\seventysix_en.strings matches the pattern and
        // yields "en".
        for (uint i = 0; i < count; i++)
        {
            var length = reader.ReadUInt16();
            var bytes = reader.ReadBytes(length);
            if (bytes.Length != length)
                throw new EndOfStreamException();

            var name = Encoding.ASCII.GetString(bytes).Replace('\\', '/');
            var match = Regex.Match(name,
                @"^strings/seventysix_([a-z]{2,8}(?:[-_][a-z]{2,4})?)\.strings$",
                RegexOptions.IgnoreCase);
            if (match.Success)
                ids.Add(match.Groups[1].Value.ToLowerInvariant());
        }
        return ids;
    }

    /// <summary>
    /// Maps an ID to a culture name and returns that culture's native name. An ID .NET does not
    /// recognise is returned unchanged.
    /// </summary>
    static string DisplayName(string id)
    {
        // The game's regional IDs omit the separator that culture names use.
        var culture = id switch
        {
            "ptbr" => "pt-BR",
            "zhhans" => "zh-Hans",
            "zhhant" => "zh-Hant",
            _ => id.Replace('_', '-')
        };

        try
        {
            return System.Globalization.CultureInfo.GetCultureInfo(culture).NativeName;
        }
        catch (System.Globalization.CultureNotFoundException)
        {
            return id;
        }
    }

    public static void Apply(string gameDirectory, string selectedLanguage)
    {
        if (string.IsNullOrWhiteSpace(selectedLanguage))
            return;

        // Checks the selection against a fresh scan, and the ID written is the scanned lowercase
        // one rather than the caller's spelling.
        var language = GetLanguages(gameDirectory).FirstOrDefault(l =>
            string.Equals(l.Id, selectedLanguage, StringComparison.OrdinalIgnoreCase));

        if (language == null)
        {
            Logging.Write(LogLevel.Error,
                "Game language {0} is no longer installed; keeping the game's INI language.",
                selectedLanguage);
            return;
        }

        var ini = new INIHelper(Path.Combine(gameDirectory, "Fallout76.ini"));
        ini.Write("sLanguage", language.Id, "General");
    }
}
