/*
 * Objective flag bits 0 to 3; Unknown3 sits on bit 2.
 */
namespace Server76.Common.Common;

[Flags]
public enum ObjectiveIndexFlags : uint
{
    ORedWithPrevious = 1 << 0,
    NoStatsTracking = 1 << 1,
    Unknown3 = 1 << 2,
    UsesTimer = 1 << 3
}
