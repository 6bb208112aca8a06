/*
 * Keeps a tree of command nodes under rootNode and runs typed commandlines against it. Init scans
 * this instance for methods marked with CommandAttribute, and Scan or RegisterDynamic can add
 * more; each dotted name such as "files.get" becomes a path of nodes whose leaf holds a delegate
 * that binds string arguments to the method. Execute and CanExecute first try the mod registry,
 * which is looked up again on every call, and then walk the tree. TranslateConsoleLine rewrites
 * console-style lines into server commandlines, and the help, catalog and autocomplete methods
 * read the same tree. The permissions file can only be applied to nodes that already exist, so
 * commands must be registered before LoadPermissions runs.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.Commands;
using Server76.Logic.ModSupport;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Server76.Logic.Services.ServiceClasses
{
    public class CommandService : ServiceBase
    {
        /// <summary>
        /// Root of the command tree. Its own name is empty, so FindCommandNode and CanExecute
        /// compare a result against it to reject a path that resolved to nothing.
        /// </summary>
        CommandNode rootNode;

        // Commands contributed by loaded mods. Resolved lazily on each call so
        // a mod loaded after this service initialises is visible immediately.
        private ModCommandRegistry ModCommands =>
            ServiceHost.GetService<WorldStateService>(false, true)?.Mods?.Commands;

        /// <summary>
        /// Splits on a space only when an even number of double quotes lies on each side of it, so
        /// quoted text stays one token. For example, say "hello world" now gives say, "hello world"
        /// (quotes kept) and now. Two spaces in a row give an empty token.
        /// </summary>
        readonly Regex regex = new Regex(@"(?<=^[^""]*(?:""[^""]*""[^""]*)*) (?=(?:[^""]*""[^""]*"")*[^""]*$)", RegexOptions.Compiled);

        public CommandService()
        {
           // The root gets role "*", no argument descriptions, no delegate and no result flag. It
           // only groups the other nodes.
           rootNode = new CommandNode("", "*", "RootNode", null, null, false);
        }

        public override void Init()
        {
            // Registers this service's own attributed methods, such as help.
            Scan(this);
        }

        public override void Dispose()
        {
            base.Dispose();
            // Drops the whole tree, so nothing on this service should be called after disposal.
            rootNode = null;
        }

        /// <summary>
        /// Executes the given commandline in a specific role, output is given in string
        /// </summary>
        /// <param name="role"></param>
        /// <param name="commandline"></param>
        /// <returns></returns>
        public string Execute(string role, string commandline)
        {
            // Stays empty for commands that return nothing, and for those the caller gets an empty
            // string back.
            string returnString = string.Empty;

            if (string.IsNullOrWhiteSpace(commandline))
            {
                return "";
            }

            // Only one leading slash is removed here, while CanExecute trims every leading slash.
            if (commandline.StartsWith("/"))
            {
                commandline = commandline.Substring(1);
            }

            // Mod-contributed commands use an exact match on the first token and
            // are handled before the generic argument parsing below.
            var modRegistry = ModCommands;
            if (modRegistry is not null)
            {
                // Dots split like spaces here, so "mymod.do x" and "mymod do x" both give the
                // tokens mymod, do, x. The first token must match a registered mod command, and
                // the remaining tokens become its arguments.
                var modParts = commandline.Split([' ', '\t', '.'],
                    StringSplitOptions.RemoveEmptyEntries);
                if (modParts.Length > 0 && modRegistry.Has(modParts[0]))
                {
                    var modArgs = modParts.Length > 1
                        ? modParts[1..]
                        : Array.Empty<string>();
                    // Dispatch to the mod ends the call whatever it reports. A null result becomes
                    // an empty string, and the tree is not consulted.
                    modRegistry.TryDispatch(modParts[0], null, modArgs, out var modResult);
                    return modResult ?? string.Empty;
                }
            }

            // One token means the line had no space outside quotes.
            var parameters = regex.Split(commandline);

            // First check if the command is a root command
            if (parameters.Length == 1)
            {
                // remove trailing spaces before or after the rootCommand
                commandline = commandline.Replace(parameters[0].ToString(), "").Trim();
                // The command token has already been removed from commandline, so the argument
                // split below normally runs on an empty string. That yields a one-element array
                // holding "", so the first parameter receives "" rather than its default.
                if (rootNode[parameters[0]].HasResult)
                    returnString = rootNode[parameters[0]].Execute(role, [..regex.Split(commandline)])
                        .ToString();
                else
                    rootNode[parameters[0]].Execute(role, [..regex.Split(commandline)]);
            }

            // Check if the command has subcommands and branch out
            else
            {
                // Stays false when the tree has no executable node for the line, and that case
                // produces the "No command found" message below.
                bool foundCommand = false;

                // try to find a flat .xxx command (such as files.get)
                var dotCommand = string.Join(".", parameters);
                // The dotted string includes the argument tokens as well. For "files get a.txt" it
                // is "files.get.a.txt", lowercased, and GetNode is given the whole string.
                var flatNode = rootNode.GetNode(dotCommand.ToLower());
                // Stub nodes only group children and cannot be executed, so they count as not
                // found.
                if (flatNode != null && !flatNode.isStub)
                {
                    foundCommand = true;
                    // The command's parts may be typed with dots or spaces, in any case.
                    commandline = Regex.Replace(commandline, "^" + Regex.Escape(flatNode.ToString()).Replace(@"\.", "[. ]"), "", RegexOptions.IgnoreCase).Trim();
                    // Only this dotted branch catches exceptions from the command. The
                    // single-token branch above has no try block.
                    try
                    {
                        if (flatNode.HasResult)
                            returnString = flatNode.Execute(role, [..regex.Split(commandline)]).ToString();
                        else
                            flatNode.ExecuteNoReturn(role, [..regex.Split(commandline)]);
                    }
                    catch (Exception ex)
                    {
                        // The null set on the next line is turned into "Command returned nothing"
                        // further down when the node has a result.
                        Logging.Write(LogLevel.Error, "Error occured during execution of command {0} with error {1}", commandline, ex);
                        // Any exception thrown by the command leaves the caller with a message
                        // rather than the exception.
                        returnString = null;
                    }
                }


                if (!foundCommand)
                {
                    // Returned as plain text instead of throwing, so callers must compare strings
                    // to detect failure.
                    returnString = "No command found that matches given commandline";
                }
                else
                {
                    // Commands without a result keep the empty string. Result commands that
                    // returned null, returned empty text or threw get a fixed message instead.
                    if (flatNode.HasResult)
                    {
                        if (returnString == string.Empty || returnString == null)
                            returnString = "Command returned nothing";
                    }
                }
            }

            return returnString;
        }


        /// <summary>
        /// Check if the given input commandline can be executed
        /// </summary>
        /// <param name="commandline"></param>
        /// <returns></returns>
        public bool CanExecute(string commandline)
        {
            // Null, empty or blank input can never run.
            if (string.IsNullOrWhiteSpace(commandline))
            {
                return false;
            }

            // TrimStart removes every leading slash, so "//help" is checked as "help".
            commandline = commandline.Trim().TrimStart('/');

            // Mod-contributed commands use an exact match on the first token.
            // Keep in lock-step with Execute's mod branch.
            var modRegistry = ModCommands;
            // Must accept exactly the lines that Execute's mod branch would dispatch, otherwise
            // the two methods disagree.
            if (modRegistry is not null)
            {
                var parts = commandline.Split(
                    [' ', '\t', '.'], StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 0 && modRegistry.Has(parts[0]))
                    return true;
            }

            // The tokens are joined with dots, so "files get" is looked up as "files.get".
            // Argument tokens are part of that path too.
            var splittedCommandline = regex.Split(commandline);

            var node = rootNode.GetNode(string.Join(".", splittedCommandline).ToLower());

            // A path that resolves to the root or to a grouping stub is not a runnable command.
            return node != null && node != rootNode && !node.isStub;
        }
        /// <summary>
        /// Turns one console-style line into zero or more server commandlines. A "team." prefix
        /// gives one line per team member, a line that cannot be mapped gives an empty list, and
        /// otherwise at most one line is produced.
        /// </summary>
        public List<string> TranslateConsoleLine(string line, string caller,
            Func<string, bool> isPlayerName,
            Func<IEnumerable<string>> teamMembers)
        {
            var results = new List<string>();
            if (string.IsNullOrWhiteSpace(line))
                return results;

            // Empty tokens from doubled spaces are dropped, unlike Execute, so they are neither
            // counted nor passed on as arguments.
            var tokens = regex.Split(line.Trim().TrimStart('/'))
                .Where(t => t.Length > 0).ToList();
            if (tokens.Count == 0)
                return results;

            // Only this first token names the command. The remaining tokens are treated as
            // arguments.
            var commandToken = tokens[0];
            string prefix = null;
            string suffix = null;

            // The typed name must match a node exactly. A direct hit means no prefix handling and
            // no alias.
            var node = FindCommandNode(commandToken);
            if (node == null)
            {
                // Leading dotted prefix such as "player.Give ..." or "team.Give ...".
                var remainder = commandToken;
                // A dot must sit strictly inside the token. "player.Give" gives prefix "player"
                // and remainder "Give", while ".Give" and "Give." keep the whole token.
                int dot = commandToken.IndexOf('.');
                if (dot > 0 && dot < commandToken.Length - 1)
                {
                    prefix = commandToken.Substring(0, dot);
                    remainder = commandToken.Substring(dot + 1);
                    // The remainder is tried as a command name after the prefix is split off.
                    node = FindCommandNode(remainder);
                }

                // Console aliases ("disable" rather than "enableref 0").
                if (node == null && ConsoleAliases.TryGetValue(remainder, out var aliasMapping))
                {
                    node = FindCommandNode(aliasMapping.Target);
                    suffix = aliasMapping.Suffix;
                }

                // Lines that match neither a command nor an alias produce no output.
                if (node == null)
                    return results;
            }

            // ParameterNames are filled by Scan from the method's parameter names. Their first
            // entry decides how a prefix or the caller is placed.
            var firstParam = node.ParameterNames.FirstOrDefault()?.ToLowerInvariant() ?? string.Empty;
            // A first parameter whose name mentions player or user takes a player, either the
            // prefix holder or the default caller.
            bool entityNamed = firstParam.Contains("player") || firstParam.Contains("user");
            // Parameters that accept a game object reference may take the prefix
            // as their first value.
            bool entityShaped = !entityNamed && (
                firstParam.Contains("actor") || firstParam.Contains("entity") ||
                firstParam.Contains("object") || firstParam.Contains("ref") ||
                firstParam.Contains("target") || firstParam == "formid");

            // Compared with the argument count to tell whether a leading value is missing and may
            // be inserted.
            int paramCount = node.ParameterNames.Count;
            var holders = new List<string>();
            if (prefix == null)
            {
                // No prefix means a single pass with no forced holder. The caller may still be
                // filled in by FillDefaultHolder.
                holders.Add(null);
            }
            else if (prefix.Equals("player", StringComparison.OrdinalIgnoreCase))
            {
                // "player." means the command runs on the caller.
                holders.Add(caller);
            }
            else if (prefix.Equals("team", StringComparison.OrdinalIgnoreCase))
            {
                // "team." gives one holder per member. An empty team leaves no holders and so
                // yields an empty list, because the branch below excludes "team".
                holders.AddRange(teamMembers?.Invoke() ?? Enumerable.Empty<string>());
            }

            // Any other prefix is passed on as an argument where the command
            // takes an object reference first.
            if (prefix != null && holders.Count == 0
                && !prefix.Equals("team", StringComparison.OrdinalIgnoreCase))
            {
                // Reached only for a prefix other than player or team. The prefix itself becomes
                // data instead of a holder.
                var args = tokens.Skip(1).ToList();
                // For a command whose first parameter is named, for example, targetRef, the line
                // "abc.Cmd" with no other tokens becomes "cmd abc". The prefix is inserted only
                // while arguments are still short.
                if (entityShaped && args.Count < paramCount)
                    args.Insert(0, prefix);
                else if (entityNamed)
                    FillDefaultHolder(args);
                // An alias suffix always goes last, after the prefix and any typed arguments.
                if (suffix != null)
                    args.Add(suffix);
                // The prefix case always yields exactly one commandline.
                results.Add(Compose(node, args));
                return results;
            }

            foreach (var holder in holders)
            {
                // Each pass gets a fresh copy of the arguments, and any literal "player" argument
                // is replaced by the caller's name.
                var rest = tokens.Skip(1)
                    .Select(a => a.Equals("player", StringComparison.OrdinalIgnoreCase) ? caller : a)
                    .ToList();
                // A non-null holder comes only from a "player." or "team." prefix.
                if (holder != null)
                {
                    // A forced holder on a command whose first parameter does not take a player
                    // cancels the whole translation, including lines already built for earlier
                    // team members.
                    if (!entityNamed)
                        return new List<string>();
                    // The holder becomes the first argument. For "team.Give item 1" with members A
                    // and B, this gives "give A item 1" and "give B item 1".
                    rest.Insert(0, holder);
                }
                else if (entityNamed)
                {
                    // With no prefix, the caller is added only when the typed arguments fall
                    // short.
                    FillDefaultHolder(rest);
                }

                if (suffix != null)
                    rest.Add(suffix);

                // Compose uses the node's real name, so an alias or a typed case is replaced by
                // the registered command name.
                results.Add(Compose(node, rest));
            }

            return results;

            // When arguments are missing and the first one is not a player name,
            // the caller is used as the player.
            void FillDefaultHolder(List<string> args)
            {
                // Inserts the caller when arguments are short and the first one is missing, cannot
                // be checked, or is not a known player. With two parameters and args ["10"], where
                // "10" is not a player, the result is [caller, "10"].
                if (args.Count < paramCount && (args.Count == 0 || isPlayerName == null || !isPlayerName(args[0])))
                    args.Insert(0, caller);
            }
        }

        /// <summary>
        /// A command with no arguments is rendered as its name alone, with no trailing space.
        /// </summary>
        private static string Compose(CommandNode node, List<string> args)
            => args.Count == 0 ? node.ToString() : node + " " + string.Join(" ", args);

        private CommandNode FindCommandNode(string name)
        {
            // The lookup key is lowercased, but the comparison below uses the node's own name.
            var found = rootNode.GetNode(name.ToLowerInvariant());
            // Require the real command name to match what was typed
            // (case-insensitively).
            if (found == null || found == rootNode || found.isStub
                || !string.Equals(found.ToString(), name, StringComparison.OrdinalIgnoreCase))
                return null;
            // Only a runnable node whose full name equals the typed name reaches this point.
            return found;
        }

        // Console aliases mapped to an existing command and an optional
        // trailing argument.
        private static readonly Dictionary<string, (string Target, string Suffix)> ConsoleAliases =
            new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
            {
                // Keys compare case-insensitively. Several keys share a target, and a non-null
                // suffix is appended as the final argument of the translated line.
                ["Spawn"] = ("placeatme", null),
                ["Disable"] = ("enableref", "0"),
                ["Enable"] = ("enableref", "1"),
                ["CenterOnCell"] = ("coc", null),
                ["SetStage"] = ("queststage", null),
                ["SetQuestInstanceStage"] = ("queststage", null),
                ["sqis"] = ("queststage", null),
                ["StartQuest"] = ("startquest", null),
                ["StartQuestInstance"] = ("startquest", null),
                ["sqi"] = ("startquest", null),
                ["ResetQuest"] = ("resetquest", null),
                ["ToggleGodMode"] = ("tgm", null),
                ["RewardXP"] = ("xp", null),
                ["LearnRecipe"] = ("learnrecipe", null)
            };

        /// <summary>
        /// Flat list of every server command available to the given role as
        /// (name, argument schema, description) tuples, followed by mod
        /// commands and console aliases.
        /// </summary>
        public System.Collections.Generic.List<(string Command, string Arguments, string Description)>
            GetCatalog(string role)
        {
            // Entries are (name, argument descriptions joined by "|", description). Commands from
            // the tree come first, then mod commands, then aliases.
            var list = new System.Collections.Generic.List<(string, string, string)>();
            // Walks depth-first and lists each runnable node before its own children.
            void Walk(CommandNode node)
            {
                // The children are copied before iteration.
                foreach (var child in node.Children.ToList())
                {
                    if (!child.isStub)
                    {
                        // The role test is a substring check on the caller's role string, and "*"
                        // opens a command to every role.
                        if (child.Role == "*" || role.Contains(child.Role))
                            list.Add((child.ToString(),
                                string.Join("|", child.ArgumentDescription),
                                child.Description ?? string.Empty));
                    }
                    // Recursion also enters stubs, so commands under a grouping node are still
                    // listed.
                    Walk(child);
                }
            }

            // Walk is defined above but runs only after this line, so it always sees a non-null
            // role.
            if (role is null) role = string.Empty;
            // Fills the list from the tree before any mod commands or aliases are added.
            Walk(rootNode);

            // Mod infos arrive as (command, explain, args) and are reordered here into the
            // catalog's (command, args, description) shape. Mod commands are not filtered by role.
            var modRegistry = ModCommands;
            if (modRegistry is not null)
                foreach (var (command, explain, args) in modRegistry.GetCommandInfos())
                    list.Add((command, args ?? string.Empty, explain ?? string.Empty));

            // Append console aliases that resolve to an existing child command
            foreach (var (name, value) in ConsoleAliases)
            {
                // An alias is listed only when its target exists as a runnable command.
                var childNode = FindCommandNode(value.Target);
                // An alias inherits its target's role, so it is shown only when the target would
                // be.
                if (childNode != null && (childNode.Role == "*" || role.Contains(childNode.Role)))
                {
                    // Skipped when a command of the same name, in any case, is already listed. The
                    // description reads like "-> enableref 0: " followed by the target's
                    // description.
                    if (!list.Any(c => c.Item1.Equals(name, StringComparison.OrdinalIgnoreCase)))
                        list.Add((name, string.Join("|", childNode.ArgumentDescription),
                            $"-> {value.Target}{(value.Suffix != null ? " " + value.Suffix : "")}: {childNode.Description}"));
                }
            }

            // Tree commands, mod commands and aliases in that order, with no sorting.
            return list;
        }

        /// <summary>
        /// Register a command using runtime reflection (for scripting)
        /// </summary>
        /// <param name="classReference"></param>
        /// <param name="scriptMethod"></param>
        /// <param name="nodeName"></param>
        /// <param name="role"></param>
        /// <param name="description"></param>
        /// <param name="paramDescription"></param>
        public void RegisterDynamic(object classReference, MethodInfo scriptMethod, string nodeName, string role, string description, string[] paramDescription)
        {

            // The walk starts at the root and moves down one node for each dotted segment before
            // the last.
            var currentNode = rootNode;
            // Set from the final dotted segment. The delegate below captures it, so it is also the
            // name the script method receives.
            var methodName = string.Empty;

            Logging.Write(LogLevel.Trace, "Creating dynamic command node {0}, role {1}, description {2}", nodeName, role, description, string.Join(" :: ", paramDescription));

            // Only dotted names are accepted, so every dynamic command sits at least one level
            // below the root.
            if (nodeName.Contains("."))
            {
                string[] commandSplit = nodeName.Split('.');

                // Add all nodes up to but not including the final node name as a branching path in the runtime tree
                if(commandSplit.Length > 1)
                {
                    for(int i = 0; i < commandSplit.Length-1; i++)
                    {
                        // The indexer is used to step into each segment before the last, so
                        // "a.b.c" places the command c under a then b.
                        currentNode = currentNode[commandSplit[i]];
                    }
                }
                // The last segment becomes the leaf key. The node itself keeps the full dotted
                // name.
                methodName = commandSplit[commandSplit.Length-1];
            }
            else
            {
                // Dynamic commands cannot be root nodes
                Logging.Write(LogLevel.Error, "Dynamic commands {0} isn't not allowed to be root nodes. Sorry", nodeName);
                // An undotted name is logged and the registration is dropped.
                return;
            }

            // Finally add the node
            currentNode[methodName] = new CommandNode(nodeName, role, description, paramDescription,
                (args) =>
                {
                    // The script method receives the command name and the argument list
                    object[] executionArguments = new object[scriptMethod.GetParameters().Length];
                    // The script method's first two parameters receive the leaf name and the
                    // argument array, so it needs at least two. Any further parameters stay null.
                    executionArguments[0] = methodName;
                    // The arguments are passed through as one array rather than being spread over
                    // separate parameters.
                    executionArguments[1] = args.Select(item => item).ToArray();

                    try
                    {
                        // The hasResult flag passed below is always true, so Execute treats
                        // dynamic commands as result commands.
                        return scriptMethod.Invoke(classReference, executionArguments);
                    }
                    catch (Exception ex)
                    {
                        Logging.Write(LogLevel.Error, "Script Invoke {0} threw exception : {1}", methodName, ex);
                        // Errors are reported as a false result rather than rethrown.
                        return false;
                    }

                }, true);

        }

        /// <summary>
        /// Loads the permissions file and applies its roles to existing nodes
        /// </summary>
        public void LoadPermissions()
        {
            // Runs against the current tree, so it has to follow every Scan and RegisterDynamic
            // call whose commands it should affect.
            Logging.Write(LogLevel.Trace, "Loading permissions file");
            // Lines have the form "node:role". Only the first two colon-separated fields are read.
            var path = Path.Combine(Settings.Instance.ServerDataPath, "permissions.cfg");
            // A missing file leaves every role as registered.
            if (File.Exists(path))
            {
                foreach (var line in File.ReadAllLines(path))
                {
                    // Lines starting with # are skipped.
                    if (!line.StartsWith("#"))
                    {
                        // Lines without a colon, or with an empty name or role, are ignored.
                        var splits = line.Split(':');
                        if (splits.Length > 1 && !string.IsNullOrEmpty(splits[0]) && !string.IsNullOrEmpty(splits[1]))
                        {
                            // The node name is looked up exactly as written, without lowercasing.
                            var node = rootNode.GetNode(splits[0]);
                            if (node != null)
                            {
                                // A role equal to the current one is left alone and not logged.
                                if (splits[1] != node.Role)
                                {
                                    Logging.Write(LogLevel.Error, "Permissions file changed node {0} from role {1} to role {2}", splits[0], node.Role, splits[1]);
                                    // Each changed role is logged at error level before it is
                                    // applied.
                                    node.SetRole(splits[1]);
                                }
                            }
                            else
                            {
                                // An entry for an unknown command is only logged.
                                Logging.Write(LogLevel.Error, "Permissions file has a node that doesn't exist: {0}", splits[0]);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites the permissions file from the tree while keeping any roles already set in it.
        /// </summary>
        public void WriteOutPermissions()
        {
            Logging.Write(LogLevel.Trace, "Writing/Updating permissions file");
            var path = Path.Combine(Settings.Instance.ServerDataPath, "permissions.cfg");
            // Stays an empty array when the file does not exist yet, so every command is written
            // with its registered role.
            string[] oldPermissions = new string[0];
            if (File.Exists(path))
            {
                // The old lines must be read before the StreamWriter below, because opening it
                // truncates the file.
                oldPermissions = File.ReadAllLines(path);
            }

            // Only the header and one line per command are written back, so other comment lines
            // and entries for commands that no longer exist are lost.
            using (var writer = new StreamWriter(path))
            {
                // This header line starts with #, so LoadPermissions skips it when reading the
                // file back.
                writer.WriteLine("# Server76 Permissions file");
                // Walks the whole tree from the root.
                WriteOutNode(writer, rootNode, oldPermissions);
            }
        }

        /// <summary>
        /// The rootNode parameter shadows the field and is whichever node is being visited. The
        /// walk is pre-order, each node before its children.
        /// </summary>
        private void WriteOutNode(StreamWriter sw, CommandNode rootNode, string[] existingPermissions)
        {
            // leaf node
            if (!rootNode.isStub && !string.IsNullOrEmpty(rootNode.Method))
            {

                // Set when an existing line for this node is found in the old file.
                bool found = false;
                foreach (var item in existingPermissions)
                {
                    // The match is on the full name plus a colon, so "files.get:" does not match
                    // the line for "files.getall".
                    if (item.StartsWith(rootNode + ":"))
                    {
                        found = true;
                    }
                }

                // if we didn't find it in the existing permissions file
                // write out the one that can be modified, else write back out
                // what was already there
                if (!found)
                {
                    // A new command is written with its current role, ready to be edited.
                    sw.WriteLine($"{rootNode}:{rootNode.Role}");
                }
                else
                {
                    // An existing line is copied unchanged, so a role edited in the file survives
                    // a rewrite. When several lines match, only the first is kept.
                    sw.WriteLine(existingPermissions.Where(item => item.StartsWith(rootNode + ":")).FirstOrDefault());
                }

            }

            // The children are visited whether or not this node was written.
            if (rootNode.Children != null)
            {
                foreach (var node in rootNode.Children)
                {
                    // Each child is written in tree order, before its own children.
                    WriteOutNode(sw, node, existingPermissions);
                }
            }



        }


        /// <summary>
        /// Built in command to show server commands
        /// </summary>
        /// <param name="parentCommand"></param>
        /// <param name="showTitle"></param>
        /// <returns></returns>
        [Command("help", "*", "Shows help", "Optionally command to show more help")]
        public string ShowHelp(string parentCommand = null, bool showTitle = true)
        {
            // Lines are collected first so they can be sorted before output.
            List<string> cmds = new List<string>();

            // Holds the optional title and the sorted command lines.
            var stringBuilder = new StringBuilder();

            // The title and one blank line come first.
            if (showTitle)
            {
                // The title names the command only when parentCommand is not null.
                stringBuilder.AppendLine($"Showing Help" + (parentCommand != null ? " for command " + parentCommand : ""));
                stringBuilder.AppendLine("");
            }


            // Defaults to the whole tree when no command is given.
            var currentNode = rootNode;
            if (!string.IsNullOrWhiteSpace(parentCommand))
            {
                // When run through Execute with no argument, parentCommand is "", so help starts
                // at the root.
                currentNode = rootNode[parentCommand];
            }

            // Only this node's children are visited here. Deeper levels come from ShowHelpInline.
            foreach (var node in currentNode.Children)
            {
                // Descendants of each child are gathered through ShowHelpInline, looked up by the
                // child's full name.
                if (node.Children != null)
                {
                    // The returned lines are merged into the same list, so the sort below covers
                    // every level.
                    var commandsRet = ShowHelpInline(node.ToString(), true);
                    cmds.AddRange(commandsRet);
                }
                // Stubs are not shown themselves, only their descendants.
                if (!node.isStub)
                {
                    // Dots in names are shown as spaces, so a line reads " * files get
                    // (arg1,arg2): description ".
                    if (node.ArgumentDescription == null)
                        cmds.Add(string.Format(" * {0}: {1}", node.ToString().Replace('.', ' '), node.Description));
                    else
                        cmds.Add(string.Format(" * {0} ({2}): {1} ", node.ToString().Replace('.', ' '), node.Description, string.Join(",", node.ArgumentDescription)));
                }
            }

            // The list is sorted as a whole, so nested commands are interleaved with top-level
            // ones rather than grouped.
            cmds.Sort();
            // CRLF joins the lines. No trailing newline is added.
            stringBuilder.Append(string.Join("\r\n", cmds));
            // Returned as a string because help is itself a result command.
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Works like ShowHelp but returns unsorted lines without a title, and recurses through
        /// itself.
        /// </summary>
        public List<string> ShowHelpInline(string parentCommand = null, bool showTitle = true)
        {
            // Lines from this level and all deeper levels are gathered into this one list.
            List<String> cmds = new List<String>();

            // Defaults to the root when no command is given.
            var currentNode = rootNode;
            if (!string.IsNullOrWhiteSpace(parentCommand))
            {
                // The node is looked up by its full dotted name, as passed from the loop below.
                currentNode = rootNode[parentCommand];
            }

            // Each child contributes its descendants first and then its own line.
            foreach (var node in currentNode.Children)
            {
                if (node.Children != null)
                {
                    // Recursion passes the child's full name, so every descendant is reached.
                    var commandsRet = ShowHelpInline(node.ToString(), true);
                    cmds.AddRange(commandsRet);
                }
                // Stubs add no line of their own.
                if (!node.isStub)
                {
                    // Uses the same line format as ShowHelp.
                    if (node.ArgumentDescription == null)
                        cmds.Add(string.Format(" * {0}: {1}", node.ToString().Replace('.', ' '), node.Description));
                    else
                        cmds.Add(string.Format(" * {0} ({2}): {1} ", node.ToString().Replace('.', ' '), node.Description, string.Join(",", node.ArgumentDescription)));
                }
            }

            // The lines are unsorted. ShowHelp sorts them after merging.
            return cmds;
        }

        /// <summary>
        /// Returns a list of every registered command as
        /// (command, description, arguments) tuples, the arguments being the
        /// comma-separated argument descriptions.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public System.Collections.Generic.List<(string command, string explain, string args)> GetCommandList(CommandNode node = null)
        {

            // Entries are (name with spaces, description, argument descriptions joined by ", ").
            var cmds = new System.Collections.Generic.List<(string command, string explain, string args)>();

            // A null node means the whole tree, starting from the root.
            if (node == null)
            {
                node = rootNode;
            }

            // Descendants are listed before the child itself.
            foreach (var childNode in node.Children)
            {
                // Recurses only into children that have children of their own.
                if (childNode.Children != null && childNode.Children.Count > 0)
                {
                    cmds.AddRange(GetCommandList(childNode));
                }
                // Grouping stubs contribute no entry.
                if (!childNode.isStub)
                {
                    // Dots in names become spaces here.
                    cmds.Add((childNode.ToString().Replace('.', ' '), childNode.Description,
                        childNode.ArgumentDescription != null ? string.Join(", ", childNode.ArgumentDescription) : ""));
                }
            }

            // Mod-contributed commands belong to the root namespace.
            if (node == rootNode)
            {
                // Mod commands are added only at the top-level call, so the recursive calls do not
                // repeat them.
                var modRegistry = ModCommands;
                // Mod infos already have the (command, explain, args) shape, so they are appended
                // as they are.
                if (modRegistry is not null)
                    cmds.AddRange(modRegistry.GetCommandInfos());
            }

            // The entries are not sorted.
            return cmds;
        }

        /// <summary>
        /// Scans a class for commands
        /// </summary>
        /// <param name="classReference"></param>
        public void Scan(object classReference)
        {
            // Only public methods, including inherited ones, are scanned, and only an attribute
            // declared on the method itself counts.
            Logging.Write(LogLevel.Trace, "Scanning class {0} for commands", classReference.GetType().Name);
            // find all the command methods
            foreach (var method in classReference.GetType().GetMethods())
            {
                // Methods without the attribute are skipped.
                var attribute = method.GetCustomAttribute<CommandAttribute>(false);

                if (attribute != null)
                {
                    // Each attributed method starts its walk from the root.
                    var currentNode = rootNode;
                    // Set below to the last dotted segment of the command name, or to the whole
                    // name.
                    var methodName = string.Empty;

                    // The argument count in the log comes from the attribute's descriptions, not
                    // from the method.
                    Logging.Write(LogLevel.Trace, "Found command {0} with {1} arguments", attribute.Command, attribute.ArgumentDescription != null ? attribute.ArgumentDescription.Length : 0);

                    // determine whether this is a branch node with multiple commands
                    if (attribute.Command.Contains("."))
                    {
                        // "files.get" gives branch "files" and leaf "get". Branch nodes are
                        // reached through the indexer before the leaf is set.
                        string[] commandSplit = attribute.Command.Split('.');

                        // Add all nodes up to but not including the final node name as a branching path in the runtime tree
                        if (commandSplit.Length > 1)
                        {
                            for (int i = 0; i < commandSplit.Length - 1; i++)
                            {
                                // Each branch segment moves the walk one level down.
                                currentNode = currentNode[commandSplit[i]];
                            }
                        }
                        // The last segment is the leaf key under the branch.
                        methodName = commandSplit[commandSplit.Length - 1];
                    }
                    else
                    {
                        // No dots, aka its just a root "help" command on its own
                        methodName = attribute.Command;
                    }

                    // The method's parameters are read here to fill ParameterNames and
                    // RequiredParameterCount once the node exists.
                    var parameters = method.GetParameters();

                    // Finally add the node
                    currentNode[methodName] = new CommandNode(attribute.Command, attribute.Role, attribute.Description, attribute.ArgumentDescription,
                        (args) =>
                        {
                            // Missing arguments take the parameter's default value,
                            // string arguments are parsed into the parameter types
                            var methodParameters = method.GetParameters();
                            // Sized from the method, so extra typed arguments beyond its parameter
                            // count are ignored.
                            object[] executionArguments = new object[methodParameters.Length];
                            // Arguments are placed by position, first to first.
                            for (int i = 0; i < executionArguments.Length; i++)
                            {
                                // A missing argument takes the parameter's DefaultValue. For a
                                // parameter without a default that is DBNull.Value, so the string
                                // cast below throws and the command returns null after logging.
                                executionArguments[i] = (args != null && args.Length > i) ? args[i] : methodParameters[i].DefaultValue;
                            }

                            // Parameter conversion is guarded by its own try block, separate from
                            // the invoke.
                            try
                            {
                                for (int i = 0; i < methodParameters.Length; i++)
                                {
                                    // Null values are passed through unconverted.
                                    if (executionArguments[i] == null || methodParameters[i] == null)
                                        continue;

                                    // String parameters and defaults that already have the
                                    // parameter's type skip parsing.
                                    if (methodParameters[i].ParameterType == executionArguments[i].GetType())
                                        continue;

                                    // "5" for an int parameter becomes 5. If parsing fails, the
                                    // string is kept and Invoke then fails on the type mismatch,
                                    // returning null.
                                    if (TryParse(methodParameters[i].ParameterType, (string)executionArguments[i], out object typedValue))
                                        executionArguments[i] = typedValue;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Fails to get arguement, will probably fail to bind it too
                                Logging.Write(LogLevel.Error, "Couldn't apply parameters for {0} with exception {1}", methodName, ex);
                                // A conversion failure ends the command with a null result.
                                return null;
                            }

                            // The invoke is guarded separately, so a throwing command method is
                            // logged and does not propagate.
                            try
                            {
                                // Invoke the method
                                return method.Invoke(classReference, executionArguments);
                            }
                            catch (Exception ex)
                            {
                                // Exceptions from the invoked method are logged under the leaf
                                // name.
                                Logging.Write(LogLevel.Error, "Couldn't execute command {0} with error {1}", methodName, ex);
                                // An invoke failure also ends with a null result.
                                return null;
                            }

                        }, method.ReturnType != typeof(void));

                    // Looks the leaf up again to attach parameter metadata, which
                    // TranslateConsoleLine relies on.
                    var node = currentNode.GetNode(methodName);
                    // Nothing is attached if the lookup returns null.
                    if (node != null)
                    {
                        // Parameter names are kept in declaration order, and TranslateConsoleLine
                        // reads the first of them.
                        node.ParameterNames = parameters.Select(p => p.Name).ToList();
                        // Parameters without a default count as required.
                        node.RequiredParameterCount = parameters.Count(p => !p.HasDefaultValue);
                    }
                }

            }

        }

        /// <summary>
        /// Attempts to parse a string into a typed value.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool TryParse(Type type, string value, out object result)
        {

            // Reflection failures are caught below, and the raw string is kept.
            try
            {
                // Look for our static TryParse function
                MethodInfo tryParse = type.GetMethod("TryParse",
                    BindingFlags.Static | BindingFlags.Public,
                    null,
                    new Type[] { typeof(string), type.MakeByRefType() },
                    null);
                // When the type has such a method, its own parsing decides the result.
                if (tryParse != null)
                {
                    // The second slot receives the out value after the call.
                    var parameters = new object[] { value, null };
                    // A failed parse still fills the out slot with the type's default value.
                    bool success = (bool)tryParse.Invoke(null, parameters);
                    // The parsed value is read back from the out slot.
                    result = parameters[1];
                    // Reports whether the type's own TryParse succeeded.
                    return success;
                }
                else
                {
                    // no tryparse function, safer to just assign the string
                    result = value;
                    // A type without TryParse gets the string itself and reports success, leaving
                    // any mismatch to Invoke.
                    return true;
                }
            }
            catch
            {
                // set it as is
                result = value;
                // The raw string is returned alongside false.
                return false;
            }
        }

        /// <summary>
        /// Based on the input string, a list of String's are returned that match this string and the name of their method
        /// </summary>
        /// <param name="inputString"></param>
        /// <returns></returns>
        public List<string> GetNodes(string inputString)
        {
            // Each entry starts with a space, followed by the spaced name, any argument
            // descriptions and the description in brackets.
            var list = new List<string>();

            // Matching is case-insensitive because the input and method names are lowercased.
            string commandString = inputString.ToLower();

            // A space means a command has been typed in full: it and its direct children are
            // listed.
            if (commandString.Contains(' '))
            {

                // "files get" becomes the path "files.get".
                var tryCommand = string.Join(".", commandString.Split(' '));
                var node = rootNode.GetNode(tryCommand.ToLower());
                // An unknown path gives an empty list.
                if (node == null)
                    return list;
                // The entry for the typed command comes first, followed by its children.
                if (!node.ArgumentDescription.Any())
                    list.Add($" {node.ToString().Replace(".", " ")} ({node.Description})");
                else
                    list.Add($" {node.ToString().Replace(".", " ")} {string.Join(" ", node.ArgumentDescription)} ({node.Description})");


                // Only direct children are listed, not deeper levels.
                foreach (var childNode in node.Children)
                {
                    // Each child gets the same line format as its parent.
                    if (!childNode.ArgumentDescription.Any())
                        list.Add($" {childNode.ToString().Replace(".", " ")} ({childNode.Description})");
                    else
                        list.Add($" {childNode.ToString().Replace(".", " ")} {string.Join(" ", childNode.ArgumentDescription)} ({childNode.Description})");
                }

            }
            else
            {
                // return ourselves and children
                foreach (var childNode in rootNode.Children)
                {
                    // Without a space, this is a prefix match on the top-level names. "fi" matches
                    // "files" but nothing nested under it.
                    if (childNode.Method.ToLower().StartsWith(commandString))
                    {
                        // Each matching top-level command gets one line.
                        if (!childNode.ArgumentDescription.Any())
                            list.Add($" {childNode.ToString().Replace(".", " ")} ({childNode.Description})");
                        else
                            list.Add($" {childNode.ToString().Replace(".", " ")} {string.Join(" ", childNode.ArgumentDescription)} ({childNode.Description})");
                    }
                }

                // Also, include modded commands in the autocomplete results
                var modRegistry = ModCommands;
                // Mod commands are offered only while the first word is being typed, not after a
                // space.
                if (modRegistry is not null)
                {
                    // The mod infos are read here as (command, explain, args).
                    foreach (var (cmd, explain, args) in modRegistry.GetCommandInfos())
                    {
                        // The same case-insensitive prefix rule as for tree commands.
                        if (!cmd.ToLower().StartsWith(commandString)) continue;
                        // Mod entries without arguments omit the argument part.
                        list.Add(string.IsNullOrEmpty(args)
                            ? $" {cmd} ({explain})"
                            : $" {cmd} {args} ({explain})");
                    }
                }
            }

            // The results come in tree order, followed by mod commands, with no sorting.
            return list;

        }
    }
}
