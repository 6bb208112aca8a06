/*
 * Three story quest handlers for Watoga. Each sets its quest index in Init before calling
 * base.Init, fills aliases when its story starts, and answers one kind of story event, returning
 * true only when it acted. LC170 takes a bounds event from the owning player on an alias whose
 * name starts with the trigger prefix. It finds that alias's OnTriggerEnter script, sets the
 * script's stage and tries to queue a repeatable scene acted by the paired speaker alias. LC172
 * and LC178 share the same logic: when the actor filling "Boss" dies, they set stage 100 once.
 */
using System;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.Quest.Base;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Managers;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// Watoga voice routine. Each trigger is named TATrigger_&lt;Speaker&gt;;
    /// when the owning player enters it, the trigger's OnTriggerEnter stage is
    /// set and the matching TA_&lt;Speaker&gt; scene is queued.
    /// </summary>
    public sealed class LC170_DialogueWatogaVoice : StoryTellerQuestBase
    {
        /// <summary>
        /// The rest of a trigger alias name is the speaker name, so "TATrigger_Guard" gives "Guard"
        /// and the speaker alias is looked up as "TA_Guard".
        /// </summary>
        private const string TriggerPrefix = "TATrigger_";
        private const string SpeakerPrefix = "TA_";

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = Common.FormIDRemapper.FormIndexLists.Quests.Dialogue_LC170_WatogaVoice;
            base.Init(eventData);
        }

        internal override void OnStoryStarted()
        {
            // The count only feeds the log line; aliases whose fill fails are not retried here.
            int resolved = 0;
            foreach (var alias in Story.Definition.RefAliases)
            {
                if (Story.TryFillAliasFromPlan(alias.Id))
                    resolved++;
            }

            Common.Logging.Write(Common.LogLevel.Info,
                "LC170_DialogueWatogaVoice: resolved {0}/{1} PA aliases for player 0x{2:X8}.",
                resolved, Story.Definition.RefAliases.Count, Story.OwningPlayer);
        }

        internal override bool HandleStoryAliasEvent(
            uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
        {
            // Events from other actors, and kinds other than "bounds" in any letter case, are left
            // unhandled.
            if (actorEntityId != Story.OwningPlayer ||
                !string.Equals(kind, "bounds", StringComparison.OrdinalIgnoreCase))
                return false;

            var enteredAlias = Story.Definition.RefAliases.FirstOrDefault(alias => alias.Id == aliasId);
            // A missing alias, a null name or a name without the prefix all make the comparison
            // false or null, and `!= true` rejects all three.
            if (enteredAlias?.Name?.StartsWith(TriggerPrefix, StringComparison.OrdinalIgnoreCase) != true)
                return false;

            // Takes the first script with a non-zero stage whose name contains "OnTriggerEnter".
            // Without one, no stage is set.
            var script = Story.Plan.AliasScriptsFor(aliasId)
                .FirstOrDefault(candidate => candidate.StageToSet != 0 &&
                    (candidate.Name?.Contains("OnTriggerEnter", StringComparison.OrdinalIgnoreCase) ?? false));
            if (script == null)
                return false;

            string speakerName = enteredAlias.Name.Substring(TriggerPrefix.Length);
            uint speakerAlias = Story.AliasNamed(SpeakerPrefix + speakerName);
            // AliasNamed returns uint.MaxValue for an unknown name, which leaves scene null.
            // Otherwise the first scene with an action by that alias id is used.
            var scene = speakerAlias == uint.MaxValue
                ? null
                : Story.Scenes.FirstOrDefault(value => value.Actions?.Any(action => action.ActorId == (int)speakerAlias) == true);

            // The stage is set even when no scene was found or queuing fails; queued is then
            // false.
            Story.SetStage(script.StageToSet, true);
            bool queued = scene != null && Story.TryQueueRepeatableScene(scene.FormID, speakerAlias);
            Common.Logging.Write(Common.LogLevel.Info,
                "LC170_DialogueWatogaVoice: player 0x{0:X8} entered alias 0x{1:X}; stage {2}, speaker 0x{3:X}, scene 0x{4:X8}, queued={5}.",
                Story.OwningPlayer, aliasId, script.StageToSet, speakerAlias, scene?.FormID ?? 0u, queued);
            return true;
        }
    }

    /// <summary>
    /// LC172_WatogaEmergencyMisc — fills the player and 'Boss' aliases, and
    /// once the 'Boss' actor dies, sets Stage 100.
    /// </summary>
    public sealed class LC172_WatogaEmergencyMisc : StoryTellerQuestBase
    {
        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = Common.FormIDRemapper.FormIndexLists.Quests.Dialogue_LC172_WatogaEmergencyMisc;
            base.Init(eventData);
        }

        internal override void OnStoryStarted()
        {
            Fill("currentPlayer");
            Fill("Boss");
        }

        internal override bool HandleStoryActorDeath(Logic.World.Classes.Actor actor, Logic.World.Classes.Actor attacker)
        {
            // Once stage 100 is present, later deaths return false, so the stage is set at most
            // once. The attacker is not consulted.
            if (actor == null || Story.HasStage(100))
                return false;
            uint boss = Story.AliasNamed("Boss");
            // The death counts only if the entity currently filling "Boss" is the dead actor's
            // entity.
            if (boss == uint.MaxValue || Story.GetAliasEntityId(boss) != actor.EntityId)
                return false;
            Story.SetStage(100, true);
            return true;
        }

        /// <summary>
        /// An unknown alias name is skipped silently, and the result of the fill is ignored.
        /// </summary>
        private void Fill(string name)
        {
            uint id = Story.AliasNamed(name);
            if (id != uint.MaxValue) Story.TryFillAliasFromPlan(id);
        }
    }

    /// <summary>
    /// LC178_WatogaCivicCenterMisc — fills the player and 'Boss' aliases, and
    /// once the 'Boss' actor dies, sets Stage 100.
    /// </summary>
    public sealed class LC178_WatogaCivicCenterMisc : StoryTellerQuestBase
    {
        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = Common.FormIDRemapper.FormIndexLists.Quests.Dialogue_LC178_WatogaCivicCenterMisc;
            base.Init(eventData);
        }

        internal override void OnStoryStarted()
        {
            Fill("currentPlayer");
            Fill("Boss");
        }

        internal override bool HandleStoryActorDeath(Logic.World.Classes.Actor actor, Logic.World.Classes.Actor attacker)
        {
            // Same rule as LC172: only the first death of the actor filling "Boss" sets stage 100.
            if (actor == null || Story.HasStage(100))
                return false;
            uint boss = Story.AliasNamed("Boss");
            if (boss == uint.MaxValue || Story.GetAliasEntityId(boss) != actor.EntityId)
                return false;
            Story.SetStage(100, true);
            return true;
        }

        private void Fill(string name)
        {
            // A name that resolves to uint.MaxValue is skipped without filling or logging.
            uint id = Story.AliasNamed(name);
            if (id != uint.MaxValue) Story.TryFillAliasFromPlan(id);
        }
    }
}
