using Server76.Logic.Common;
using Server76.Logic.NetworkHandling;

namespace Server76.Logic.ModSupport;

/// <summary>
/// server commands registered by mods, looked up case-insensitively with or without a leading /.
/// </summary>
public class ModCommandRegistry
{
    /// <summary>
    /// Keys are compared ignoring case, so "Spawn" and "spawn" are the same command.
    /// </summary>
    private readonly Dictionary<string, Entry> commands = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>sets or replaces a named command owned by given mod</summary>
    public void Register(string name, ModContext owner, Jint.Native.JsValue callback, string description = null, string usage = null)
    {
        // lookup is case-insensitive, so one command can exist once per name however it's cased.
        if (string.IsNullOrWhiteSpace(name) || owner == null || callback == null)
        {
            // Invalid registrations are dropped silently, without logging.
            return;
        }

        // All leading slashes are trimmed. A later registration replaces an earlier one under the
        // same name, even one from another mod, and the last owner wins.
        this.commands[name.TrimStart('/')] = new Entry { Owner = owner, Callback = callback, Description = description ?? "Mod command", Usage = usage ?? "" };
    }

    public bool Has(string name) => !string.IsNullOrEmpty(name) && this.commands.ContainsKey(name.TrimStart('/'));

    /// <summary>every registered command for in-game listing: (name, description, usage).</summary>
    public List<(string Name, string Description, string Usage)> GetCommandInfos()
    {
        var infos = new List<(string, string, string)>();
        // The listing shows each key as first inserted. Replacing an entry under differently cased
        // name keeps the original casing.
        foreach (var (name, entry) in this.commands)
        {
            infos.Add((name, entry.Description, entry.Usage));
        }

        return infos;
    }

    /// <summary>
    /// runs the named command's callback (if it exists) with a plain object context,
    /// returning its output to relay back to the invoking client (empty string if nothing).
    /// Returns false when no mod registered this name.
    /// </summary>
    public bool TryDispatch(string name, AccountSession session, string[] args, out string output)
    {
        output = string.Empty;
        if (string.IsNullOrEmpty(name) || !this.commands.TryGetValue(name.TrimStart('/'), out var entry))
        {
            return false;
        }

        // Returns true even when the callback threw or its mod is already faulted, because the
        // name was found. The output is then empty.
        output = entry.Owner.InvokeCommand(entry.Callback, new CommandContext(session, args)) ?? string.Empty;
        return true;
    }

    private sealed class Entry
    {
        public ModContext Owner;
        public Jint.Native.JsValue Callback;
        public string Description;
        public string Usage;
    }

    public class CommandContext
    {
        public CommandContext(AccountSession session, string[] args)
        {
            // Null args become an empty array, so scripts always get an array.
            this.args = args ?? [];
            this.sender = session?.ActiveActor?.Name;
            this.role = session?.AccountInfo?.Role;
            var actor = session?.ActiveActor;
            // With no active actor, the coordinates, location and entityId stay 0, and sender is
            // null.
            if (actor != null)
            {
                // coords for mod commands that place things (spawnEgg etc.); mods
                // validate.
                this.x = actor.Position.X;
                this.y = actor.Position.Y;
                this.z = actor.Position.Z;
                this.location = actor.LocationId;
                this.entityId = actor.EntityId;
            }
        }

        /// <summary>
        /// Fields are lowercase because scripts read them by these names.
        /// </summary>
        public string sender;
        public string role;
        public string[] args;
        public double x, y, z;
        public uint location;
        public uint entityId;
    }
}
