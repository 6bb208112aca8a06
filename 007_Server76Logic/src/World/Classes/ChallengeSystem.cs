/*
 * Plain data holders for challenges: one row per stat for debug output, and one tracked challenge
 * slot with its stat, target forms, threshold, rewards and expiry.
 */
using System.Collections.Generic;

namespace Server76.Logic.World.Classes
{
    public class ChallengeStatDebugRow
    {
        public uint StatId { get; set; }
        public string StatName { get; set; }
        public uint TargetFormId { get; set; }
        public string TargetEditorId { get; set; }
        public uint Amount { get; set; }
    }

    public class TrackedChallengeSlot
    {
        public uint FormId { get; set; }
        public string EditorId { get; set; }
        public uint StatId { get; set; }
        public uint ProgressTargetFormId { get; set; }
        /// <summary>
        /// Starts as an empty list, so a reader sees no targets instead of null unless the list is
        /// set to null.
        /// </summary>
        public List<uint> TargetFormIds { get; set; } = new();
        public uint Threshold { get; set; }
        public uint AtomsReward { get; set; }
        public uint ScoreReward { get; set; }
        public byte ChallengeType { get; set; }
        public ulong ExpirationTime { get; set; }
    }
}
