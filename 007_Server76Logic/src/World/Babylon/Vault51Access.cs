/*
 * Controls access to gated references at the Babylon location using a clearance or laser-grid
 * script stored in each reference's VMAD data. Requirement and LaserGridRequirement read the
 * required actor value and threshold from the script properties, and every other method builds on
 * them. LabelClearanceRefs walks a fixed list of reference form IDs, tracks each one that
 * qualifies as a world object, makes it activatable and attaches an activate-text message through
 * ApplyClearanceLabel. When a player interacts, Allows compares the actor's displayed value with
 * the required level, and ShowDenied answers a refusal with a HUD rank message and a failure
 * sound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.World.Classes;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.World.Babylon
{
    /// <summary>
    /// Vault 51 clearance gate. The ref's VMAD holds p76_dlc01:dlc01_babylonoverseersecurityclearance
    /// (RequiredClearanceLevel + RequiredClearanceMessage), checked against Babylon_TotalWins.
    /// </summary>
    public static class Vault51Access
    {
        /// <summary>
        /// Reference form IDs that LabelClearanceRefs looks up one by one; any ID with no REFR
        /// record is skipped.
        /// </summary>
        public static readonly uint[] ClearanceRefs = { 4322982, 4322983, 4322984, 4322986, 4322987, 4322988, 4322989, 4322990, 4322991, 4322992, 4322993, 4322994, 4322995, 4322996, 4346440, 4346441, 4346442, 4346443, 4346445, 4346446, 4346447, 4346449, 4346450, 4771481 };

        public static bool NeedsClientOwnedContactTracking(uint location, VMAD vmad)
        {
            if (location != BabylonConstants.BabylonLocation) return false;
            // Only Babylon references qualify, and either kind of gate script is enough.
            return LaserGridRequirement(vmad).HasValue || Requirement(vmad).HasValue;
        }

        /// <summary>
        /// LaserGridScript gates the lasers on an actor value; only the NuclearWinterMode instance that
        /// requires Babylon_TotalWins is taken as a gate.
        /// </summary>
        public static (uint avif, int minimum)? LaserGridRequirement(VMAD vmad)
        {
            var s = vmad?.Scripts?.FirstOrDefault(s => string.Equals(s.Scriptname, "LaserGridScript", StringComparison.OrdinalIgnoreCase));
            var properties = s?.Properties;
            if (properties == null) return null;
            var nuclearWinterMode = properties.FirstOrDefault(p => string.Equals(p.Propertyname, "NuclearWinterMode", StringComparison.OrdinalIgnoreCase))?.Data?.BooleanData;
            // A missing or null NuclearWinterMode property counts as false, so the grid is not
            // treated as a gate.
            if (!nuclearWinterMode.GetValueOrDefault()) return null;
            var avif = properties.FirstOrDefault(p => string.Equals(p.Propertyname, "RequiredActorValue", StringComparison.OrdinalIgnoreCase))?.Data?.ObjectData?.FormID;
            // Any other required actor value is ignored, so only this one form ID becomes a gate.
            if (avif != 5232201) return null;
            var minimum = properties.FirstOrDefault(p => string.Equals(p.Propertyname, "RequiredActorValueValue", StringComparison.OrdinalIgnoreCase))?.Data?.Int32Data;
            // If RequiredActorValueValue is absent, the minimum defaults to 1.
            return (5232201u, minimum ?? 1);
        }

        public static (uint avif, float level)? Requirement(VMAD vmad)
        {
            var clearance = vmad?.Scripts?.FirstOrDefault(s => string.Equals(s.Scriptname, "p76_dlc01:dlc01_babylonoverseersecurityclearance", StringComparison.OrdinalIgnoreCase));

            if (clearance == null) return null;
            var properties = clearance.Properties;
            // The property lookups here are case-sensitive. A missing actor-value property falls
            // back to the same form ID that LaserGridRequirement accepts.
            var avif = properties.FirstOrDefault(p => p.Propertyname == "Babylon_TotalWins")?.Data?.ObjectData?.FormID ?? 5232201;
            // A missing level becomes positive infinity. No wins count can reach it, so Allows
            // then always refuses a non-null actor.
            var level = properties.FirstOrDefault(p => p.Propertyname == "RequiredClearanceLevel")?.Data?.FloatData ?? float.PositiveInfinity;
            return (avif, level);
        }

        public static bool ApplyClearanceLabel(TesObject reference, VMAD vmad, Server76.Logic.Services.ServiceClasses.WorldStateService world)
        {
            var clearance = vmad?.Scripts?.FirstOrDefault(s => string.Equals(s.Scriptname, "p76_dlc01:dlc01_babylonoverseersecurityclearance", StringComparison.OrdinalIgnoreCase));
            var requirement = Requirement(vmad);
            // Writing the check as !(level >= 1) rejects levels below 1 and NaN but accepts
            // infinity.
            if (reference == null || world == null || clearance == null || !requirement.HasValue || !(requirement.Value.level >= 1)) return false;

            var messageId = clearance.Properties.FirstOrDefault(p => p.Propertyname == "RequiredClearanceMessage")?.Data?.ObjectData?.FormID ?? 0;
            // A message index of 0 means no usable message, whether the ID is absent or the lookup
            // fails.
            var index = messageId == 0 ? 0 : world.DataService.GetMESGIndex(messageId);
            if (index == 0) return false;

            // The component is enabled first so that UpdateComponent has something to modify.
            if (reference.GetComponent<ExtraDataCoreSnapshotComponent>() == null) reference.EnableComponent<ExtraDataCoreSnapshotComponent>();
            reference.UpdateComponent<ExtraDataCoreSnapshotComponent>(item =>
            {
                // The Flags entry is added alongside the activate text that shows the clearance
                // message.
                item.AddExtraData(new ExtraDataFlags { ExtraDataType = ExtraData.Flags, uiFlags = 1 });
                item.AddExtraData(new ExtraDataActivateText { ExtraDataType = ExtraData.ActivateText, ExtraActivateTextMessageIndex = index });
            });
            return true;
        }

        public static void LabelClearanceRefs(Server76.Logic.Services.ServiceClasses.WorldStateService world)
        {
            foreach (var formId in ClearanceRefs)
            {
                var reference = world.DataService.Get<Server76.Logic.ESM.Signatures.REFR>(formId);
                if (reference == null) continue;
                var requirement = Requirement(reference.Virtualmachineadapter);
                if (!requirement.HasValue || !(requirement.Value.level >= 1)) continue;

                // A reference that is not tracked yet is registered now, so the label has an
                // object to attach to.
                var gate = world.ObjectManager.TryGet(formId) ?? world.ObjectManager.TrackObject(formId, reference.ResourceId, reference.Reference);
                if (gate == null) continue;

                gate.CanActivate = true;
                ApplyClearanceLabel(gate, reference.Virtualmachineadapter, world);
            }
        }

        public static void ShowDenied(Actor actor, VMAD vmad, Server76.Logic.Services.ServiceClasses.WorldStateService world)
        {
            var requirement = Requirement(vmad);
            if (actor?.Session == null || !requirement.HasValue) return;

            // The float level is cast to an int, so a level of 3.7 shows the rank message for 3.
            ShowRankMessage(actor, (int)requirement.Value.level, world);
            world.TestSoundMsg(actor.Session, Server76.Logic.Common.FormIDRemapper.FormIndexLists.SoundDescriptors.UIObjectActivateFailure);
        }

        public static void ShowRankMessage(Actor actor, int minimum, Server76.Logic.Services.ServiceClasses.WorldStateService world)
        {
            // With D3 formatting, a minimum of 5 looks up the enum member
            // Babylon_ClearanceLevel_005. Levels that have no such member show nothing.
            if (actor?.Session == null || !Enum.TryParse($"Babylon_ClearanceLevel_{minimum:D3}", out FormIDRemapper.FormIndexLists.MessagesForms message)) return;

            var messageId = message.GetFormID();
            var index = world.DataService.GetMESGIndex(messageId);
            if (index != 0) world.ShowHUDMessage(actor.Session, index);
        }

        public static bool Allows(Actor actor, VMAD vmad)
        {
            var requirement = Requirement(vmad);
            // A VMAD without the clearance script allows everyone. Otherwise the actor must exist,
            // have a display value, and reach the level, so 4 wins against level 5 is refused.
            return requirement == null || (actor != null && actor.TryGetDisplayValue(requirement.Value.avif, out var wins) && wins >= requirement.Value.level);
        }

    }
}
