/*
 * Parses Papyrus .psc source into scripts of functions, events and nested If statements, finds and
 * caches them by a normalised name across a fixed list of folders, and runs them by interpreting
 * each statement's text against a PapyrusExecutionContext. The parser only shapes lines into
 * statements; expression text stays raw until the interpreter tokenizes and evaluates it. A run
 * starts in Start, which binds arguments into context.Variables and hands a lazy sequence from
 * Execute to Drive; Drive steps it until a statement leaves the context suspended and resumes it
 * from the world's timer. Reader evaluates expressions as it parses them, sending calls to the
 * script's own functions or to the server function registry.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Source;

/// <summary>
/// Works line by line. Only ScriptName lines, Function and Event headers with their bodies, and If
/// blocks inside those bodies are recognised; any other line outside a member body is passed over.
/// Comments are cut and lines trimmed before any matching, so indentation never matters.
/// </summary>
public sealed class PapyrusSourceParser
{
    private static readonly Regex ScriptHeader = new(
        @"^\s*ScriptName\s+(?<name>\S+)(?:\s+extends\s+(?<extends>\S+))?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A name may carry one dotted part, such as A.B, and a Function may be led by its return type
    /// ("int Function Count()"). The args group reaches the last ')' on the line, so a trailing
    /// "Global Native" stays outside it.
    /// </summary>
    private static readonly Regex MemberHeader = new(
        @"^\s*(?:[A-Za-z0-9_:]+(?:\[\])?\s+)?(?<kind>Function|Event)\s+(?<name>[A-Za-z0-9_]+(?:\.[A-Za-z0-9_]+)?)\s*(?:\((?<args>.*)\))?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public PapyrusSourceScript Parse(string source)
    {
        // Both CRLF and lone CR become LF before splitting, so each physical line gets its own
        // index; ParseBlock and ParseIf move through the same array by that index.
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

            // A native declaration has no body and no EndFunction, so it is recorded by name only;
            // reading a block here would swallow lines up to the End line of some later member.
            // Example: "int Function GetCount() Global Native" adds "GetCount" to
            // NativeDeclarations.
            if (Regex.IsMatch(line, @"\)\s*(?:Global\s+)?Native\b", RegexOptions.IgnoreCase))
            {
                script.NativeDeclarations.Add(member.Groups["name"].Value);
                continue;
            }

            var function = new PapyrusFunction
            {
                Name = member.Groups["name"].Value
            };
            // Each parameter keeps only the last word before any default value, so "Actor akTarget"
            // and "int aiCount = 1" become "akTarget" and "aiCount".
            foreach (string parameter in SplitArguments(member.Groups["args"].Value))
            {
                // An entry of only spaces leaves parts empty and adds nothing; "float[] afValues"
                // still keeps "afValues".
                string[] parts = parameter.Split('=')[0].Trim().Split(' ',
                    StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 0)
                    function.Parameters.Add(parts[^1]);
            }
            // Steps past the header so the block starts on the first body line. ParseBlock stops
            // with i on the End line, and the loop's own i++ moves past it; without an End line i
            // reaches the end of the file and parsing stops.
            i++;
            // The terminator is built from the keyword as written, such as "Endfunction" for
            // "function"; ParseBlock compares ignoring case, so any casing closes the block.
            function.Statements.AddRange(ParseBlock(lines, ref i,
                "End" + member.Groups["kind"].Value));

            // A repeated name replaces the earlier member. Events and functions live in separate
            // dictionaries, so an event and a function may share a name.
            if (member.Groups["kind"].Value.Equals("Event",
                StringComparison.OrdinalIgnoreCase))
                script.Events[function.Name] = function;
            else
                script.Functions[function.Name] = function;
        }

        return script;
    }

    /// <summary>
    /// Returns with index on the first line equal to a terminator, left for the caller to step
    /// past, or at lines.Length when there is none. Each other line becomes one statement: Return
    /// when it starts with the whole word Return, Assignment per IsAssignment, and Call for
    /// anything else, bare declarations included.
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

            // Only "If" followed by a space opens a block; the three characters of "If " are cut
            // off and the rest is the condition.
            if (line.StartsWith("If ", StringComparison.OrdinalIgnoreCase))
            {
                // ParseIf returns with index on its EndIf line, so this step moves past it instead
                // of reading EndIf as the next statement.
                statements.Add(ParseIf(lines, ref index, line[3..].Trim()));
                index++;
                continue;
            }

            statements.Add(new PapyrusStatement
            {
                Kind = Regex.IsMatch(line, @"^Return\b", RegexOptions.IgnoreCase)
                    ? PapyrusStatementKind.Return
                    : IsAssignment(line) ? PapyrusStatementKind.Assignment
                                         : PapyrusStatementKind.Call,
                Text = line
            });
            index++;
        }
        return statements;
    }

    /// <summary>
    /// Statements go into whichever list body points at: the If body first, a fresh list for each
    /// ElseIf, then ElseBody after Else. Example: "If a", "x()", "ElseIf b", "y()", "Else", "z()",
    /// "EndIf" gives Body [x()], one ElseIf ("b", [y()]) and ElseBody [z()].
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
                // The nested call leaves index on the inner EndIf, which the step below passes, so
                // that EndIf never closes this outer If.
                body.Add(ParseIf(lines, ref index, line[3..].Trim()));
            }
            else
            {
                body.Add(new PapyrusStatement
                {
                    Kind = Regex.IsMatch(line, @"^Return\b", RegexOptions.IgnoreCase)
                        ? PapyrusStatementKind.Return
                        : IsAssignment(line)
                            ? PapyrusStatementKind.Assignment
                            : PapyrusStatementKind.Call,
                    Text = line
                });
            }
            index++;
        }
        return statement;
    }

    /// <summary>
    /// Everything from the first ';' on the line is dropped, wherever it stands, including inside a
    /// quoted string.
    /// </summary>
    private static string StripComment(string line)
    {
        int comment = line.IndexOf(';');
        return comment < 0 ? line : line[..comment];
    }

    /// <summary>
    /// True when an '=' appears after the first character and none of the comparison pairs appears
    /// anywhere. Example: "x += 1" counts, "x = a == b" does not. The interpreter tries Assign on
    /// both kinds, so this only labels the statement.
    /// </summary>
    private static bool IsAssignment(string line)
    {
        return line.IndexOf('=') > 0 && !line.Contains("==")
            && !line.Contains("!=") && !line.Contains(">=") && !line.Contains("<=");
    }

    /// <summary>
    /// Splits on commas outside () and [] by tracking depth, leaving each piece untrimmed. Example:
    /// "int a, float[] b = None" gives "int a" and " float[] b = None". Blank input gives an empty
    /// list, not one empty entry.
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
/// Parsed scripts are cached under their normalised name, and a lookup that finds no file caches
/// null too, so the folders are searched once per name and later lookups return null at once until
/// RegisterSource supplies the script.
/// </summary>
public sealed class PapyrusSourceRepository
{
    public static PapyrusSourceRepository Shared { get; } = new();

    private readonly PapyrusSourceParser parser = new();
    private readonly ConcurrentDictionary<string, PapyrusSourceScript?> cache =
        new(StringComparer.OrdinalIgnoreCase);

    public PapyrusSourceScript? Get(string scriptName) =>
        cache.GetOrAdd(Normalize(scriptName), _ => Load(scriptName));

    public bool TryGet(string scriptName, out PapyrusSourceScript? script)
    {
        script = Get(scriptName, logMissing: false);
        return script != null;
    }

    /// <summary>
    /// Replaces any cached entry under that name, including a cached null from an earlier miss.
    /// Source with no ScriptName line is parsed and then dropped.
    /// </summary>
    public void RegisterSource(string source)
    {
        var script = parser.Parse(source);
        if (!string.IsNullOrWhiteSpace(script.ScriptName))
            cache[Normalize(script.ScriptName)] = script;
    }

    /// <summary>
    /// Parses every .psc under every existing root and reports, per file, the script name and
    /// member counts, or the exception message when reading or parsing throws. It neither reads nor
    /// fills the cache.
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
                // The same folder can appear twice in the root list, as when the current and base
                // directories are the same, so files are compared by full path and each is parsed
                // once.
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
    /// The null of a miss is stored too, so a later call through either Get returns it without
    /// searching or logging.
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
    /// the request or its last ':' part. For example, "Fragments:Quests:QF_Foo" matches
    /// QF_Foo.psc, but "Fragments:Quests:MyQF_Foo" does not.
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
                if (!IsSourceFor(file, scriptName))
                    continue;
                Common.Logging.Write(Common.LogLevel.Debug,
                    "Loaded Papyrus source {0}", file);
                // The file is parsed whatever its own ScriptName line says; the cache key comes
                // from the requested name.
                return parser.Parse(File.ReadAllText(file));
            }
        }
        if (logMissing)
            Common.Logging.Write(Common.LogLevel.Warning,
                "Papyrus source script {0} not found.", scriptName);
        return null;
    }

    /// <summary>
    /// Folders under the current directory come before those under the application's base
    /// directory, so a copy there wins. The folders need not exist; callers skip missing ones.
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
    /// Drops ':' and '_' and lowercases, so names differing only in those characters or in case
    /// share one key. Example: "Fragments:Quests:QF_Foo" becomes "fragmentsquestsqffoo".
    /// </summary>
    public static string Normalize(string scriptName) =>
        scriptName.Replace(":", "").Replace("_", "").ToLowerInvariant();

    /// <summary>
    /// Whether a .psc file holds the script: its normalised name equals the script's whole name or
    /// its last ':' part.
    /// </summary>
    public static bool IsSourceFor(string file, string scriptName)
    {
        string fileName = Normalize(Path.GetFileNameWithoutExtension(file));
        // Example: a file Fragments_Quests_QF_Foo.psc also matches "Fragments:Quests:QF_Foo"
        // through the whole name, since both normalise to "fragmentsquestsqffoo".
        return fileName.Equals(Normalize(scriptName), StringComparison.OrdinalIgnoreCase) ||
            fileName.Equals(Normalize(scriptName.Split(':')[^1]), StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Error is null on success; on failure ScriptName is null and every count is zero.
/// </summary>
public sealed record PapyrusSourceVerification(string Path, string? ScriptName,
    int Functions, int Events, string? Error, int NativeFunctions = 0);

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
/// For an If, Text is the condition and the three lists hold its branches; for any other kind Text
/// is the whole trimmed line and the lists stay empty.
/// </summary>
public sealed class PapyrusStatement
{
    public PapyrusStatementKind Kind { get; set; }
    public string Text { get; set; }
    public List<PapyrusStatement> Body { get; } = new();
    public List<PapyrusStatement> ElseBody { get; } = new();
    public List<(string Condition, List<PapyrusStatement> Body)> ElseIfBlocks { get; } = new();
}

/// <summary>
/// Walks a parsed script statement by statement. Parameters, locals and script variables all live
/// in the context's Variables, where the function registry reads them by name too. A call goes to
/// a function of the running script first, then to the registry. A latent call (Wait,
/// PlayAnimationAndWait) suspends the rest of the event on the world's timer service.
/// </summary>
public sealed class PapyrusSourceInterpreter
{
    private readonly PapyrusSourceRepository repository;
    private readonly PapyrusServerFunctionRegistry functions;

    public PapyrusSourceInterpreter(PapyrusSourceRepository repository,
        PapyrusServerFunctionRegistry functions)
    {
        this.repository = repository;
        this.functions = functions;
    }

    /// <summary>
    /// Runs the event on the script the context is bound to or last ran ("__script"); false when
    /// there is none or it lacks the event.
    /// </summary>
    public bool RunEvent(PapyrusExecutionContext context, string eventName)
    {
        // This overload passes no arguments, so each of the event's parameters is bound to None.
        if (context is null || !context.Variables.TryGetValue("__script", out object value) ||
            value is not PapyrusSourceScript script)
            return false;
        return Start(context, script, script.Events, eventName, Array.Empty<object>());
    }

    /// <summary>
    /// False when the script is unknown or has no such event, so the caller can hand the event to
    /// a ported script instead.
    /// </summary>
    public bool RunEvent(PapyrusExecutionContext context, string scriptName, string eventName,
        params object[] args)
    {
        var script = Find(context, scriptName, eventName);
        return script is not null && Start(context, script, script.Events, eventName, args);
    }

    public bool RunFunction(PapyrusExecutionContext context, string scriptName, string functionName,
        params object[] args)
    {
        var script = Find(context, scriptName, functionName);
        if (script is null)
            return false;
        // The function's return value is dropped, and true means it started, not that it finished;
        // it may be suspended on a timer.
        if (Start(context, script, script.Functions, functionName, args))
            return true;
        Common.Logging.Write(Common.LogLevel.Warning, "Papyrus {0} has no function {1}.",
            scriptName, functionName);
        return false;
    }

    /// <summary>
    /// A null context or blank name gives null with the same warning as an unknown script. TryGet
    /// logs nothing, so this is the only warning for a miss.
    /// </summary>
    private PapyrusSourceScript Find(PapyrusExecutionContext context, string scriptName, string member)
    {
        if (context is not null && !string.IsNullOrWhiteSpace(scriptName) &&
            repository.TryGet(scriptName, out var script))
            return script;
        Common.Logging.Write(Common.LogLevel.Warning, "Papyrus source script {0} not found for {1}.",
            scriptName, member);
        return null;
    }

    /// <summary>
    /// The script becomes the context's "__script", so a timer or remote event registered while
    /// it runs comes back to it.
    /// </summary>
    private bool Start(PapyrusExecutionContext context, PapyrusSourceScript script,
        Dictionary<string, PapyrusFunction> members, string name, object[] args)
    {
        if (string.IsNullOrWhiteSpace(name) || !members.TryGetValue(name, out var function))
            return false;
        context.Variables["__script"] = script;
        Bind(context, function, args);
        // Each run gets a fresh Frame. Drive runs synchronously up to the first suspension, so
        // this can return while a Wait is still pending.
        Drive(context, Execute(context, script, function.Statements, new Frame()).GetEnumerator());
        return true;
    }

    /// <summary>
    /// Arguments pair with parameters by position; a missing one binds None.
    /// </summary>
    private static void Bind(PapyrusExecutionContext context, PapyrusFunction function, object[] args)
    {
        // There is no separate scope: each parameter is written straight into context.Variables,
        // overwriting any variable of that name, a caller's included. Arguments past the parameter
        // count are ignored, and a null args array binds every parameter to None.
        for (int index = 0; index < function.Parameters.Count; index++)
            context.Variables[function.Parameters[index]] = args?.ElementAtOrDefault(index);
    }

    /// <summary>
    /// Runs steps until the script suspends, then resumes it from the timer once the wait (or the
    /// animation's length) has passed. Without a timer service or a length it goes straight on.
    /// </summary>
    private static void Drive(PapyrusExecutionContext context, IEnumerator<bool> steps)
    {
        while (steps.MoveNext())
        {
            // The pending amounts set by the latent call just made are summed into one delay.
            // Example: a 2-second wait with no animation amounts schedules the rest 2 seconds
            // later. ClearPendingLatent runs before any timer is made, whether one is or not.
            double seconds = context.PendingWaitSeconds + context.PendingAnimationFallbackSeconds
                + context.PendingAnimationPaddingSeconds;
            context.ClearPendingLatent();
            if (context.World?.TimerService is null || seconds <= 0)
                continue;
            // The same enumerator goes to the timer callback, so the run resumes right after the
            // suspending statement while this call returns.
            context.World.TimerService.CreateTimer(seconds, _ => Drive(context, steps));
            return;
        }
    }

    /// <summary>
    /// Returned stops every Execute sharing the frame, including the If branches of the same
    /// function; each called function gets its own Frame, so its Return ends only itself.
    /// </summary>
    private sealed class Frame
    {
        public bool Returned;
        public object Value;
    }

    /// <summary>
    /// Yields once after each statement that left the context suspended.
    /// </summary>
    private IEnumerable<bool> Execute(PapyrusExecutionContext context, PapyrusSourceScript script,
        List<PapyrusStatement> statements, Frame frame)
    {
        foreach (var statement in statements)
        {
            string text = statement.Text ?? string.Empty;
            if (statement.Kind == PapyrusStatementKind.If)
            {
                // Branches share the frame, so a Return inside one ends the whole function, and
                // their yields pass straight up so a suspension in a nested branch still reaches
                // Drive.
                foreach (bool step in Execute(context, script, Branch(context, script, statement), frame))
                    yield return step;
            }
            // The parser marks "Return" as a whole word only, so "ReturnCount = 1" is not one.
            else if (statement.Kind == PapyrusStatementKind.Return &&
                (text.Length == 6 || char.IsWhiteSpace(text[6]) || text[6] == '('))
            {
                // Example: "Return a + 1" evaluates " a + 1"; a bare "Return" gives None.
                frame.Value = text.Length == 6 ? null : new Reader(this, context, script, text[6..]).Value();
                frame.Returned = true;
            }
            else
            {
                // Every line that is neither If nor Return tries assignment first, whatever kind
                // the parser gave it; only without a top-level assignment does it run as a
                // statement.
                var tokens = Tokenize(text);
                if (!Assign(context, script, text, tokens))
                    foreach (bool step in Statement(context, script, text, tokens))
                        yield return step;
            }

            if (frame.Returned)
                yield break;
            // One yield per statement that left the context suspended; Drive reads the pending
            // wait at that point.
            if (context.SuspendExecution)
                yield return true;
        }
    }

    /// <summary>
    /// Conditions are evaluated in order when the If is reached, running any calls in them, and the
    /// first true one wins; with none true the result is ElseBody, empty when there was no Else.
    /// </summary>
    private List<PapyrusStatement> Branch(PapyrusExecutionContext context, PapyrusSourceScript script,
        PapyrusStatement statement)
    {
        if (IsTrue(new Reader(this, context, script, statement.Text).Value()))
            return statement.Body;
        foreach (var (condition, body) in statement.ElseIfBlocks)
            if (IsTrue(new Reader(this, context, script, condition).Value()))
                return body;
        return statement.ElseBody;
    }

    /// <summary>
    /// "x = e", "Type x = e" and "x += e" (also -=, *=, /=, %=). A declared int, float, bool or
    /// string converts the value to that type; otherwise a number keeps the type the variable
    /// already has. False when the line holds no assignment at its top level.
    /// </summary>
    private bool Assign(PapyrusExecutionContext context, PapyrusSourceScript script, string text, List<Token> tokens)
    {
        // Finds the first assignment symbol outside brackets. The tokenizer reads "==" as one
        // symbol, so a comparison never counts as "=".
        int depth = 0, at = -1;
        for (int index = 0; index < tokens.Count && at < 0; index++)
        {
            var token = tokens[index];
            if (token.Kind != TokenKind.Symbol) continue;
            if (token.Text is "(" or "[") depth++;
            else if (token.Text is ")" or "]") depth--;
            else if (depth == 0 && token.Text is "=" or "+=" or "-=" or "*=" or "/=" or "%=") at = index;
        }
        // at is 0 when the line starts with the operator and so has no target; that also falls
        // through to Statement.
        if (at <= 0)
            return false;

        var target = tokens.Take(at).ToList();
        // The line counts as handled, so it is not run again as a statement, and its right side is
        // never evaluated.
        if (target[^1].Text == "]")
        {
            Common.Logging.Write(Common.LogLevel.Warning, "Papyrus {0}: array element assignment '{1}' is not supported.",
                script.ScriptName, text);
            return true;
        }
        // Two leading names mean a declaration. Example: "int count = 5" gives type "int" and name
        // "count"; "Actor akTarget = x" gives type "Actor", which Cast passes through unchanged.
        string type = target.Count >= 2 && target[0].Kind == TokenKind.Name && target[1].Kind == TokenKind.Name
            ? target[0].Text : null;
        // A dotted target keeps its source text as the variable name, so "MyQuest.Stage = 2"
        // stores under "MyQuest.Stage", while "Self.Count = 2" stores under "Count".
        string name = target.Any(token => token.Text == ".") &&
            !target[0].Text.Equals("Self", StringComparison.OrdinalIgnoreCase)
            ? text[target[0].Start..target[^1].End]
            : target[^1].Text;

        object value = new Reader(this, context, script, text, tokens: tokens.GetRange(at + 1, tokens.Count - at - 1)).Value();
        context.Variables.TryGetValue(name, out object current);
        if (tokens[at].Text.Length == 2)
            value = Arithmetic(tokens[at].Text[0], current, value);
        // Example: count holds int 3 and the line is "count += 2.5": Arithmetic gives float 5.5,
        // and since the current value is an int, Cast truncates it to 5. A variable holding a
        // non-number simply takes the new value.
        context.Variables[name] = type is not null ? Cast(value, type)
            : current is int or float && value is int or float ? Cast(value, current is int ? "int" : "float")
            : value;
        return true;
    }

    /// <summary>
    /// A declaration without a value ("int count"), or a call. A call of one of the script's own
    /// functions steps through it, so a latent call inside suspends this event too.
    /// </summary>
    private IEnumerable<bool> Statement(PapyrusExecutionContext context, PapyrusSourceScript script, string text, List<Token> tokens)
    {
        // Example: "int count" sets count to 0, "string s" to an empty string, and "Actor a" to
        // None.
        if (tokens.Count == 2 && tokens[0].Kind == TokenKind.Name && tokens[1].Kind == TokenKind.Name)
        {
            context.Variables[tokens[1].Text] = Cast(null, tokens[0].Text);
            yield break;
        }
        // Registry calls in the line run inside this Value call; only a top-level call of the
        // script's own function is held back in OwnCall.
        var reader = new Reader(this, context, script, text, statement: true, tokens);
        reader.Value();
        // Anything but a single call that ends the line is logged and skipped, though calls inside
        // it have already run. Example: "Foo() + 1" runs Foo and then logs the warning.
        if (!reader.WasCall || !reader.AtEnd)
        {
            Common.Logging.Write(Common.LogLevel.Warning, "Papyrus {0}: statement '{1}' not understood.",
                script.ScriptName, text);
            yield break;
        }
        // The held-back call's statements run inline through Execute, so a latent call inside
        // suspends the whole event. Its return value is not used.
        if (reader.OwnCall is { } call)
        {
            Bind(context, call.Function, call.Arguments);
            foreach (bool step in Execute(context, script, call.Function.Statements, new Frame()))
                yield return step;
        }
    }

    /// <summary>
    /// Runs one of the script's functions for its value. A latent call inside cannot wait here and
    /// is passed over.
    /// </summary>
    private object CallOwn(PapyrusExecutionContext context, PapyrusSourceScript script,
        PapyrusFunction function, object[] args)
    {
        // Each yield means a statement asked to suspend; the pending wait is cleared and the loop
        // steps on, so the function runs to its end at once.
        var frame = new Frame();
        Bind(context, function, args);
        foreach (bool _ in Execute(context, script, function.Statements, frame))
        {
            Common.Logging.Write(Common.LogLevel.Debug, "Papyrus {0}.{1}: latent call inside an expression does not wait.",
                script.ScriptName, function.Name);
            context.ClearPendingLatent();
        }
        return frame.Value;
    }

    /// <summary>
    /// A registry call as a statement goes through TryInvoke, inside an expression through
    /// TryEvaluate. A name neither the script nor the registry knows is logged and gives None.
    /// </summary>
    private object CallRegistry(PapyrusExecutionContext context, PapyrusSourceScript script,
        PapyrusCall call, bool statement)
    {
        // TryInvoke gives no value, so a call made as a statement always returns None here. A
        // function the registry recognises but does not handle is not logged.
        object result = null;
        bool handled = statement
            ? functions.TryInvoke(context, call)
            : functions.TryEvaluate(context, call, out result);
        if (!handled && !functions.IsRecognizedFunction(call.Name))
            Common.Logging.Write(Common.LogLevel.Warning, "Papyrus {0}: unknown function {1}{2}.",
                script.ScriptName, call.Target is null ? string.Empty : call.Target + ".", call.Name);
        return result;
    }

    /// <summary>
    /// Arm order matters: bool and string are IConvertible too, so they come before the number arm.
    /// Example: the string "0" is true because it is not empty, while the int 0 is false. A
    /// reference is always true.
    /// </summary>
    private static bool IsTrue(object value) => value switch
    {
        null => false,
        bool flag => flag,
        string text => text.Length > 0,
        TesObject => true,
        IConvertible => ToNumber(value) != 0,
        _ => true
    };

    /// <summary>
    /// Unparsable text counts as 0 and a reference as its entity id. Example: "2.5" gives 2.5,
    /// "abc" gives 0.
    /// </summary>
    private static double ToNumber(object value) => value switch
    {
        null => 0,
        bool flag => flag ? 1 : 0,
        string text => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : 0,
        TesObject reference => reference.EntityId,
        IConvertible number => number.ToDouble(CultureInfo.InvariantCulture),
        _ => 0
    };

    /// <summary>
    /// Text as Papyrus casts it: None, True/False, numbers in the invariant culture, references as
    /// their hex entity id.
    /// </summary>
    private static string Text(object value) => value switch
    {
        null => "None",
        bool flag => flag ? "True" : "False",
        TesObject reference => "0x" + reference.EntityId.ToString("X8", CultureInfo.InvariantCulture),
        uint form => "0x" + form.ToString("X8", CultureInfo.InvariantCulture),
        IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };

    /// <summary>
    /// A value as argument text for the registry, which reads quoted text as a string and hex as a
    /// form.
    /// </summary>
    private static string Literal(object value) => value is string text ? "\"" + text + "\"" : Text(value);

    /// <summary>
    /// "as" to int truncates, to bool takes truthiness; other types pass the value through. A null
    /// value gives the type's default.
    /// </summary>
    private static object Cast(object value, string type) => type.ToLowerInvariant() switch
    {
        "int" => (int)ToNumber(value),
        "float" => (float)ToNumber(value),
        "bool" => IsTrue(value),
        "string" => value is null ? string.Empty : Text(value),
        _ => value
    };

    /// <summary>
    /// '+' joins text when either side is a string. Two ints stay an int; otherwise the result is
    /// a float.
    /// </summary>
    private static object Arithmetic(char operation, object left, object right)
    {
        // A string on either side makes '+' join both sides' text, so "Count: " + 3 gives "Count:
        // 3"; other operators on strings use their numeric value.
        if (operation == '+' && (left is string || right is string))
            return Text(left) + Text(right);
        // Bools, None and small whole types count as ints, so true + 1 gives 2 and 7 / 2 gives 3;
        // an int division or remainder by zero throws DivideByZeroException.
        if (left is int or short or ushort or byte or uint or bool or null &&
            right is int or short or ushort or byte or uint or bool or null)
        {
            int a = (int)ToNumber(left), b = (int)ToNumber(right);
            return operation switch { '+' => a + b, '-' => a - b, '*' => a * b, '/' => a / b, _ => a % b };
        }
        // Any float or other type makes the result float: 7 / 2.0 gives 3.5, and a float division
        // by zero gives infinity or NaN instead of throwing.
        float x = (float)ToNumber(left), y = (float)ToNumber(right);
        return operation switch { '+' => x + y, '-' => x - y, '*' => x * y, '/' => x / y, _ => x % y };
    }

    /// <summary>
    /// None equals None and form 0. A reference equals another with its entity id, or that id as a
    /// number. Strings compare ignoring case.
    /// </summary>
    private static bool AreEqual(object left, object right)
    {
        // An int 0 does not equal None; only a uint zero, the form a property lookup yields,
        // matches.
        if (left is null || right is null)
            return (left ?? right) is null or 0u;
        // Example: "5" == 5 is true, and so is "abc" == "ABC".
        if (left is string || right is string)
            return string.Equals(Text(left), Text(right), StringComparison.OrdinalIgnoreCase);
        // Example: true == 1 and false == 0 are both true.
        if (left is bool || right is bool)
            return IsTrue(left) == IsTrue(right);
        return ToNumber(left) == ToNumber(right);
    }

    /// <summary>
    /// None sorts as 0 against numbers; with a string on either side both compare as text ignoring
    /// case.
    /// </summary>
    private static int Compare(object left, object right)
        => left is string || right is string
            ? string.Compare(Text(left), Text(right), StringComparison.OrdinalIgnoreCase)
            : ToNumber(left).CompareTo(ToNumber(right));

    private enum TokenKind { Number, String, Name, Symbol }

    /// <summary>
    /// Start and End are offsets into the line, End exclusive, so argument text can be sliced back
    /// out of it.
    /// </summary>
    private readonly record struct Token(TokenKind Kind, string Text, int Start, int End);

    private static readonly string[] TwoCharSymbols =
        ["==", "!=", "<=", ">=", "&&", "||", "+=", "-=", "*=", "/=", "%="];

    private static List<Token> Tokenize(string text)
    {
        var tokens = new List<Token>();
        int index = 0;
        while (index < text.Length)
        {
            char c = text[index];
            int start = index;
            if (char.IsWhiteSpace(c))
            {
                index++;
                continue;
            }
            if (c == '"')
            {
                // A backslash skips the next character, so \" does not end the string; an
                // unterminated string runs to the end of the line. The token keeps its quotes.
                for (index++; index < text.Length && text[index] != '"'; index++)
                    if (text[index] == '\\') index++;
                index = Math.Min(index + 1, text.Length);
                tokens.Add(new Token(TokenKind.String, text[start..index], start, index));
            }
            else if (char.IsDigit(c) || c == '.' && index + 1 < text.Length && char.IsDigit(text[index + 1]))
            {
                // "0x" starts a hex number of hex digits only; otherwise digits and dots run
                // together, so ".5" and even "1.2.3" are single tokens.
                if (c == '0' && index + 1 < text.Length && (text[index + 1] == 'x' || text[index + 1] == 'X'))
                    for (index += 2; index < text.Length && Uri.IsHexDigit(text[index]); index++) { }
                else
                    for (; index < text.Length && (char.IsDigit(text[index]) || text[index] == '.'); index++) { }
                tokens.Add(new Token(TokenKind.Number, text[start..index], start, index));
            }
            else if (char.IsLetter(c) || c == '_')
            {
                // Names may contain ':', so "Fragments:Quests:QF_Foo" is one name; '.' is not part
                // of a name and becomes its own symbol.
                for (; index < text.Length && (char.IsLetterOrDigit(text[index]) || text[index] is '_' or ':'); index++) { }
                tokens.Add(new Token(TokenKind.Name, text[start..index], start, index));
            }
            else
            {
                // Pairs from TwoCharSymbols become one symbol; any other character, including a
                // lone '<' or '!', is a one-character symbol.
                index += index + 1 < text.Length && TwoCharSymbols.Contains(text.Substring(index, 2)) ? 2 : 1;
                tokens.Add(new Token(TokenKind.Symbol, text[start..index], start, index));
            }
        }
        return tokens;
    }

    /// <summary>
    /// Reads one expression and works out its value as it goes. Precedence from loosest: ||, &&,
    /// == !=, comparisons, + -, * / %, unary ! -, "as", then member access, calls and indexing.
    /// The right side of a decided || or && is read without running its calls.
    /// </summary>
    private sealed class Reader
    {
        private readonly PapyrusSourceInterpreter interpreter;
        private readonly PapyrusExecutionContext context;
        private readonly PapyrusSourceScript script;
        private readonly string text;
        private readonly List<Token> tokens;
        private readonly bool statement;
        /// <summary>
        /// position is the next unread token; depth counts open brackets and argument lists so Call
        /// can tell a top-level call; skip is set while reading the side of || or &amp;&amp; that
        /// no longer matters, and Call then reads its arguments without calling.
        /// </summary>
        private int position;
        private int depth;
        private bool skip;

        public bool WasCall { get; private set; }
        public (PapyrusFunction Function, object[] Arguments)? OwnCall { get; private set; }
        public bool AtEnd => position >= tokens.Count;

        public Reader(PapyrusSourceInterpreter interpreter, PapyrusExecutionContext context,
            PapyrusSourceScript script, string text, bool statement = false, List<Token> tokens = null)
        {
            this.interpreter = interpreter;
            this.context = context;
            this.script = script;
            this.text = text;
            this.statement = statement;
            this.tokens = tokens ?? Tokenize(text);
        }

        public object Value() => tokens.Count == 0 ? null : Or();

        private bool Next(string symbol)
        {
            // String tokens never match, so a quoted "as" stays a literal; names match ignoring
            // case, so "AS" works as the cast keyword.
            if (position < tokens.Count && tokens[position].Kind != TokenKind.String &&
                tokens[position].Text.Equals(symbol, StringComparison.OrdinalIgnoreCase))
            {
                position++;
                return true;
            }
            return false;
        }

        private object Or()
        {
            object left = And();
            while (Next("||"))
            {
                // The outer flag is restored afterwards so a skip set by an enclosing operator
                // stays in force. Example: in "a || b && c" with a true, no call in b or c runs.
                // The result is always a bool.
                bool outer = skip;
                skip |= IsTrue(left);
                object right = And();
                skip = outer;
                left = IsTrue(left) || IsTrue(right);
            }
            return left;
        }

        private object And()
        {
            object left = Equality();
            while (Next("&&"))
            {
                bool outer = skip;
                // Example: "x != None && x.IsDisabled()" with x None reads the call without making
                // it.
                skip |= !IsTrue(left);
                object right = Equality();
                skip = outer;
                left = IsTrue(left) && IsTrue(right);
            }
            return left;
        }

        private object Equality()
        {
            object left = Relation();
            while (true)
            {
                if (Next("==")) left = AreEqual(left, Relation());
                else if (Next("!=")) left = !AreEqual(left, Relation());
                else return left;
            }
        }

        private object Relation()
        {
            object left = Additive();
            while (true)
            {
                if (Next("<=")) left = Compare(left, Additive()) <= 0;
                else if (Next(">=")) left = Compare(left, Additive()) >= 0;
                else if (Next("<")) left = Compare(left, Additive()) < 0;
                else if (Next(">")) left = Compare(left, Additive()) > 0;
                else return left;
            }
        }

        private object Additive()
        {
            object left = Multiplicative();
            while (true)
            {
                if (Next("+")) left = Arithmetic('+', left, Multiplicative());
                else if (Next("-")) left = Arithmetic('-', left, Multiplicative());
                else return left;
            }
        }

        private object Multiplicative()
        {
            object left = Unary();
            while (true)
            {
                if (Next("*")) left = Arithmetic('*', left, Unary());
                else if (Next("/")) left = Arithmetic('/', left, Unary());
                else if (Next("%")) left = Arithmetic('%', left, Unary());
                else return left;
            }
        }

        private object Unary()
        {
            if (Next("!"))
                return !IsTrue(Unary());
            // Minus is 0 - value, so it follows Arithmetic's types: negating an int stays an int.
            if (Next("-"))
                return Arithmetic('-', 0, Unary());
            object value = Postfix(out _);
            // "as" binds tighter than the unary operators: "-a as int" casts a first and negates
            // the result, and repeated "as" applies each cast in turn.
            while (Next("as"))
                value = Cast(value, Name());
            return value;
        }

        private string Name()
            => position < tokens.Count ? tokens[position++].Text : string.Empty;

        /// <summary>
        /// Target is the source text of a plain chain of names or a literal, and null once the
        /// value came from a call, brackets or an index.
        /// </summary>
        private object Postfix(out string target)
        {
            object value = Primary(out target);
            while (position < tokens.Count)
            {
                // A member followed by '(' is a call on the target text, or on the literal of the
                // value once no text remains. Example: in "Alias_Boss.GetReference().Disable()"
                // the first call's target is "Alias_Boss" and the second's is the hex text of the
                // returned reference.
                if (Next("."))
                {
                    string member = Name();
                    if (position < tokens.Count && tokens[position].Text == "(")
                    {
                        value = Call(target ?? Literal(value), member);
                        target = null;
                    }
                    else
                    {
                        // Only Self.member reads a variable; any other member read gives None but
                        // extends the target text, so "MyQuest.Alias_X.GetRef()" calls GetRef on
                        // "MyQuest.Alias_X".
                        value = string.Equals(target, "Self", StringComparison.OrdinalIgnoreCase) ? Lookup(member) : null;
                        target = target is null ? null : target + "." + member;
                    }
                }
                else if (Next("["))
                {
                    depth++;
                    object index = Or();
                    depth--;
                    Next("]");
                    // A value that is not a list, or an index out of range, gives None; with a
                    // 3-element array, both [3] and [-1] give None.
                    value = value is System.Collections.IList list && (int)ToNumber(index) is int at &&
                        at >= 0 && at < list.Count ? list[at] : null;
                    target = null;
                }
                else
                    break;
            }
            return value;
        }

        private object Primary(out string target)
        {
            target = null;
            if (position >= tokens.Count)
                return null;
            var token = tokens[position++];
            switch (token.Kind)
            {
                case TokenKind.Number:
                    target = token.Text;
                    // Hex text parses as a signed int, so "0x10" is 16 and "0xFFFFFFFF" is -1;
                    // digits that do not fit an int, such as "99999999999", give 0.
                    if (token.Text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                        return int.TryParse(token.Text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int hex) ? hex : 0;
                    if (token.Text.Contains('.'))
                        return float.TryParse(token.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out float real) ? real : 0f;
                    return int.TryParse(token.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int whole) ? whole : 0;
                case TokenKind.String:
                    target = token.Text;
                    return Unescape(token.Text.Length > 1 ? token.Text[1..^1] : string.Empty);
                // The inner expression leaves no target text, so "(Alias_Boss).Method()" calls on
                // the value's literal instead of the name.
                case TokenKind.Symbol when token.Text == "(":
                    depth++;
                    object inner = Or();
                    depth--;
                    Next(")");
                    return inner;
                // A name followed by '(' is tested before "new", so only "new" without a bracket
                // after it opens an array.
                case TokenKind.Name when position < tokens.Count && tokens[position].Text == "(":
                    return Call(null, token.Text);
                // Example: "new Int[5]" skips the element type and gives an object array of five
                // Nones; a negative size gives an empty array.
                case TokenKind.Name when token.Text.Equals("new", StringComparison.OrdinalIgnoreCase):
                    Name();
                    Next("[");
                    depth++;
                    int size = (int)ToNumber(Or());
                    depth--;
                    Next("]");
                    return new object[Math.Max(0, size)];
                // Keywords compare ignoring case; any other name is looked up, and its text stays
                // as the target for a following member call.
                case TokenKind.Name:
                    target = token.Text;
                    return token.Text.ToLowerInvariant() switch
                    {
                        "true" => true,
                        "false" => false,
                        "none" => null,
                        "self" => context.Self,
                        _ => Lookup(token.Text)
                    };
                default:
                    return null;
            }
        }

        /// <summary>
        /// Papyrus escapes: \n, \t, \" and \\.
        /// </summary>
        private static string Unescape(string literal)
        {
            var builder = new System.Text.StringBuilder(literal.Length);
            for (int index = 0; index < literal.Length; index++)
            {
                // A trailing lone backslash is kept; any escape other than \n and \t just drops
                // the backslash, so "\q" becomes "q".
                if (literal[index] != '\\' || index + 1 == literal.Length)
                {
                    builder.Append(literal[index]);
                    continue;
                }
                char escaped = literal[++index];
                builder.Append(escaped switch { 'n' => '\n', 't' => '\t', _ => escaped });
            }
            return builder.ToString();
        }

        /// <summary>
        /// Context variables shadow script properties of the same name; a property gives its uint
        /// form id, and an unknown name gives None.
        /// </summary>
        private object Lookup(string name)
            => context.Variables.TryGetValue(name, out object value) ? value
                : context.Properties.TryGetValue(name, out uint form) ? form
                : null;

        /// <summary>
        /// Reads the argument list. Each argument keeps its source text when it is a plain name or
        /// literal, and becomes the literal of its value otherwise; "name = value" arguments are
        /// taken by position.
        /// </summary>
        private object Call(string target, string name)
        {
            // Only a call outside every bracket and argument list of a statement line can be the
            // statement itself; calls nested in its arguments are evaluated for their values.
            bool top = statement && depth == 0;
            Next("(");
            depth++;
            var texts = new List<string>();
            var values = new List<object>();
            while (position < tokens.Count && tokens[position].Text != ")")
            {
                // A named argument such as "abForce = true" skips the name and '='; the value
                // still goes by position.
                if (position + 1 < tokens.Count && tokens[position].Kind == TokenKind.Name && tokens[position + 1].Text == "=")
                    position += 2;
                int start = position;
                object value = Or();
                // Example: Foo(Alias_Boss, 1 + 2) passes texts "Alias_Boss" and "3", with the
                // variable's value and 3 as values.
                texts.Add(IsPlain(start, position) ? text[tokens[start].Start..tokens[position - 1].End] : Literal(value));
                values.Add(value);
                Next(",");
            }
            depth--;
            Next(")");
            if (top)
                WasCall = position >= tokens.Count;
            // Under skip the arguments were still read, keeping the position right, but nothing is
            // called and the value is None.
            if (skip)
                return null;

            // A call with no target, on Self, or on the script's own name goes to the script's
            // function of that name when there is one; otherwise the registry gets it.
            bool own = target is null || target.Equals("Self", StringComparison.OrdinalIgnoreCase) ||
                target.Equals(script.ScriptName, StringComparison.OrdinalIgnoreCase);
            if (own && script.Functions.TryGetValue(name, out var function))
            {
                // A top-level own call is left to Statement, which can step through it and
                // suspend; inside an expression it runs at once through CallOwn.
                if (top && WasCall)
                {
                    OwnCall = (function, values.ToArray());
                    return null;
                }
                return interpreter.CallOwn(context, script, function, values.ToArray());
            }
            return interpreter.CallRegistry(context, script,
                new PapyrusCall { Name = name, Target = target, Arguments = texts }, top && WasCall);
        }

        /// <summary>
        /// A literal, a negative number or a chain of names ("Alias_Boss", "MyQuest.Alias_X").
        /// </summary>
        private bool IsPlain(int start, int end)
        {
            // Examples: "5" or "x" (one token) and "-3" (two tokens) are plain; "A.B.C" is plain
            // as an odd run of alternating names and dots; "Foo(x)" and "a + b" are not.
            if (end - start == 1)
                return tokens[start].Kind != TokenKind.Symbol;
            if (end - start == 2 && tokens[start].Text == "-")
                return tokens[start + 1].Kind == TokenKind.Number;
            for (int index = start; index < end; index++)
                if ((index - start) % 2 == 0 ? tokens[index].Kind != TokenKind.Name : tokens[index].Text != ".")
                    return false;
            return end > start && (end - start) % 2 == 1;
        }
    }
}
