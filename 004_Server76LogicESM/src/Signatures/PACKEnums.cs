/*
 * Byte-sized package enums: PackageType has only the value 18, and PackageInterruptOverride has no
 * members.
 */
namespace Server76.Logic.ESM.Signatures
{
    /// <summary>PKDT type byte.</summary>
    public enum PackageType : byte
    {
        Package = 18,
    }

    public enum PackageInterruptOverride : byte
    {
    }

    public enum PackagePreferredSpeed : byte
    {
        Run = 2,
    }
}
