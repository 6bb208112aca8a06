/*
 * Runs the EN07 poster tutorial on top of the scene controller. After the base start queues the
 * scene, four timers fire at steps of 8 and each sends the owner's client a script RMI with the
 * next light state index. Stage 20 sends index -1, looks up a "PlayerDid" actor-value form id
 * among the quest's script properties, sets that value to 1 on the owner and refreshes the EN07
 * tutorials.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Raw;
using Server76.Logic.World.Classes;
using static Server76.Logic.ESM.SubSignatures.VMAD;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// Poster tutorial quest.  While its scene runs, timed cues step the tutorial
    /// light manager through its light states; stage 20 switches the lights off,
    /// sets the tutorial actor value on the owner and refreshes the tutorials.
    /// </summary>
    public abstract class EN07PosterTutorialQuestBase : ENSceneControllerQuestBase
    {
        /// <summary>
        /// Four cues with states 0 to 3 fire at delays 0, 8, 16 and 24, in whatever unit
        /// TimerService uses.
        /// </summary>
        const int PosterLights = 4;
        const double PosterLightStep = 8;

        protected override ushort SceneCompletionStage => 20;

        internal override void OnStoryStarted()
        {
            base.OnStoryStarted();
            for (int index = 0; index < PosterLights; index++)
            {
                // The copy is needed because the for-loop variable is shared across iterations;
                // without it every callback would see 4.
                int value = index;
                Story.World.TimerService.CreateTimer(
                    value * PosterLightStep,
                    _ =>
                    {
                        // Cues that fire after the quest ends or reaches stage 20 are dropped, so
                        // a late timer cannot overwrite the final state.
                        if (Story.Active && !Story.HasStage(20))
                            SetPosterLight(value);
                    });
            }
        }

        void SetPosterLight(int index)
        {
            var target = Story.OwnerActor;
            // The entity filling the "LightManager" alias receives the call; 0 and uint.MaxValue
            // are both treated as an unfilled alias.
            uint manager = Story.GetAliasEntityId(Story.AliasNamed("LightManager"));
            if (target?.Session == null || manager == 0 || manager == uint.MaxValue) return;
            // The message goes only to the owner's session, carrying one parameter tagged with
            // type byte 3 that holds the state index.
            Story.World.QueueService.Queue(target.Session, MessageTransformer.New<ScriptRMIMsgToClient>(msg =>
            {
                msg.ScriptRMIMsg = new ScriptRMIMsg
                {
                    m_entityId = manager,
                    m_scriptName = "EN07_Death_TutorialLightManagerScript",
                    m_functionName = "SetTutorialLightStateClient",
                    paramValues = new List<Tuple<byte, object>>
                    {
                        Tuple.Create((byte)3, (object)index)
                    }
                };
            }));
        }

        internal override void OnStoryStage(ushort stage)
        {
            if (stage != 20) return;
            // The -1 state is sent before the property lookup, so it still goes out when the
            // lookup below fails.
            SetPosterLight(-1);
            var player = Story.OwnerActor;
            // Unlike the EN05 intro lookup, this searches the properties of every script and takes
            // the first one whose name starts with "EN07_Death_PlayerDid".
            var value = Story.Definition.Virtualmachineadapter
                ?.Scripts
                ?.SelectMany(script => script.Properties
                    ?? Enumerable.Empty<VmadPropertyStruct>())
                .FirstOrDefault(property => property.Propertyname?.StartsWith(
                    "EN07_Death_PlayerDid",
                    StringComparison.OrdinalIgnoreCase) == true)
                ?.Data?.ObjectData?.FormID;
            uint formId = value ?? 0;
            // A missing owner or property also skips the tutorial refresh.
            if (player == null || formId == 0) return;
            player.SetActorValue(formId, 1, true, 0f, 0f, 0f);
            EN07_MQ_Death.RefreshTutorials(Story.World, player);
        }
    }
}
