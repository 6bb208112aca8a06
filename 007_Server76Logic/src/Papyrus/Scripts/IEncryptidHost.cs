using System.Collections.Generic;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// The Papyrus-visible surface of event 40 ("Encryptid Assault") — what the old
/// <c>Quest40V01A_QuestScript</c> reached through <c>self</c>.
/// </summary>
public interface IEncryptidHost
{
    bool IsStageDone(ushort stage);
    void SetStage(ushort stage);
    void DisplayObjective(short objective);
    void CompleteObjective(short objective);
    void HideObjective(short objective);
    /// <summary>
    /// FillAlias and ForcedRef work in entity ids; ForcedRef gives 0 for an alias left unfilled.
    /// </summary>
    void FillAlias(uint aliasId, uint entityId);
    /// <summary><c>GetForcedRefByAlias</c> — the entity id, <c>0</c> (<c>None</c>) when unfilled.</summary>
    uint ForcedRef(uint aliasId);
    Actor Assaultron { get; }
    IReadOnlyList<Actor> Players { get; }
    void StartWave(string waveId);
}
