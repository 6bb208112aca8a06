using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common;
using Server76.Logic.World;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Host for quest progress bar scripts: stage-done checks, objective progress
/// and alias collection members.
/// </summary>
public interface IProgressBarHost
{
    bool IsStageDone(ushort stage);
    bool AddProgress(uint source, float percent, bool repeatable);
    void CompleteObjective(short objective);
    IReadOnlyCollection<uint> CollectionMembers(int aliasId);
    /// <summary>
    /// By default every actor may use every objective; a host overrides this to restrict it.
    /// </summary>
    bool CanUse(Actor actor, int objective) => true;
    /// <summary>
    /// Does nothing by default, so a host implements it only if it reacts to changes.
    /// </summary>
    void Changed() { }
}
