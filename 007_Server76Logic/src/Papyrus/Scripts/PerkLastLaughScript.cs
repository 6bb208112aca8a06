/*
 * When an actor with this effect dies, an explosion is spawned at its position and location,
 * credited to the dead actor's entity. The explosion is the first object property, across all
 * attached scripts, whose nonzero form ID resolves to an EXPL record.
 */
using System.Linq;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.World;

namespace Server76.Logic.Papyrus.Scripts;

public class PerkLastLaughScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    public override void OnActorDeath(Actor deadActor, TesObject? effectHost)
    {
        if (deadActor == null)
            return;

        uint explosionFormId = ESMData?.Scripts
            .SelectMany(script => script.Properties)
            .Select(property => property.Data?.ObjectData?.FormID ?? 0)
            .FirstOrDefault(formId => formId != 0 && worldStateService.DataService.Get<Server76.Logic.ESM.Signatures.EXPL>(formId) != null) ?? 0;

        // A zero result, from missing ESM data or no explosion property, means nothing is spawned.
        if (explosionFormId != 0)
            worldStateService.CreateExplosion(deadActor.EntityId, deadActor.LocationId, explosionFormId, deadActor.Position);
    }

    public override void Dispose()
    {
    }
}
