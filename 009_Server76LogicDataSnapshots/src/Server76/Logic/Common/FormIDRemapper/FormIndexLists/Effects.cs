namespace Server76.Logic.Common.FormIDRemapper.FormIndexLists
{
    /// <summary>
    /// Effect list named by a `using static` in the booth quests; they use no member of it.
    /// </summary>
    public enum Effects : uint
    {
    }
}
