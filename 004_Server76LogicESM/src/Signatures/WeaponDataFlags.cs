namespace Server76.Logic.ESM.Signatures
{
    /// <summary>WEAP DNAM flags.</summary>
    [Flags]
    public enum WeaponDataFlags : uint
    {
        NonPlayable = 0x00100000,
    }
}
