/*
 * When a session-bound team member uses one of the two disease-cure consumables named by the
 * script's properties, tracked diseases are cleared from every other living teammate in the same
 * location within a radius. IsDiseaseCure and GetRadius both resolve object properties, and a zero
 * radius ends the handler before any teammate is checked.
 */
using System.Numerics;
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

public class PerkAntiEpidemicScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    public override void OnConsumableUsed(Actor actor, TesObject? effectHost, uint consumableFormId)
    {
        // Team IDs 0 and uint.MaxValue are treated as no team, so a solo actor never triggers the
        // effect.
        if (actor?.IsSessionBound != true || actor.TeamId == 0 || actor.TeamId == uint.MaxValue || !IsDiseaseCure(consumableFormId))
            return;

        float radius = GetRadius();
        if (radius <= 0)
            return;

        foreach (var member in worldStateService.TeamManager[actor.TeamId]?.GetTeamMembers() ?? [])
        {
            if (member.EntityId == actor.EntityId)
                continue;

            Actor? peer = worldStateService.ActorManager.GetPeerActor(member.EntityId);
            // A peer must be alive, share the location and be within radius; with radius 512, a
            // peer 600 units away is skipped.
            if (peer == null || peer.IsDead || peer.LocationId != actor.LocationId || Vector3.Distance(peer.Position, actor.Position) > radius)
                continue;

            peer.CureTrackedDiseases();
        }
    }

    /// <summary>
    /// A zero form ID is rejected first so that it cannot match a cure property that resolved to
    /// zero.
    /// </summary>
    private bool IsDiseaseCure(uint consumableFormId) =>
        consumableFormId != 0
        && (consumableFormId == GetObjectProperty("SURV_DiseaseCure_HerbalMedicine")
            || consumableFormId == GetObjectProperty("SURV_DiseaseCure_Antibiotics"));

    private float GetRadius()
    {
        uint globFormId = GetObjectProperty("Radius");
        return globFormId == 0 || worldStateService.DataService.Get<Server76.Logic.ESM.Signatures.GLOB>(globFormId) == null
            ? 0f
            : worldStateService.GlobalValues.GetValue((Globals)worldStateService.DataService.GetGLOBIndex(globFormId));
    }

    public override void Dispose()
    {
    }
}
