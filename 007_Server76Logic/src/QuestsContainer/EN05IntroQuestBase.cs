/*
 * Handles the stage flow of intro quests built on the scene controller. When the scene finishes at
 * stage 90, the quest advances itself to stage 100. Stage 100 reads a form id from the quest's
 * script fragment properties and sets that actor value to 1 on the owner. It then asks the EN05
 * officer and basic quests to refresh their intro state for that owner.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Raw;
using Server76.Logic.World.Classes;
using static Server76.Logic.ESM.SubSignatures.VMAD;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// Intro quest whose scene completion moves it to stage 100; that stage sets
    /// the fragment's completed actor value on the owner and refreshes the
    /// dependent intro quests.
    /// </summary>
    public abstract class EN05IntroQuestBase : ENSceneControllerQuestBase
    {
        protected override ushort SceneCompletionStage => 90;

        internal override void OnStoryStage(ushort stage)
        {
            // The HasStage check keeps a repeated stage-90 event from setting stage 100 again; the
            // return stops stage 90 from falling through to the stage-100 work below.
            if (stage == 90 && !Story.HasStage(100))
            {
                Story.SetStage(100, true);
                return;
            }
            if (stage != 100) return;

            var player = Story.OwnerActor;
            // Only scripts whose names start with "Fragments:" are searched. The first property
            // whose name ends in "_CompletedValue" supplies the form id, and a null anywhere in
            // the chain yields null.
            var value = Story.Definition.Virtualmachineadapter
                ?.Scripts
                ?.Where(script => script.Scriptname?.StartsWith(
                    "Fragments:",
                    StringComparison.OrdinalIgnoreCase) == true)
                .SelectMany(script => script.Properties
                    ?? Enumerable.Empty<VmadPropertyStruct>())
                .FirstOrDefault(property => property.Propertyname?.EndsWith(
                    "_CompletedValue",
                    StringComparison.OrdinalIgnoreCase) == true)
                ?.Data?.ObjectData?.FormID;
            uint formId = value ?? 0;
            // With no owner or no matching property, stage 100 does nothing, and neither quest is
            // refreshed.
            if (player == null || formId == 0)
                return;
            player.SetActorValue(
                formId,
                1,
                true,
                0f,
                0f,
                0f);
            // Both refreshes run only after the actor value has been set on the player.
            EN05_MQ_Officer.RefreshIntro(Story.World, player);
            EN05_Basic.RefreshIntro(Story.World, player);
        }
    }
}
