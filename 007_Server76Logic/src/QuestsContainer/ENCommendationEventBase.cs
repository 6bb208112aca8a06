/*
 * Raises the owner's completion tally after a derived quest finishes without failure. It flattens
 * every script property on the quest definition and takes the first one whose name ends in
 * _TimesCompleted as the actor value to raise. It then adds iCommendationValue to that value, or 1
 * when that property is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// Common implementation for quest events that deliver
    /// commendations when the story finishes successfully.
    /// </summary>
    public abstract class ENCommendationEventBase : ENQuestPlanBase
    {
        internal override bool PaysSharedRewards => true;

        internal override void OnStoryFinished(bool failed)
        {
            base.OnStoryFinished(failed);
            if (failed || Story.OwnerActor == null) return;
            // A null adapter or script list yields an empty list, so both lookups below find
            // nothing.
            var properties = Story.Definition.Virtualmachineadapter?.Scripts?
                .SelectMany(script => script.Properties ?? Enumerable.Empty<ESM.SubSignatures.VMAD.VmadPropertyStruct>())
                .ToList() ?? new List<ESM.SubSignatures.VMAD.VmadPropertyStruct>();
            uint valueAvId = properties.FirstOrDefault(property =>
                property.Propertyname?.EndsWith("_TimesCompleted", StringComparison.OrdinalIgnoreCase) == true)?.Data?.ObjectData?.FormID ?? 0;
            // With no _TimesCompleted property, or one whose form ID is 0, there is nothing to
            // raise and the method stops.
            if (valueAvId == 0) return;
            int amount = properties.FirstOrDefault(property =>
                string.Equals(property.Propertyname, "iCommendationValue", StringComparison.OrdinalIgnoreCase))?.Data?.Int32Data ?? 1;
            Story.OwnerActor.TryGetDisplayValue(valueAvId, out float current);
            float total = current + amount;
            // Example: a current value of 3 plus an amount of 2 stores 5 as the float and 5 as the
            // short; a total of 40000 is clamped to 32767 for the short argument. The boolean
            // argument is false only when the total is exactly 0.
            Story.OwnerActor.SetActorValue(valueAvId, total, total != 0f, 0f, 0f, 0f, (short)Math.Clamp((int)total, short.MinValue, short.MaxValue));
        }
    }
}
