/*
 * Supplies a sign's count by tallying the actors held by the actor manager that are AI, alive and
 * enabled, carry the keyword in ActorTypeRobot, and are in WatogaLocation.
 */
using System.Linq;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Counts living, enabled AI actors that carry the robot actor-type
/// keyword and are in Watoga.
/// </summary>
public class FlipCardSignCounterWatogaRobotScript : FlipCardSignCounterBase
{
    private const uint WatogaLocation = 0x6D9C;
    private const string ActorTypeRobot = "0x0002CB73";

    public FlipCardSignCounterWatogaRobotScript(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService)
    {
    }

    protected override int CountNow(TesObject sign)
    {
        // Null entries are skipped. The base class clamps the total to the range 0 to 999 and
        // limits how often this method runs.
        return worldStateService.ActorManager.GetActors().Count(actor =>
            actor != null &&
            actor.IsAI &&
            !actor.IsDead &&
            !actor.Disabled &&
            actor.HasKeyword(ActorTypeRobot) &&
            actor.IsInLocation(WatogaLocation));
    }

    public override void Init()
    {
    }

    public override void Dispose()
    {
    }
}
