/*
 * Carries an optional list of enabled mod names, left null unless set.
 */
namespace Server76.Logic.ModSupport;

public class EnabledModEntry
{
    public List<string>? EnabledMods { get; set; }
}
