using System;
using System.Linq;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Messages;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// Base for controller quests that queue their single scene on start, played
    /// by the scene's first actor alias or else the first non-player alias, and
    /// advance to the completion stage when the scene ends.
    /// </summary>
    public abstract class ENSceneControllerQuestBase : ENQuestPlanBase
    {
        /// <summary>
        /// Completion stage passed when the scene is queued; subclasses override it.
        /// </summary>
        protected virtual ushort SceneCompletionStage => 0;

        internal override void OnStoryStarted()
        {
            // Aliases are filled by the base before the scene is queued.
            base.OnStoryStarted();
            // Throws if the quest defines more than one scene; null when it has none.
            var scene = Story.Scenes.SingleOrDefault();
            // First non-negative actor id among the scene's actions, or -1.
            var actorId = scene?.Actions?.Select(action => action.ActorId).Where(id => id >= 0).DefaultIfEmpty(-1).First() ?? -1;
            // The scene actor is used only if it matches a defined alias. Otherwise the first
            // alias whose name lacks "Player" is used, and unnamed aliases qualify. uint.MaxValue
            // means no actor, and no scene is queued.
            uint fallbackActor = actorId >= 0
                    && Story.Definition.RefAliases.Any(
                        alias => (int)alias.Id == actorId)
                ? (uint)actorId
                : Story.Definition.RefAliases.FirstOrDefault(
                    alias => alias.Name?.Contains(
                        "Player",
                        StringComparison.OrdinalIgnoreCase) != true)?.Id
                ?? uint.MaxValue;
            var actor = fallbackActor;
            if (scene != null && actor != uint.MaxValue)
                Story.TryQueueSimpleScene(
                    scene.EditorId ?? string.Empty,
                    actor,
                    SceneCompletionStage);
        }
    }
}
