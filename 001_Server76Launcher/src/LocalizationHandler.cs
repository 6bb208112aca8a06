/*
 * Loads one language's translated strings from a JSON file in the application's Language folder
 * and answers lookups by key. Keys are lowercased both when loaded and when looked up, so lookups
 * ignore case. The constructor loads the language chosen in the shared settings, so those settings
 * must already be loaded. SetLanguage later clears the whole table and fills it again.
 */
using Server76.Common;
using Server76.Logic.Common;
using System.Text.Json.Serialization;

public class LocalizationHandler
{
    private readonly Dictionary<string, string> languageLookupText;

    private LanguageSet? currentLanguageSet;
    private LanguageViewItem activeMeta;

    private string? activeLanguage;
    

    public LocalizationHandler()
    {
        this.languageLookupText = new Dictionary<string, string>();
        this.SetLanguage(Server76.Logic.Common.Settings.Instance.SelectedLanguage);
    }

    public void SetLanguage(string language)
    {
        this.languageLookupText.Clear();
        Logging.Write(LogLevel.INFO, $"Setting language to {language}");
        this.activeLanguage = language;

        LoadLanguage();
    }

    /// <summary>
    /// A missing key yields defaultValue formatted with the lowercased key, e.g. Get("Boot.X")
    /// gives "NOKEY_boot.x"; a null key returns defaultValue unformatted.
    /// </summary>
    public string Get(string? key, string defaultValue = "NOKEY_{0}")
    {
        if (key == null) return defaultValue;
        key = key.ToLower();
        if (this.languageLookupText.ContainsKey(key))
            return this.languageLookupText[key];
        return string.Format(defaultValue, key);
    }

    /// <summary>
    /// Returns the live table, not a copy, so a later SetLanguage clears and refills what callers
    /// hold.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetAll()
    {
        return this.languageLookupText;
    }

    /// <summary>
    /// Any failure is logged and swallowed, leaving the table empty or partly filled. An Id that
    /// repeats after lowercasing makes Add throw, which stops loading at that entry. activeMeta is
    /// set before the strings are added.
    /// </summary>
    private void LoadLanguage()
    {
        try
        {
            if (activeLanguage is null)
                activeLanguage = "en";
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Language", $"{activeLanguage}.json");
            var raw = File.ReadAllText(path);
            currentLanguageSet = Json.Deserialize<LanguageSet>(raw);

            activeMeta = new LanguageViewItem
            {
                Id = activeLanguage,
                Name = this.currentLanguageSet.Meta.Name,
            };

            foreach (var entry in currentLanguageSet.Strings)
            {
                this.languageLookupText.Add(entry.Id.ToLower(), entry.Value);
            }
        }
        catch(Exception ex)
        {
            Logging.Write(LogLevel.ERROR, $"Error during localization init - active language: {this.activeLanguage} error {ex}");
        }
    }

    /// <summary>
    /// Lists every language file that can be read, taking the Id from the file name; files that
    /// fail to load are skipped, but the Language folder itself must exist.
    /// </summary>
    public List<LanguageViewItem> AvailableLanguages()
    {
        var result = new List<LanguageViewItem>();
        var currentDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Language");
        foreach (var file in Directory.GetFiles(currentDirectory, "*.json"))
        {
            try
            {
                var raw = File.ReadAllText(file);
                var meta = Json.Deserialize<LanguageSet>(raw);
                result.Add(new LanguageViewItem
                {
                    Id = Path.GetFileNameWithoutExtension(file),
                    Name = meta.Meta.Name
                });
            }
            catch { }
        }
        return result;
    }

    public LanguageViewItem GetCurrentID() => this.activeMeta;

    public class LanguageViewItem
    {
        public string? Id { get; set; }
        public string? Name { get; set; }

        public override string ToString() => Name;
    }

    public class LanguageSet
    {
        public LanguageMetaSet Meta { get; set; }
        [JsonPropertyName("LanguageEntry")]
        public List<LanguageEntry> Strings { get; set; }

        public class LanguageEntry
        {
            public string Id { get; set; }
            public string Value { get; set; }
        }
    }
    public class LanguageMetaSet
    {
        public string Name { get; set; }
    }
}
