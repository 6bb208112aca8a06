using System.Collections.Generic;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// The Papyrus-visible surface of event 53 — what the old
/// <c>Quest053_QuestScript</c> reached through <c>self</c>.
/// </summary>
public interface IHerdHost
{
    bool IsStageDone(ushort stage);
    void SetStage(ushort stage);
    void FillAlias(uint aliasId, uint entityId);
    /// <summary>
    /// Progress is a byte, so each objective's value is limited to 0 to 255.
    /// </summary>
    void SetObjectiveProgress(short objective, byte progress);
    IReadOnlyList<Actor> Players { get; }
    /// <summary><c>GetForcedRefByAlias(1).GetReference().GetLocation()</c> — the start location whose
    /// keywords pick the level pick-list; <c>0</c> if unresolvable.</summary>
    uint EventLocation { get; }
}
