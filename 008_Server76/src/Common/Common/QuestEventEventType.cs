/*
 * Quest event categories as int, Coop (0) to Multi (9).
 */
namespace Server76.Common.Common;

public enum QuestEventEventType : int
{
    Coop,
    Versus,
    FreeForAll,
    Defense,
    Wave,
    Boss,
    Special,
    Collection,
    Escort,
    Multi
}
