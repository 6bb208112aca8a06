using System;
using System.Collections.Generic;
using System.Linq;

namespace Server76.Logic.Common.Commands
{
    /// <summary>
    /// One node of the command tree. A node without an action is a stub that only groups its
    /// children ("server" in "server.account.create"); names match in any case.
    /// </summary>
    public class CommandNode
    {
        private readonly Dictionary<string, CommandNode> children = new(StringComparer.OrdinalIgnoreCase);
        private readonly Func<string[], object> action;

        /// <summary>Full dotted name as written in the attribute.</summary>
        public string Command { get; private set; }
        /// <summary>Last part of the name; empty for the root.</summary>
        public string Method { get; private set; }
        public string Role { get; private set; }
        public string Description { get; }
        public string[] ArgumentDescription { get; }
        public bool HasResult { get; }
        public bool isStub => action == null;
        public List<string> ParameterNames { get; set; } = new();
        public int RequiredParameterCount { get; set; }
        public ICollection<CommandNode> Children => children.Values;

        public CommandNode(string command, string role, string description, string[] argumentDescription,
            Func<string[], object> action, bool hasResult)
        {
            Command = command ?? string.Empty;
            Role = role ?? "*";
            Description = description;
            ArgumentDescription = argumentDescription ?? Array.Empty<string>();
            this.action = action;
            HasResult = hasResult;
            Method = Command.Split('.').Last();
        }

        /// <summary>
        /// The child of that name, or of that dotted path. Reading a missing child adds a stub for
        /// it, so a path can be walked while it is built. Setting a child over a stub keeps the
        /// stub's children.
        /// </summary>
        public CommandNode this[string name]
        {
            get
            {
                if (name.Contains('.'))
                    return name.Split('.').Aggregate(this, (node, part) => node[part]);
                if (!children.TryGetValue(name, out var child))
                {
                    child = new CommandNode(Path(name), "*", null, null, null, true);
                    children[name] = child;
                }
                return child;
            }
            set
            {
                if (children.TryGetValue(name, out var old))
                    foreach (var grandChild in old.Children)
                        value.children[grandChild.Method] = grandChild;
                children[name] = value;
            }
        }

        private string Path(string name) => string.IsNullOrEmpty(Command) ? name : Command + "." + name;

        /// <summary>
        /// The deepest node that a dotted path reaches below this one; the parts left over are the
        /// command's arguments ("server.account.create.bob" gives "server.account.create"). Null
        /// when not even the first part names a child.
        /// </summary>
        public CommandNode GetNode(string path)
        {
            var node = this;
            foreach (var part in path.Split('.'))
            {
                if (!node.children.TryGetValue(part, out var child))
                    break;
                node = child;
            }
            return node == this ? null : node;
        }

        public void SetRole(string role) => Role = role;

        /// <summary>
        /// A role may run a node whose role is "*" or is named in it ("admin;moderator" holds
        /// "admin").
        /// </summary>
        public bool CanExecute(string role) => Role == "*" || (role != null && role.Contains(Role));

        /// <summary>Runs the command for the role and returns what it returned.</summary>
        public object Execute(string role, string[] args)
        {
            if (isStub)
                return "No command found that matches given commandline";
            if (!CanExecute(role))
            {
                Logging.Write(LogLevel.Warning, "Role {0} may not run command {1}", role, Command);
                return "You are not allowed to run this command";
            }
            // Empty tokens come from splitting an empty remainder; they are no arguments. Quotes
            // that keep an argument with spaces together are taken off.
            var arguments = (args ?? Array.Empty<string>()).Where(a => a.Length > 0)
                .Select(a => a.Length > 1 && a[0] == '"' && a[^1] == '"' ? a[1..^1] : a).ToArray();
            return action(arguments) ?? string.Empty;
        }

        public void ExecuteNoReturn(string role, string[] args) => Execute(role, args);

        public override string ToString() => Command;
    }
}
