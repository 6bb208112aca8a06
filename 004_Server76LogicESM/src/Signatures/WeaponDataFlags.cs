namespace Server76.Logic.ESM.Signatures
{
    /// <summary>WEAP DNAM flags.</summary>
    [Flags]
    public enum WeaponDataFlags : uint
    {
        NonPlayable = 0x00100000,
        /// <summary>A weapon that may not be dropped. Its bit is not known from the code; this one is unused here.</summary>
        CantDrop = 0x00000008,
    }
}
