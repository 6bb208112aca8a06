/*
 * Gives an actor the forms and actor-value settings listed in this script's properties when the
 * effect is applied, and takes back exactly those grants when the effect finishes. Apply records
 * every grant in an AppliedState stored under the (target, host) entity pair, and OnEffectFinish
 * removes that entry and reverses each recorded grant. Forms are routed by record signature: form
 * lists are skipped, spells apply their magic effects, perks are applied only if not already held,
 * and any other form becomes one inventory item. Actor values come from the ActorValuesToMod
 * struct array, with the prior display value saved for the revert.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.NetworkHandling;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// DLC01DLC01_AddFormsEffectScript — on effect start the FormsToAdd forms are given to the target
    /// actor and the ActorValuesToMod values are set; on effect finish they are removed and the
    /// previous actor values restored.
    /// </summary>
    public class DLC01DLC01_AddFormsEffectScript : ScriptBase
    {
        /// <summary>Forms/actor-values applied to one target so the finish-job can undo exactly them.</summary>
        private sealed class AppliedState
        {
            /// <summary>
            /// One entry per unit added, so a form listed twice in FormsToAdd appears twice here
            /// and two units are removed on finish.
            /// </summary>
            public readonly List<uint> Items = new List<uint>();
            public readonly List<uint> Perks = new List<uint>();
            public readonly List<uint> Spells = new List<uint>();
            /// <summary>
            /// Holds the value to restore (the display value read before the change), not the value
            /// that was set.
            /// </summary>
            public readonly List<(uint avId, float amt)> ActorValues = new List<(uint avId, float amt)>();
        }

        /// <summary>
        /// Static, so every instance of this script shares it and a finish call on any instance
        /// finds the state written by Apply; the key pair keeps the same target under two different
        /// hosts independent.
        /// </summary>
        private static readonly ConcurrentDictionary<(uint targetEntity, uint hostEntity), AppliedState> applied =
            new ConcurrentDictionary<(uint targetEntity, uint hostEntity), AppliedState>();

        public override void Run(NetworkHandling.AccountSession session, TesObject tesObject)
        {
            // A null session gives a null actor, which Apply rejects without effect.
            Apply(session?.ActiveActor, tesObject);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Apply(actor, tesObject);
        }

        public override void OnEffectFinish(Actor target, TesObject effectHost)
        {
            if (target == null || effectHost == null) return;
            // TryRemove makes the undo happen at most once per Apply; a repeated finish, or a
            // finish with no prior Apply, finds no entry and returns.
            if (!applied.TryRemove((target.EntityId, effectHost.EntityId), out AppliedState state)) return;

            // Each recorded item is removed one unit at a time, matching the single unit AddItem
            // gave per entry.
            foreach (uint itemId in state.Items) // removeAll=false: drop exactly the one we added
                worldStateService.Inventories.RemoveSome(target.EntityId, itemId, 1, false);
            foreach (uint spellId in state.Spells)
                worldStateService.PerkHandler.RemoveMagicEffectsFromSPEL(target, spellId, false);
            foreach (uint perkId in state.Perks)
                worldStateService.PerkHandler.RemovePerk(target, perkId, true, false);
            // Writes back the saved value with the same argument pattern Apply uses; for example a
            // display value of 3 that was set to 10 is set back to 3 with the flag true and the
            // short 3.
            foreach (var adjustment in state.ActorValues)
                target.SetActorValue(adjustment.avId, adjustment.amt, adjustment.amt != 0f, 0f, 0f, 0f, (short)adjustment.amt);
        }

        private void Apply(Actor target, TesObject effectHost)
        {
            if (target == null || effectHost == null) return;
            var state = new AppliedState();
            // The state is registered before any form is granted and filled as grants succeed; if
            // the pair is already present the whole call is skipped, so grants are not stacked.
            if (!applied.TryAdd((target.EntityId, effectHost.EntityId), state)) return; // already applied — don't double-add

            foreach (uint formId in GetObjectArrayProperty("FormsToAdd"))
            {
                // An unknown form ID yields a null signature, which matches none of the checks
                // below and so falls through to the inventory branch.
                Server76.Common.Common.WorldSpaceSignature? sig = worldStateService.DataService.GetSignatureByFormID(formId)?.Signature;
                // Form lists are neither expanded nor added.
                if (sig == Server76.Common.Common.WorldSpaceSignature.FLST) continue;

                if (sig == Server76.Common.Common.WorldSpaceSignature.SPELL_)
                {
                    worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(target, formId, null, 1f, 0u);
                    state.Spells.Add(formId);
                }
                else if (sig == Server76.Common.Common.WorldSpaceSignature.PERK)
                {
                    uint perkIndex = worldStateService.DataService.GetPERKIndex(formId, worldStateService.WorldType);
                    // A perk the actor already has is neither applied nor recorded, so finishing
                    // the effect never strips a perk that predates it.
                    if (target.ActorPerkIndexes.Contains(perkIndex)) continue;
                    worldStateService.PerkHandler.ApplyPerk(target, formId);
                    state.Perks.Add(formId);
                }
                else
                {
                    worldStateService.Inventories.AddItem(target, formId, 1, -2, true, Logic.Data.Snapshots.Structs.ItemTransferReason.ADD_INVENTORY_BASE_OBJECT);
                    state.Items.Add(formId);
                }
            }

            foreach (var (avId, amt) in GetActorValueMods())
            {
                // An avId of 0 means the struct had no usable AV entry, and that pair is skipped.
                if (avId != 0)
                {
                    // Revert value = the actor's current display value.
                    float oldValue = target.TryGetDisplayValue(avId, out float displayValue) ? displayValue : 0f;
                    state.ActorValues.Add((avId, oldValue));
                    target.SetActorValue(avId, amt, amt != 0f, 0f, 0f, 0f, (short)amt);
                }
            }
        }

        /// <summary>
        /// Lazily yields one (actor value form ID, target value) pair per struct in every
        /// ActorValuesToMod property of type ArrayOfStruct, across all attached scripts; names
        /// match case-insensitively, and a missing AV or ValueToSetTo entry becomes 0.
        /// </summary>
        private IEnumerable<(uint avId, float amt)> GetActorValueMods()
        {
            IEnumerable<VMAD.VmadPropertyStruct> properties = ESMData?.Scripts.SelectMany(script => script.Properties)
                ?? Enumerable.Empty<VMAD.VmadPropertyStruct>();

            foreach (VMAD.VmadPropertyStruct property in properties)
            {
                if (!string.Equals(property.Propertyname, "ActorValuesToMod", StringComparison.OrdinalIgnoreCase)
                    || property.Propertytype != VMADType.ArrayOfStruct)
                    continue;

                // A property with no data or no struct array contributes nothing.
                foreach (VMAD.ScriptpropertiesStruct keyValueList in property.Data?.ScriptArray ?? new List<VMAD.ScriptpropertiesStruct>())
                {
                    uint avId = keyValueList.Properties?
                        .FirstOrDefault(p => string.Equals(p.Propertyname, "AV", StringComparison.OrdinalIgnoreCase))?
                        .Data?.ObjectData?.FormID ?? 0;
                    float amt = keyValueList.Properties?
                        .FirstOrDefault(p => string.Equals(p.Propertyname, "ValueToSetTo", StringComparison.OrdinalIgnoreCase))?
                        .Data?.FloatData ?? 0f;
                    yield return (avId, amt);
                }
            }
        }

        /// <summary>
        /// The object-only entry point does nothing; effects apply only through the actor and
        /// session overloads.
        /// </summary>
        public override void Run(TesObject tesObject) { }
        public override void Dispose() { }

        public DLC01DLC01_AddFormsEffectScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
