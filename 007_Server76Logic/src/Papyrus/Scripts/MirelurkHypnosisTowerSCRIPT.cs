/*
 * Destroys a tower object once on activation and then activates whatever it links to. Each Run
 * overload resolves an actor and calls DestroyTower. That method uses up the activation, creates
 * the tower explosion when its property is set, and disables the tower in both object and snapshot
 * state. It then reads the authored REFR record, and when link key 0 names a reference,
 * force-activates the live object for it through the state activators on the actor's session.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class MirelurkHypnosisTowerSCRIPT : ScriptBase
{
    private bool destroyed;

    public override void Run(AccountSession session, TesObject tesObject)
    {
        DestroyTower(session?.ActiveActor, tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        DestroyTower(actor, tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        DestroyTower(tesObject?.InteractingActor, tesObject);
    }

    private void DestroyTower(Actor actor, TesObject tower)
    {
        // Only the per-instance flag and the activation flag gate the work; disabled or deleted
        // state is not checked here.
        if (destroyed || actor == null || tower == null || !tower.IsActivated)
            return;
        tower.IsActivated = false;
        destroyed = true;

        uint explosion = GetObjectProperty("DN138MirelurkTowerExplosion");
        if (explosion != 0)
            worldStateService.CreateExplosion(actor.EntityId, tower.LocationId, explosion, tower.Position);

        tower.CanActivate = false;
        tower.Disabled = true;
        tower.EnableComponent<TESObjectREFRCoreSnapshotComponent>();
        tower.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item => item.Disabled = true);
        // Prefers the original form id so a spawned copy still finds its authored record. For
        // example, originalFormID 0x1234 reads record 0x1234, while 0 falls back to EntityId.
        uint authoredRefrId = tower.originalFormID != 0 ? tower.originalFormID : tower.EntityId;
        ESM.Signatures.REFR? authored = worldStateService.DataService.Get<ESM.Signatures.REFR>(authoredRefrId);
        uint dooropener = 0;
        // Returns after the explosion and disable have already happened when there is no record,
        // no link at key 0, or a zero link target.
        if (authored == null || authored.Linkedreferences?.TryGetValue(0, out dooropener) != true || dooropener == 0)
            return;

        // Maps the authored id to the live object in the actor's location, and uses the authored
        // id itself when no live object is found.
        uint openDoorId = worldStateService.ObjectManager.GetByOriginalFormId(dooropener, actor.LocationId)?.EntityId ?? dooropener;
        worldStateService.StateActivators.ActivateRef(actor.Session, new Data.Snapshots.Messages.RequestActivateRefMsg
        {
            forceActivation = true,
            choiceIndex = 255,
            targetObjectEID = openDoorId
        }, tower.EntityId);
    }

    public override void Dispose()
    {

    }
    public MirelurkHypnosisTowerSCRIPT(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
