using System.Security.Cryptography;
using System.Text;
using Server76.Logic.Papyrus.Source;

namespace Server76.Launcher.Bridge;

/// <summary>One Papyrus source file as the editor sees it. Version is a hash of the text on disk, so
/// a save can tell whether the file changed since it was read.</summary>
public sealed class PapyrusSourceDocument
{
    public string ScriptName { get; init; } = "";
    public string Path { get; init; } = "";
    public string Source { get; init; } = "";
    public string Version { get; init; } = "";
    public List<string> Functions { get; init; } = new();
}

/// <summary>
/// Reads and saves the .psc sources the server's source interpreter runs. Files are found the way
/// <see cref="PapyrusSourceRepository"/> finds them (same folders, same name match); a saved source is
/// registered with the shared repository, so quest instances started afterwards run it.
/// </summary>
public sealed class PapyrusSourceDocuments
{
    private readonly List<string> roots;
    private readonly PapyrusSourceParser parser = new();

    /// <summary>No roots given means the interpreter's own source folders, in its order.</summary>
    public PapyrusSourceDocuments(IEnumerable<string> roots)
    {
        this.roots = roots.ToList();
        if (this.roots.Count == 0)
        {
            string cwd = Environment.CurrentDirectory, exe = AppContext.BaseDirectory;
            this.roots.Add(System.IO.Path.Combine(cwd, "Server76.Logic", "Papyrus", "SourceScripts"));
            this.roots.Add(System.IO.Path.Combine(cwd, "esm_re", "questinspect", "generated"));
            this.roots.Add(System.IO.Path.Combine(exe, "Papyrus", "SourceScripts"));
            this.roots.Add(System.IO.Path.Combine(exe, "esm_re", "questinspect", "generated"));
        }
    }

    /// <summary>The source for a script name; throws when no folder holds it.</summary>
    public PapyrusSourceDocument Read(string scriptName) =>
        Find(scriptName) is { } path ? Document(path, File.ReadAllText(path))
            : throw new FileNotFoundException($"No Papyrus source for {scriptName}.");

    /// <summary>
    /// Writes the source over the file it was read from (or into the first folder when it is new).
    /// Refused when the file changed since <paramref name="version"/> was read, when the source names
    /// another script, or when it lacks a function the record binds.
    /// </summary>
    public PapyrusSourceDocument Save(string scriptName, string source, string version, IEnumerable<string> requiredFunctions)
    {
        var script = parser.Parse(source ?? "");
        if (!string.Equals(PapyrusSourceRepository.Normalize(script.ScriptName ?? ""), PapyrusSourceRepository.Normalize(scriptName), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"The source must start with 'ScriptName {scriptName}'.");
        var missing = requiredFunctions.Where(f => !script.Functions.ContainsKey(f)).ToList();
        if (missing.Count > 0)
            throw new InvalidDataException("The source lacks the bound fragment function(s): " + string.Join(", ", missing));
        var path = Find(scriptName);
        if (path != null && !string.IsNullOrEmpty(version) && Hash(File.ReadAllText(path)) != version)
            throw new InvalidOperationException("The file changed on disk since it was opened; reopen it before saving.");
        path ??= System.IO.Path.Combine(roots[0], scriptName.Replace(':', System.IO.Path.DirectorySeparatorChar) + ".psc");
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllText(path, source);
        PapyrusSourceRepository.Shared.RegisterSource(source);
        return Document(path, source, script);
    }

    private string? Find(string scriptName)
    {
        foreach (var root in roots.Where(Directory.Exists))
            foreach (var file in Directory.EnumerateFiles(root, "*.psc", SearchOption.AllDirectories))
                if (PapyrusSourceRepository.IsSourceFor(file, scriptName))
                    return file;
        return null;
    }

    /// <summary>script, when given, is the parse of source the caller already holds.</summary>
    private PapyrusSourceDocument Document(string path, string source, PapyrusSourceScript? script = null)
    {
        script ??= parser.Parse(source);
        return new PapyrusSourceDocument
        {
            ScriptName = script.ScriptName ?? System.IO.Path.GetFileNameWithoutExtension(path),
            Path = path,
            Source = source,
            Version = Hash(source),
            Functions = script.Functions.Keys.ToList(),
        };
    }

    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
