/*
 * Runs a story-driven quest that turns alias events into stages and fills the aliases and scenes
 * for each stage. When the story starts, every alias name is filled. Activation of the two
 * activator aliases, or a bounds event on the trigger alias, maps to stage 100, 200 or 500, and
 * each stage is set once. OnStoryStage then refills that stage's aliases, queues its authored
 * scene and, for stage 200, starts the first encounter wave.
 */
using Server76.Common;
using Server76.Logic.Quest.Base;
using Server76.Logic.Common;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System.Numerics;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;
public sealed class Vault79VaultQuest : StoryTellerQuestBase
{
    /// <summary>
    /// These numbers must match the alias ids that the story reports in events. The names passed to
    /// Fill are resolved separately through AliasNamed.
    /// </summary>
    private const uint GoldBotTriggerAlias = 4;
    private const uint SentryBotActivatorAlias = 5;
    private const uint VentilationActivatorAlias = 7;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.Vault79VaultQuest;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        Fill("VentSpeaker", "AtriumSpeaker", "VentilationDummy", "VentilationActivator", "SentryBotActivator", "GoldBotTrigger", "GoldAnalystBot", "CenterMarker", "BotSpawnMarker", "BotPatrolMarker");
    }

    internal override bool WatchesStoryAliasEvent(uint aliasId, string kind)
        => (kind == "activated" && aliasId is SentryBotActivatorAlias or VentilationActivatorAlias)
           || (kind == "bounds" && aliasId == GoldBotTriggerAlias);

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        // The event is matched on both alias and kind. For example, (5, "activated") gives stage
        // 200, while (5, "bounds") gives 0 and is not handled.
        ushort stage = (aliasId, kind) switch
        {
            (VentilationActivatorAlias, "activated") => 100,
            (SentryBotActivatorAlias, "activated") => 200,
            (GoldBotTriggerAlias, "bounds") => 500,
            _ => 0
        };
        if (stage == 0)
        {
            return false;
        }

        // The stage is set only if it is not already set, so repeated activations do not restart
        // scenes or waves. The event is still reported as handled.
        if (!Story.HasStage(stage))
        {
            Story.SetStage(stage, true);
        }

        return true;
    }

    internal override void OnStoryStage(ushort stage)
    {
        switch (stage)
        {
            case 100:
                // These aliases were already filled at story start. Filling them again just before
                // the scene is queued gives the scene its speaker and prop from the plan.
                Fill("VentSpeaker", "VentilationDummy");
                Story.TryQueueAuthoredScene("Vault79VaultQuest_VentilationScene");
                break;

            case 200:
                Fill("AtriumSpeaker", "SentryBotActivator", "CenterMarker");
                Story.TryQueueAuthoredScene("Vault79VaultQuest_SentryBotScene");
                Story.StartEncounterWave("Wave 1");
                break;

            case 500:
                Fill("GoldAnalystBot", "BotSpawnMarker", "BotPatrolMarker");
                Story.TryQueueAuthoredScene("Vault79VaultQuest_GoldAnalysisScene");
                break;
        }
    }

    /// <summary>
    /// A name that AliasNamed cannot find returns uint.MaxValue and is skipped without an error.
    /// </summary>
    private void Fill(params string[] names)
    {
        foreach (var name in names)
        {
            var id = Story.AliasNamed(name);
            if (id != uint.MaxValue)
            {
                Story.TryFillAliasFromPlan(id);
            }
        }
    }
}
