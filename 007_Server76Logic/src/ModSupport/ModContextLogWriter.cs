using Server76.Logic.Common;

namespace Server76.Logic.ModSupport;

/// <summary>
/// exposed to scripts as "log"; prefixes each line with the mod's name when it has one.
/// </summary>
public class ModContextLogWriter
{
    public ModContextLogWriter(string modName = null)
    {
        this.modName = modName;
    }

    public void write(string line)
    {
        // With no mod name, the line is logged without a prefix.
        if (string.IsNullOrEmpty(this.modName))
        {
            Logging.Write(LogLevel.MOD, line);
            return;
        }

        Logging.Write(LogLevel.MOD, "[{0}] {1}", this.modName, line);
    }

    private readonly string modName;
}
