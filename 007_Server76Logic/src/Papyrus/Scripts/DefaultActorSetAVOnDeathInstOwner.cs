/*
 * When an actor carrying this script dies, sets the actor value named by the AVToSet property to
 * AVNewValue on non-AI player actors at the dead actor's location. Each peer's active actor is
 * checked and updated on its own. A debug line with the count is written only when at least one
 * player was changed.
 */
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

public class DefaultActorSetAVOnDeathInstOwner : ScriptBase
{
    public DefaultActorSetAVOnDeathInstOwner(ESM.SubSignatures.VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override void OnActorDeath(World.Classes.Actor deadActor, World.Classes.TesObject tesObject)
    {
        if (deadActor == null || ESMData == null)
        {
            return;
        }

        var avToSet = GetObjectProperty("AVToSet");
        if (avToSet == 0)
        {
            return;
        }

        // The integer property is widened to float; without an AVNewValue property the value set
        // is 1.
        var newValue = (float) GetIntProperty("AVNewValue", 1);
        var affected = 0;

        // Apply the actor value to the player(s) sharing the dead actor's location.
        foreach (var peer in worldStateService.ActorManager.GetPeers())
        {
            var player = peer?.ActiveActor;
            // Peers with no active actor and AI-controlled actors are skipped, along with anyone
            // at another location.
            if (player == null || player.IsAI || player.LocationId != deadActor.LocationId)
            {
                continue;
            }

            player.SetActorValue(avToSet, newValue, false, 0, 0, 0);
            affected++;
        }

        if (affected > 0)
        {
            Common.Logging.Write(Common.LogLevel.Debug, "DefaultActorSetAVOnDeathInstOwner: {0} died -> set AV {1}={2} on {3} player(s) in loc {4}",
                Server76.Common.TypeHelpers.ToHex(deadActor.EntityId),
                Server76.Common.TypeHelpers.ToHex(avToSet),
                newValue,
                affected,
                Server76.Common.TypeHelpers.ToHex(deadActor.LocationId));
        }
    }

    public override void Dispose()
    {
    }
}
