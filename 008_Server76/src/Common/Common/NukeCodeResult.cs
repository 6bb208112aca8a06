/*
 * One result code, NotEnoughCodes at 1; 0 has no name.
 */
namespace Server76.Common.Common;

public enum NukeCodeResult : uint
{
    NotEnoughCodes = 1
}
