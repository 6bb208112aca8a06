using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Server76.Logic.Papyrus.Source;

/// <summary>
/// Line-based parser. Every line is read after dropping everything from the first ';' onward.
/// Members at script level that are neither headers nor Function/Event lines are skipped.
/// </summary>
public sealed class PapyrusSourceParser
{
    /// <summary>
    /// Matches "ScriptName Foo extends Bar". When there is no extends clause, the extends group is
    /// empty rather than null.
    /// </summary>
    private static readonly Regex ScriptHeader = new(
        @"^\s*ScriptName\s+(?<name>\S+)(?:\s+extends\s+(?<extends>\S+))?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A name may carry one dotted part, such as A.B. The args group reaches the last ')' on the
    /// line, so a trailing "Global Native" stays outside it.
    /// </summary>
    private static readonly Regex MemberHeader = new(
        @"^\s*(?<kind>Function|Event)\s+(?<name>[A-Za-z0-9_]+(?:\.[A-Za-z0-9_]+)?)\s*(?:\((?<args>.*)\))?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A later ScriptName line overwrites an earlier one. A duplicate member name replaces the
    /// earlier member in its dictionary.
    /// </summary>
    public PapyrusSourceScript Parse(string source)
    {
        // CRLF and lone CR are normalised first so that Split('\n') gives one entry per line
        // whatever the line ending.
        var lines = source.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var script = new PapyrusSourceScript();

        for (int i = 0; i < lines.Length; i++)
        {
            string line = StripComment(lines[i]).Trim();
            if (line.Length == 0)
                continue;

            var header = ScriptHeader.Match(line);
            if (header.Success)
            {
                script.ScriptName = header.Groups["name"].Value;
                script.Extends = header.Groups["extends"].Value;
                continue;
            }

            var member = MemberHeader.Match(line);
            if (!member.Success)
                continue;

            // Native declarations have no body and no End line. Continuing here keeps ParseBlock
            // from swallowing the following members as a body.
            if (Regex.IsMatch(line, @"\)\s*(?:Global\s+)?Native\b", RegexOptions.IgnoreCase))
            {
                script.NativeDeclarations.Add(member.Groups["name"].Value);
                continue;
            }

            var function = new PapyrusFunction
            {
                Name = member.Groups["name"].Value
            };
            // Each parameter keeps only its last word, so "Actor akTarget" becomes "akTarget".
            foreach (string parameter in SplitArguments(member.Groups["args"].Value))
            {
                string[] parts = parameter.Trim().Split(' ',
                    StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 0)
                    function.Parameters.Add(parts[^1]);
            }
            // Step past the header so the block starts on the first body line. ParseBlock leaves i
            // on the End line, and the loop's own i++ then moves past it.
            i++;
            // The terminator is built from the captured kind, giving "EndFunction" or "EndEvent",
            // and is matched ignoring case. With no terminator, the block runs to the end of the
            // file.
            function.Statements.AddRange(ParseBlock(lines, ref i,
                "End" + member.Groups["kind"].Value));

            if (member.Groups["kind"].Value.Equals("Event",
                StringComparison.OrdinalIgnoreCase))
                script.Events[function.Name] = function;
            else
                script.Functions[function.Name] = function;
        }

        return script;
    }

    /// <summary>
    /// Reads statements until a line equals a terminator or input ends. Index is left on the
    /// terminator line, which is not consumed.
    /// </summary>
    private static List<PapyrusStatement> ParseBlock(string[] lines, ref int index,
        params string[] terminators)
    {
        var statements = new List<PapyrusStatement>();
        while (index < lines.Length)
        {
            string line = StripComment(lines[index]).Trim();
            if (line.Length == 0)
            {
                index++;
                continue;
            }
            if (terminators.Any(item => line.Equals(item,
                StringComparison.OrdinalIgnoreCase)))
                break;

            // The space in "If " keeps identifiers that merely start with If as plain statements.
            // ParseIf returns with index on EndIf, and the increment below steps past it.
            if (line.StartsWith("If ", StringComparison.OrdinalIgnoreCase))
            {
                statements.Add(ParseIf(lines, ref index, line[3..].Trim()));
                index++;
                continue;
            }

            statements.Add(new PapyrusStatement
            {
                Kind = line.StartsWith("Return", StringComparison.OrdinalIgnoreCase)
                    ? PapyrusStatementKind.Return
                    : IsAssignment(line) ? PapyrusStatementKind.Assignment
                                         : PapyrusStatementKind.Expression,
                Text = line
            });
            index++;
        }
        return statements;
    }

    /// <summary>
    /// Index arrives on the If line. Lines go into the list that body points at; ElseIf and Else
    /// switch it, so later lines land in the newest branch. Returns with index on the matching
    /// EndIf, or at lines.Length if there is none.
    /// </summary>
    private static PapyrusStatement ParseIf(string[] lines, ref int index,
        string condition)
    {
        var statement = new PapyrusStatement
        {
            Kind = PapyrusStatementKind.If,
            Text = condition
        };
        var body = statement.Body;
        index++;

        while (index < lines.Length)
        {
            string line = StripComment(lines[index]).Trim();
            if (line.Length == 0) { index++; continue; }
            if (line.Equals("EndIf", StringComparison.OrdinalIgnoreCase)) break;

            if (line.StartsWith("ElseIf ", StringComparison.OrdinalIgnoreCase))
            {
                var bodyStatements = new List<PapyrusStatement>();
                statement.ElseIfBlocks.Add((line[7..].Trim(), bodyStatements));
                body = bodyStatements;
            }
            else if (line.Equals("Else", StringComparison.OrdinalIgnoreCase))
            {
                body = statement.ElseBody;
            }
            else if (line.StartsWith("If ", StringComparison.OrdinalIgnoreCase))
            {
                // A nested If consumes lines up to its own EndIf. The index++ below steps past
                // that EndIf, so the inner If never takes the outer EndIf.
                body.Add(ParseIf(lines, ref index, line[3..].Trim()));
            }
            else
            {
                body.Add(new PapyrusStatement
                {
                    Kind = line.StartsWith("Return", StringComparison.OrdinalIgnoreCase)
                        ? PapyrusStatementKind.Return
                        : IsAssignment(line)
                            ? PapyrusStatementKind.Assignment
                            : PapyrusStatementKind.Expression,
                    Text = line
                });
            }
            index++;
        }
        return statement;
    }

    private static string StripComment(string line)
    {
        int comment = line.IndexOf(';');
        return comment < 0 ? line : line[..comment];
    }

    /// <summary>
    /// '=' must not be at position 0, and comparison operators rule the line out. So "x = 1" is an
    /// assignment, but "x == 1" and "x &lt;= 1" are expressions.
    /// </summary>
    private static bool IsAssignment(string line)
    {
        return line.IndexOf('=') > 0 && !line.Contains("==")
            && !line.Contains("!=") && !line.Contains(">=") && !line.Contains("<=");
    }

    /// <summary>
    /// Splits only on commas at depth zero, so "a, F(b, c), d[1,2]" gives three parts. Blank input
    /// gives an empty list. Otherwise the last segment is always added, so "a," yields "a" and "".
    /// </summary>
    internal static List<string> SplitArguments(string arguments)
    {
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(arguments))
            return result;

        int depth = 0;
        int start = 0;
        for (int index = 0; index < arguments.Length; index++)
        {
            if (arguments[index] == '(' || arguments[index] == '[')
                depth++;
            else if (arguments[index] == ')' || arguments[index] == ']')
                depth--;
            else if (arguments[index] == ',' && depth == 0)
            {
                result.Add(arguments[start..index]);
                start = index + 1;
            }
        }
        result.Add(arguments[start..]);
        return result;
    }
}

/// <summary>
/// Process-wide cache keyed by Normalize and compared ignoring case. A miss is stored as null, so
/// disk is searched once per name until RegisterSource replaces the entry.
/// </summary>
public sealed class PapyrusSourceRepository
{
    public static PapyrusSourceRepository Shared { get; } = new();

    private readonly PapyrusSourceParser parser = new();
    private readonly ConcurrentDictionary<string, PapyrusSourceScript?> cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Under concurrent first requests, GetOrAdd may run Load more than once, but only one result
    /// is kept.
    /// </summary>
    public PapyrusSourceScript? Get(string scriptName) =>
        cache.GetOrAdd(Normalize(scriptName), _ => Load(scriptName));

    /// <summary>
    /// Shares the cache with Get, but a miss is not logged as a warning.
    /// </summary>
    public bool TryGet(string scriptName, out PapyrusSourceScript? script)
    {
        script = Get(scriptName, logMissing: false);
        return script != null;
    }

    /// <summary>
    /// Source without a ScriptName line is parsed and then dropped. A registered script replaces
    /// any cached entry, including a cached null.
    /// </summary>
    public void RegisterSource(string source)
    {
        var script = parser.Parse(source);
        if (!string.IsNullOrWhiteSpace(script.ScriptName))
            cache[Normalize(script.ScriptName)] = script;
    }

    /// <summary>
    /// Parses every .psc file under every existing root. Files are deduplicated by full path so
    /// overlapping roots report a file once. A read or parse exception becomes a result holding its
    /// message, and the scan continues. Nothing is cached here.
    /// </summary>
    public List<PapyrusSourceVerification> VerifyAll()
    {
        var results = new List<PapyrusSourceVerification>();
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string root in GetSearchRoots())
        {
            if (!Directory.Exists(root))
                continue;
            foreach (string file in Directory.EnumerateFiles(root, "*.psc",
                SearchOption.AllDirectories))
            {
                if (!files.Add(Path.GetFullPath(file)))
                    continue;
                try
                {
                    var script = parser.Parse(File.ReadAllText(file));
                    results.Add(new PapyrusSourceVerification(file, script.ScriptName,
                        script.Functions.Count, script.Events.Count, null, script.NativeDeclarations.Count));
                }
                catch (Exception ex)
                {
                    results.Add(new PapyrusSourceVerification(file, null, 0, 0, ex.Message, 0));
                }
            }
        }
        return results;
    }

    /// <summary>
    /// The lookup and the store are separate steps, so two callers can both load; the last write
    /// stays.
    /// </summary>
    private PapyrusSourceScript? Get(string scriptName, bool logMissing)
    {
        string key = Normalize(scriptName);
        if (cache.TryGetValue(key, out var cached))
            return cached;
        var loaded = Load(scriptName, logMissing);
        cache[key] = loaded;
        return loaded;
    }

    private PapyrusSourceScript? Load(string scriptName)
        => Load(scriptName, logMissing: true);

    /// <summary>
    /// The first matching file in root order wins. A file matches when its normalised name equals
    /// the request or ends it. For example, "Fragments:Quests:QF_Foo" normalises to
    /// "fragmentsquestsqffoo", which ends with "qffoo" from QF_Foo.psc.
    /// </summary>
    private PapyrusSourceScript? Load(string scriptName, bool logMissing)
    {
        foreach (string root in GetSearchRoots())
        {
            if (!Directory.Exists(root))
                continue;
            foreach (string file in Directory.EnumerateFiles(root, "*.psc",
                SearchOption.AllDirectories))
            {
                string fileName = Normalize(Path.GetFileNameWithoutExtension(file));
                string requestedName = Normalize(scriptName);
                if (!fileName.Equals(requestedName, StringComparison.OrdinalIgnoreCase) &&
                    !requestedName.EndsWith(fileName, StringComparison.OrdinalIgnoreCase))
                    continue;
                Common.Logging.Write(Common.LogLevel.Debug,
                    "Loaded Papyrus source {0}", file);
                return parser.Parse(File.ReadAllText(file));
            }
        }
        if (logMissing)
            Common.Logging.Write(Common.LogLevel.Warning,
                "Papyrus source script {0} not found.", scriptName);
        return null;
    }

    /// <summary>
    /// Roots under the current directory come before roots under the application base directory, so
    /// they take precedence.
    /// </summary>
    private static string[] GetSearchRoots()
    {
        string baseDir = AppContext.BaseDirectory;
        string currentDir = Environment.CurrentDirectory;
        return new[]
        {
            Path.Combine(currentDir, "Server76.Logic", "Papyrus", "SourceScripts"),
            Path.Combine(currentDir, "esm_re", "questinspect", "generated"),
            Path.Combine(baseDir, "Papyrus", "SourceScripts"),
            Path.Combine(baseDir, "esm_re", "questinspect", "generated")
        };
    }

    /// <summary>
    /// Removes ':' and '_' and lowercases, so "My_Mod:Script" becomes "mymodscript". "A_B" and "AB"
    /// therefore share a key.
    /// </summary>
    public static string Normalize(string scriptName) =>
        scriptName.Replace(":", "").Replace("_", "").ToLowerInvariant();
}

public sealed record PapyrusSourceVerification(string Path, string? ScriptName,
    int Functions, int Events, string? Error, int NativeFunctions = 0);

/// <summary>
/// Member lookups ignore case. Functions and Events are separate maps, so a function and an event
/// may share a name.
/// </summary>
public sealed class PapyrusSourceScript
{
    public string? ScriptName { get; set; }
    public string? Extends { get; set; }
    public HashSet<string> NativeDeclarations { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, PapyrusFunction> Functions { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, PapyrusFunction> Events { get; } =
        new(StringComparer.OrdinalIgnoreCase);
}

public sealed class PapyrusFunction
{
    public string Name { get; set; }
    public List<string> Parameters { get; } = new();
    public List<PapyrusStatement> Statements { get; } = new();
}

/// <summary>
/// For If, Text holds only the condition. Body is the If branch, ElseIfBlocks keep source order,
/// and ElseBody is the Else branch. Other kinds use Text alone.
/// </summary>
public sealed class PapyrusStatement
{
    public PapyrusStatementKind Kind { get; set; }
    public string Text { get; set; }
    public List<PapyrusStatement> Body { get; } = new();
    public List<PapyrusStatement> ElseBody { get; } = new();
    public List<(string Condition, List<PapyrusStatement> Body)> ElseIfBlocks { get; } = new();
}
