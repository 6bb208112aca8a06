namespace Server76.Logic.Data.Snapshots.Structs
{
    /// <summary>
    /// Codes 0 to 31 are all named, so five bits hold every member, and casting a byte of 32 or
    /// more gives an unnamed value. DefaultAdd is 0 and is what a default field holds.
    /// </summary>
    public enum ItemTransferReason : byte
    {
        DefaultAdd = 0,
        Unknown1 = 1,
        Unknown2 = 2,
        Unknown3 = 3,
        Unknown4 = 4,
        Unknown5 = 5,
        Unknown6 = 6,
        Unknown7 = 7,
        Unknown8 = 8,
        Unknown9 = 9,
        ShowAdd = 10,
        Unknown11 = 11,
        Unknown12 = 12,
        Unknown13 = 13,
        Unknown14 = 14,
        Unknown15 = 15,
        Unknown16 = 16,
        Unknown17 = 17,
        Unknown18 = 18,
        Unknown19 = 19,
        Unknown20 = 20,
        Unknown21 = 21,
        Unknown22 = 22,
        Unknown23 = 23,
        Unknown24 = 24,
        Unknown25 = 25,
        Unknown26 = 26,
        Unknown27 = 27,
        Unknown28 = 28,
        Unknown29 = 29,
        Unknown30 = 30,
        Unknown31 = 31,
        /// <summary>
        /// Spellings other code uses for members above.
        /// </summary>
        Unknown10 = ShowAdd
    }
}
