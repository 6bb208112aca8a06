using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// The Papyrus-visible surface of event 55 ("Changing Nature") — what the old
/// <c>Quest55V01_QuestScript</c> and its stage fragments reached through <c>self</c>.
/// </summary>
public interface IParadiseHost
{
    /// <summary><c>GetForcedRefByAliasEnsure(3).GetReference()</c> — the quest's location;
    /// <c>0</c> if unresolvable.</summary>
    uint Location { get; }
    FormIndexLists.Quests QuestIndex { get; }
    bool GatheringOpen { get; }
    bool FeedingOpen { get; }
    /// <summary>
    /// TroughCount and Fed take the same int habitat index, so both must use one numbering.
    /// </summary>
    int TroughCount(int habitat);
    void Fed(int habitat, int count, Actor player);
    void Track(Actor actor);
}
