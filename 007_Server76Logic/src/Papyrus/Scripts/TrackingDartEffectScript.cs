/*
 * Tracks which caster has marked which target with a tracking-dart effect and toggles the per-peer
 * recon-scope state on the target's core snapshot. OnEffectStart records the caster and its peer
 * index in a static map keyed by target and effect host, then sets the mark; OnEffectFinish
 * removes that entry and clears the mark unless the same caster still has another recon effect on
 * the target. The map is static, so every instance of this script shares it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>Fallout76 MGEF TrackingDartEffect authored behaviour.</summary>
public sealed class TrackingDartEffectScript : ScriptBase
{
    private static readonly ConcurrentDictionary<(uint TargetId, uint EffectFormId), (uint CasterId, uint PeerIndex)> marks = new();

    public override void OnEffectStart(Actor target, TesObject effectHost, Actor caster, float magnitude, uint duration)
    {
        if (target == null || target.IsDead || caster?.Session == null || effectHost?.ReferenceFormID == 0)
        {
            return;
        }

        var key = (target.EntityId, effectHost.ReferenceFormID);
        // A second start for the same target and host overwrites the earlier caster and peer
        // index.
        marks[key] = (caster.EntityId, caster.Session.PeerIndex);
        SetMarked(target, caster.Session.PeerIndex, true);
    }

    public override void OnEffectFinish(Actor target, TesObject effectHost)
    {
        // With no recorded entry there is nothing to undo; the mark also stays when another recon
        // effect from the same caster remains on the target.
        if (target == null || effectHost?.ReferenceFormID == 0 ||
            !marks.TryRemove((target.EntityId, effectHost.ReferenceFormID), out var removed) ||
            HasOtherReconMark(target, removed.CasterId))
        {
            return;
        }

        SetMarked(target, removed.PeerIndex, false);
    }

    private void SetMarked(Actor target, uint peerIndex, bool marked)
        => target.UpdateComponent<ActorCoreSnapshotComponent>(item => item.SetReconScopeTargetState(peerIndex, marked));

    private bool HasOtherReconMark(Actor target, uint casterId)
        => target.ActiveActorEffects.Any(effect => effect.Value?.Snapshot?.CasterID == casterId && IsReconEffect(effect.Key));

    private bool IsReconEffect(uint effectId)
    {
        var effect = worldStateService.DataService.Get<ESM.Signatures.MGEF>(effectId);
        // An effect counts as recon when its MGEF carries a script named TrackingDartEffectScript
        // or ReconScopeScript in any letter case; a missing record or script list gives false
        // through the == true comparison.
        return effect?.Virtualmachineadapter?.Scripts?.Any(script =>
            string.Equals(script.Scriptname, "TrackingDartEffectScript", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(script.Scriptname, "ReconScopeScript", StringComparison.OrdinalIgnoreCase)) == true;
    }

    public override void Dispose() { }

    public TrackingDartEffectScript(VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
