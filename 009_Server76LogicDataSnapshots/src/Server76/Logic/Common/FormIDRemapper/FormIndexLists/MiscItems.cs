namespace Server76.Logic.Common.FormIDRemapper.FormIndexLists
{
    /// <summary>
    /// Form IDs of misc items the server compares against; each name ends with its form ID in hex.
    /// </summary>
    public static class MiscItems
    {
        public const uint Caps00000Fh = 0x0000000F;
    }
}
