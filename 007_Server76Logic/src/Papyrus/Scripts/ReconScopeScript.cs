/*
 * Tracks recon marks that casters place on actors and switches each caster's marked flag in the
 * target's core snapshot component on and off. When an effect starts, the mark is recorded in a
 * static map and the flag is turned on for the caster's peer index. When it finishes, the mark is
 * removed and the flag is cleared, unless the same caster still has another active tracking-dart
 * or recon-scope effect on that target. The map is shared by every instance, so a finish seen by
 * any instance can clear a mark recorded by another.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public sealed class ReconScopeScript : ScriptBase
    {
        /// <summary>
        /// The key is (target entity id, effect host reference form id) and the value is (caster
        /// entity id, caster peer index); for example, caster 0x10 on peer 3 marking target 0x20
        /// through host 0x30 stores (0x20,0x30)→(0x10,3).
        /// </summary>
        private static readonly ConcurrentDictionary<(uint Target, uint Activator), (uint Caster, uint PeerIndex)> marks = new();

        public override void OnEffectStart(Actor? target, TesObject? effectHost, Actor? caster,
                                           float magnitude, uint duration)
        {
            // Dead or missing targets, casters without a session, and hosts with no reference form
            // id are ignored, so no map entry or flag is created for them.
            if (target == null || target.IsDead || caster?.Session == null ||
                (effectHost == null || effectHost.ReferenceFormID == 0))
                return;

            // A repeated start for the same target and host overwrites the earlier caster entry
            // instead of adding a second one.
            marks[(target.EntityId, effectHost.ReferenceFormID)] = (caster.EntityId, caster.Session.PeerIndex);
            SetMarked(target, caster.Session.PeerIndex, true);
        }

        public override void OnEffectFinish(Actor? target, TesObject? effectHost)
        {
            // A finish whose key was never recorded, or was already removed, returns early and
            // leaves the flag untouched.
            if (target == null || (effectHost == null || effectHost.ReferenceFormID == 0) ||
                !marks.TryRemove((target.EntityId, effectHost.ReferenceFormID), out var markedPlayer))
                return;

            // Another recon mark from the same caster may still be active — keep the marker then.
            if (HasOtherReconMark(target, markedPlayer.Caster))
                return;

            // The peer index comes from the stored entry, not from the current caster, so the flag
            // is cleared for the peer that set it.
            SetMarked(target, markedPlayer.PeerIndex, false);
        }

        private void SetMarked(Actor target, uint peerIndex, bool marked)
        {
            target.UpdateComponent<ActorCoreSnapshotComponent>(item => item.SetReconScopeTargetState(peerIndex, marked));
        }

        /// <summary>
        /// The check matches on caster entity id and then filters by effect kind.
        /// </summary>
        private bool HasOtherReconMark(Actor target, uint casterId) =>
            target.ActiveActorEffects.Any(effect => effect.Value?.Snapshot?.CasterID == casterId &&
                                                    IsReconEffect(effect.Key));

        /// <summary>
        /// An effect counts as recon when its MGEF record attaches a script named
        /// TrackingDartEffectScript or ReconScopeScript, compared without regard to case; a missing
        /// record or script list yields false.
        /// </summary>
        private bool IsReconEffect(uint effectId)
        {
            var effect = worldStateService.DataService.Get<MGEF>(effectId);
            return effect?.Virtualmachineadapter?.Scripts?.Any(script =>
                       string.Equals(script.Scriptname, "TrackingDartEffectScript",
                           StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(script.Scriptname, "ReconScopeScript",
                           StringComparison.OrdinalIgnoreCase)) == true;
        }

        public override void Dispose() { }

        public ReconScopeScript(VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }
    }
}
