namespace Server76.Logic.Common.FormIDRemapper.FormIndexLists
{
    /// <summary>
    /// Quest stage list named by a `using static` in Master_LGV01_MoleMiner; they use no member of it.
    /// </summary>
    public enum QuestStageList : uint
    {
    }
}
