namespace Server76.Logic.Data.Snapshots.Structs
{
    public static class SnapshotConstants
    {
        /// <summary>
        /// Bits of a sequence's additional message flags byte. A sequenced reliable block (sequence,
        /// size, count, data) comes first when MessageSequenced is set; an unsequenced block follows
        /// when MessageUnsequencedPresent is set.
        /// </summary>
        [System.Flags]
        public enum MessageFlag : byte
        {
            MessageSequenced = 0x01,
            MessageUnsequencedPresent = 0x02,
        }
    }
}
