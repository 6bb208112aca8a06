/*
 * Hotdog stand spawning for the Chow activity: at start it enables a random subset of the hotdog
 * placements, up to a bound count. Activating an enabled hotdog disables it, and a timer turns it
 * back on after a random delay. The enabledReferences set records which placements are live, so
 * disabled ones are not counted twice.
 */
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.QuestsContainer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Server76.Common;
    using Server76.Logic.Common.FormIDRemapper;
    using Server76.Logic.ESM.Signatures;
    using Server76.Logic.Quest.Base;
    using Server76.Logic.World.Managers;

    public sealed class MTR04_Chow_Master : StoryTellerQuestBase
    {
        /// <summary>
        /// References currently enabled; removed when eaten and added back when the timer fires.
        /// </summary>
        private readonly HashSet<uint> enabledReferences = new();

        public override void Init(StoryManagerEventData eventData)
        {
            // The quest index has to be set before base.Init runs.
            QuestIndex = FormIndexLists.Quests.MTR04_Chow_Copy000;
            base.Init(eventData);
        }

        internal override void OnStoryStarted()
        {
            // Without a hotdog alias there are no placements to manage.
            uint alias = Story.Definition.RefAliases.FirstOrDefault(alias => alias.Name?.Contains("Hotdog", StringComparison.OrdinalIgnoreCase) == true)?.Id ?? uint.MaxValue;
            if (alias == uint.MaxValue)
                return;
            // Enable a random subset of the placed references.
            List<uint> references = Story.LocationCollectionReferences(alias).OrderBy(_ => MersenneRandom.Random(0, int.MaxValue)).ToList();
            // The count defaults to every placement and is clamped to the number available; with
            // five placements and NumOfStartingHotdogs 8, all five are enabled.
            int enabledCount = Math.Clamp(Story.BoundInt("NumOfStartingHotdogs", references.Count), 0, references.Count);
            for (int i = 0; i < references.Count; i++)
            {
                Story.SetPlacedReferenceEnabled(references[i], i < enabledCount);
                if (i < enabledCount)
                    enabledReferences.Add(references[i]);
            }
        }

        internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
        {
            if (kind != "activated" || !Story.Plan.AliasName(aliasId).Contains("Hotdog", StringComparison.OrdinalIgnoreCase))
                return false;
            // Only an enabled placement is consumed; it is re-enabled after a
            // random delay.
            if (!enabledReferences.Remove(targetEntityId))
                return true;
            Story.SetPlacedReferenceEnabled(targetEntityId, false);
            float minimum = Story.BoundFloat("HotdogEnableTimeMin", 1);
            // The maximum is never below the minimum, so the random delay range stays valid.
            float maximum = Math.Max(minimum, Story.BoundFloat("HotdogEnableTimeMax", minimum));
            Story.World.TimerService.CreateTimer(MersenneRandom.Random(minimum, maximum), _ =>
            {
                // The quest may have ended before the delay passed.
                if (!Story.Active)
                    return;
                Story.SetPlacedReferenceEnabled(targetEntityId, true);
                enabledReferences.Add(targetEntityId);
            });
            return true;
        }
    }
}
