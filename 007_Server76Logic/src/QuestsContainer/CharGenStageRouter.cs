namespace Server76.Logic.QuestsContainer;

/// <summary>
/// The character-creation quest (76CharGen, QUST_002AF217), whose CharGenQuestScript carries the
/// Vault 76 start lists.
/// </summary>
public static class CharGenStageRouter
{
    public const uint QuestId = 0x002AF217;
}
