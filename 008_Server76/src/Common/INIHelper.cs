namespace Server76.Common;

/// <summary>
/// Reads and edits one INI file in place: "[Section]" headers and "key=value" lines. Keys and
/// sections match without case; lines it does not change keep their text.
/// </summary>
public class INIHelper
{
    private readonly string path;

    public INIHelper(string path)
    {
        this.path = path;
    }

    public string Read(string key, string section)
    {
        List<string> lines = Load();
        int index = Find(lines, key, section, out _);
        return index < 0 ? string.Empty : lines[index][(lines[index].IndexOf('=') + 1)..].Trim();
    }

    public void Write(string key, string value, string section)
    {
        List<string> lines = Load();
        int index = Find(lines, key, section, out int sectionEnd);
        string line = $"{key}={value}";
        if (index >= 0) lines[index] = line;
        else if (sectionEnd >= 0) lines.Insert(sectionEnd, line);
        else
        {
            lines.Add($"[{section}]");
            lines.Add(line);
        }

        Save(lines);
    }

    public void DeleteKey(string key, string section)
    {
        List<string> lines = Load();
        int index = Find(lines, key, section, out _);
        if (index < 0) return;
        lines.RemoveAt(index);
        Save(lines);
    }

    private List<string> Load() => File.Exists(path) ? File.ReadAllLines(path).ToList() : [];

    private void Save(List<string> lines)
    {
        string directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        File.WriteAllLines(path, lines);
    }

    /// <summary>
    /// The line of the key in the section, or -1. sectionEnd is where a new key of the section
    /// goes (after its last non-blank line), or -1 when the section is missing.
    /// </summary>
    private static int Find(List<string> lines, string key, string section, out int sectionEnd)
    {
        sectionEnd = -1;
        bool inSection = false;
        for (int i = 0; i < lines.Count; i++)
        {
            string text = lines[i].Trim();
            if (text.StartsWith('[') && text.EndsWith(']'))
            {
                inSection = string.Equals(text[1..^1].Trim(), section, StringComparison.OrdinalIgnoreCase);
                if (inSection) sectionEnd = i + 1;
                continue;
            }

            if (!inSection || text.Length == 0 || text.StartsWith(';') || text.StartsWith('#')) continue;
            sectionEnd = i + 1;
            int equals = text.IndexOf('=');
            if (equals > 0 && string.Equals(text[..equals].Trim(), key, StringComparison.OrdinalIgnoreCase)) return i;
        }

        return -1;
    }
}
