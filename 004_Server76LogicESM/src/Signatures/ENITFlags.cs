namespace Server76.Logic.ESM.Signatures
{
    /// <summary>ALCH ENIT flags.</summary>
    [Flags]
    public enum ENITFlags
    {
    }
}
