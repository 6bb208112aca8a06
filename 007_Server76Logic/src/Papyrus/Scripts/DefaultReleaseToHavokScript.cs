/*
 * Switches a reference to physics simulation on activation or on hit, each gated by its own
 * property that defaults to false. Release marks the target, then looks up the target's REFR
 * record. It also releases every linked reference whose keyword equals LinkHavokPartner. A partner
 * is looked up first by original form ID within the target's location, then by placement ID.
 */
using System.Collections.Generic;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Makes a reference physical, optionally also releasing its configured
    /// linked-reference partner.
    /// </summary>
    public class DefaultReleaseToHavokScript(VMAD? esmData, WorldStateService worldStateService)
        : ScriptBase(esmData, worldStateService)
    {
        public override void Run(AccountSession? session, TesObject tesObject)
        {
            if (GetBooleanProperty("HavokOnActivate", false))
                Release(tesObject);
        }

        public override void OnObjectHit(TesObject target, Actor? attacker)
        {
            if (GetBooleanProperty("HavokOnHit", false))
                Release(target);
        }

        private void Release(TesObject? target)
        {
            if (target is null)
                return;

            // The target is released even when no partner keyword is set or its record has no
            // links.
            SetReleased(target);
            uint linkedKeyword = GetObjectProperty("LinkHavokPartner");
            uint sourceFormId = target.originalFormID != 0 ? target.originalFormID : target.EntityId;
            REFR? source = worldStateService.DataService.Get<REFR>(sourceFormId);
            if (linkedKeyword == 0 || source?.Linkedreferences is null)
                return;

            foreach (KeyValuePair<uint, uint> pair in source.Linkedreferences)
            {
                // Links under other keywords and links with a zero target are skipped; several
                // matching links each release their own partner.
                if (pair.Key != linkedKeyword || pair.Value == 0)
                    continue;
                // A partner found by neither lookup is passed over without error.
                if (worldStateService.ObjectManager.GetByOriginalFormId(pair.Value, target.LocationId) is { } partner)
                    SetReleased(partner);
                else if (worldStateService.ObjectManager[pair.Value] is { } byPlacementId)
                    SetReleased(byPlacementId);
            }
        }

        private static void SetReleased(TesObject target)
        {
            if (target is null)
                return;
            // Sets IsHavokItem and clears NoHavok on the core snapshot component, enabling that
            // component before updating it.
            target.IsHavokItem = true;
            target.EnableComponent<Data.Snapshots.Components.TESObjectREFRCoreSnapshotComponent>();
            target.UpdateComponent<Data.Snapshots.Components.TESObjectREFRCoreSnapshotComponent>(item => item.NoHavok = false);
        }

        public override void Dispose()
        {
        }
    }
}
