using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Quest.Base;

/// <summary>
/// Optional quest reactions to world objects. The default implementations
/// do nothing and defer to the engine.
/// </summary>
public interface IQuestObjectHooks
{
    /// <summary>An object was spawned.</summary>
    void OnObjectSpawned(TesObject obj) { }
    /// <summary>
    /// An object was activated by an actor. Returns true if the quest
    /// handled the activation.
    /// </summary>
    bool OnObjectActivated(Actor actor, TesObject obj) => false;
    /// <summary>
    /// Keyword query for a quest-owned object. Returns null to defer to
    /// the default handling.
    /// </summary>
    bool? ObjectHasKeyword(TesObject obj, uint objForm, uint keyword) => null;
    /// <summary>
    /// Passage check through a quest-owned gate object. Returns null to
    /// defer to the engine.
    /// </summary>
    bool? GatePassage(Actor actor, TesObject gate) => null;
    /// <summary>
    /// Inbound script RMI aimed at this quest. Return true if handled;
    /// otherwise the function body runs normally.
    /// </summary>
    bool OnScriptRMI(AccountSession session, string scriptName,
        string functionName, uint entityId) => false;
}
