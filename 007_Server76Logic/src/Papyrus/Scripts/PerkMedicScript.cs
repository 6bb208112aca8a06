/*
 * Shares a stimpak's healing with nearby teammates. When a session-bound team member uses a
 * recognised consumable, the matching heal spell is applied, with the user as caster, to each
 * other living teammate in the same location within a radius. SelectHealSpell maps the consumable
 * to a spell through script properties, and GetRadius reads the distance from a global value. A
 * perk fanfare is queued to the user only if at least one teammate was affected.
 */
using System.Linq;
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
using Server76.Logic.Common;
using static Server76.Logic.ESM.SubSignatures.EFID;

namespace Server76.Logic.Papyrus.Scripts;

public class PerkMedicScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    private const uint MedicPerk = 0x00382A51;

    public override void OnConsumableUsed(Actor actor, TesObject? effectHost, uint consumableFormId)
    {
        if (actor?.IsSessionBound != true || actor.TeamId == 0 || actor.TeamId == uint.MaxValue)
            return;

        // A zero spell means this perk doesn't share the consumable, so nothing happens.
        uint spellFormId = SelectHealSpell(consumableFormId);
        if (spellFormId == 0)
            return;

        // A radius of 0 doesn't stop the loop. Distance > 0 then skips every peer except one at
        // exactly the same position.
        float radius = GetRadius();
        bool appliedToPeer = false;
        foreach (var member in worldStateService.TeamManager[actor.TeamId]?.GetTeamMembers() ?? [])
        {
            if (member.EntityId == actor.EntityId)
                continue;

            Actor? peer = worldStateService.ActorManager.GetPeerActor(member.EntityId);
            if (peer == null || peer.IsDead || peer.LocationId != actor.LocationId || Vector3.Distance(peer.Position, actor.Position) > radius)
                continue;

            worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(peer, spellFormId, actor, 1f, 0);
            appliedToPeer = true;
        }

        // No fanfare is sent when nobody was healed or when the user has no session to send it to.
        if (!appliedToPeer || actor.Session == null)
            return;

        worldStateService.QueueService.Queue(actor.Session, MessageTransformer.New<DoPerkFanFareMessage>(item =>
        {
            item.PerkId = worldStateService.DataService.GetPERKIndex(MedicPerk, worldStateService.WorldType);
            item.IsRicochet = false;
        }));
    }

    /// <summary>
    /// Stimpak types are tried in the order super, normal, weak. In Survival worlds, any other
    /// consumable carrying the hard-coded keyword falls back to the normal heal spell; otherwise
    /// the result is 0.
    /// </summary>
    private uint SelectHealSpell(uint consumableFormId)
    {
        uint superType = GetObjectProperty("StimpakTypeSuper");
        if (consumableFormId == superType) return GetObjectProperty("HealSuperSpell");
        uint normalType = GetObjectProperty("StimpakTypeNormal");
        if (consumableFormId == normalType) return GetObjectProperty("HealNormalSpell");
        uint weakType = GetObjectProperty("StimpakTypeWeak");
        if (consumableFormId == weakType) return GetObjectProperty("HealWeakSpell");
        return worldStateService.WorldType == WorldTypes.Survival && worldStateService.DataService.GetRawKeywords(consumableFormId).Contains(0x000F4AEB)
            ? GetObjectProperty("HealNormalSpell")
            : 0;
    }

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
