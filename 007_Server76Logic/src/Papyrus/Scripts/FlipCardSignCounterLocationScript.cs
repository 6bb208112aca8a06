using System;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Player-population flip cards. Counts the enabled player actors inside
/// the location set on the sign, when CountPlayers is on.
/// </summary>
public class FlipCardSignCounterLocationScript : FlipCardSignCounterBase
{
    public FlipCardSignCounterLocationScript(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService)
    {
    }

    protected override int CountNow(TesObject sign)
    {
        uint locationToCount = GetObjectProperty("LocationToCount");
        // If no location is set or CountPlayers is off, the sign shows 0.
        if (locationToCount == 0 || !GetBooleanProperty("CountPlayers", true))
            return 0;

        // Each peer counts once, through its active actor. Null peers, peers with no actor and
        // disabled actors are skipped.
        return worldStateService.ActorManager.GetPeers()
            .Select(peer => peer?.ActiveActor)
            .Count(actor => actor != null && !actor.Disabled && actor.IsInLocation(locationToCount));
    }

    public override void Init()
    {
    }

    public override void Dispose()
    {
    }
}
