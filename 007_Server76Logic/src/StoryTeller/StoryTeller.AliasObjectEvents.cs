using Server76.Logic.Common;

namespace Server76.Logic.StoryTeller
{
    public sealed partial class StoryTeller
    {
        /// <summary>
        /// One event on the object an alias holds (kind: activated, pickedup, read, bounds,
        /// furniture, terminal, hit, dying, death, ...). It is kept as the alias's last event and
        /// offered to the quest script first; when the script does not take it, the authored
        /// reactions run in turn until one advances the quest: alias scripts, the collection death
        /// counter, authored links, then the objectives shown on the alias, and last a simple scene.
        /// </summary>
        private void OnAliasObjectEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId,
            StoryTellerTerminalSelection? selection = null)
        {
            if (!Active) return;
            lastAliasEvents[aliasId] = new StoryTellerAliasEvent
            {
                AliasId = aliasId,
                Kind = kind,
                ActorEntityId = actorEntityId,
                TargetEntityId = targetEntityId,
                TerminalSelection = selection,
            };
            Logging.Write(LogLevel.Quest, "StoryTeller: {0} alias 0x{1:X} {2} by 0x{3:X8} on 0x{4:X8}",
                QuestIndex, aliasId, kind, actorEntityId, targetEntityId);

            if (questScript?.HandleStoryAliasEvent(aliasId, kind, actorEntityId, targetEntityId) == true || !Active)
                return;

            if (kind == "activated")
            {
                TryPlayAliasScriptScene(aliasId);
                TryUseAliasPortal(aliasId, actorEntityId);
            }
            if (TryAdvanceStageForAliasScript(aliasId, kind, actorEntityId)) return;
            if (kind == "death" && TryAdvanceCollectionDeathCounter(aliasId)) return;
            if (TryAdvanceStageForAliasLink(aliasId, kind)) return;

            // A hit or a dying actor finishes nothing yet; every other event satisfies the
            // objectives shown on the alias.
            if (kind != "hit" && kind != "dying")
            {
                var satisfied = ActiveObjectivesTargeting(aliasId);
                foreach (var objective in satisfied)
                    CompleteObjective(objective);
                if (TryAdvanceStageForAliasEvent(aliasId, kind, satisfied)) return;
            }
            TryPlayNextSimpleSceneForAliasEvent(aliasId, kind, actorEntityId, targetEntityId);
        }
    }
}
