using Server76.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.World.Classes;

namespace Server76.Logic.World.Managers;

/// <summary>What a player is hitting, resolved the same way the kill routing resolved it: either a whole form, which anything sharing that form counts towards, or a single live object, which is all there is of that spawn.</summary>
public sealed class ChallengeTarget
{
    /// <summary>The base NPC this resolves to. 0 never matches anything.</summary>
    public uint FormId { get; init; }
    /// <summary>The specific spawn, where there is one. Null when the target is a whole form.</summary>
    public Actor? Actor { get; init; }

    /// <summary>A whole base form, whatever is currently alive of it.</summary>
    public static ChallengeTarget? Form(uint formId) => formId == 0 ? null : new ChallengeTarget { FormId = formId };
    /// <summary>A live instance, carrying the form id of its base NPC along with it.</summary>
    public static ChallengeTarget? Of(Actor? actor) => actor == null ? null : new ChallengeTarget { Actor = actor, FormId = actor.baseNPCType.GetFormID() };
}
