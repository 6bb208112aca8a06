/*
 * Holds one challenge's data as plain settable properties with no logic: identifiers and name, a
 * stat's value against a threshold, and completed, sent and tracked flags.
 */
namespace Server76.Logic.World.Classes;

public class ChallengeDebugRow
{
    public uint FormId { get; set; }
    public string EditorId { get; set; }
    public string Name { get; set; }
    public int Frequency { get; set; }
    public int Category { get; set; }
    public string Stat { get; set; }
    /// <summary>
    /// Nothing here ties Completed to Value reaching Threshold; callers set each property
    /// independently.
    /// </summary>
    public uint Value { get; set; }
    public uint Threshold { get; set; }
    public bool Completed { get; set; }
    public bool Sent { get; set; }
    public bool Tracked { get; set; }
    public int TargetCount { get; set; }
    public int SubChallenges { get; set; }
    public string Slot { get; set; }
}
