using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using static Server76.Logic.ESM.SubSignatures.CTDA;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System.Linq;
using System.Numerics;
using Server76.Common.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Lookout tower survey quest. When it starts, it reveals to the activating player every
/// Appalachia map marker within the survey radius taken from the MapMarkersToReveal alias
/// conditions. It then shows the survey message and sets its shutdown stage, which stops the quest.
/// </summary>
public sealed class LookoutTowerQuest : StoryTellerQuestBase
{
    /// <summary>
    /// Sets the quest index.
    /// </summary>
    public override void Init(StoryManagerEventData eventData)
    {
        // The quest index is set before base.Init, which runs with it.
        QuestIndex = Quests.QUST_9107LOOKOUTTWRQST_84922107;
        base.Init(eventData);
    }

    /// <summary>
    /// Starts the lookout tower survey: marks the map markers of Appalachia within the survey
    /// radius of the player as visible and shows the survey message.
    /// </summary>
    internal override void OnStoryStarted()
    {
        Actor actor = Story.OwnerActor;

        if (actor?.Session == null)
        {
            // No owning player present: the survey has no target
            Story.StopQuest();
            return;
        }

        // uint.MaxValue marks an alias name that did not resolve, so the player alias is then left
        // unfilled.
        uint playerAliasId = Story.AliasNamed("ThisPlayer");

        if (playerAliasId != uint.MaxValue)
        {
            Story.FillAlias(playerAliasId, actor.EntityId);
        }

        float surveyRadius = SurveyRadius();
        int revealed = 0;

        // A radius of 0 reveals nothing. The message and shutdown still follow.
        if (surveyRadius > 0)
        {
            foreach (MapMarkersModel marker in Story.World.DataService.GetAllMarkers())
            {
                WorldSpaceModel cell = Story.World.DataService.QueryByFormID(marker.FormID);

                if (cell == null || cell.locationId != WorldStateService.Appalachia)
                {
                    continue;
                }

                if (Vector3.Distance(actor.Position, cell.GetPosition()) > surveyRadius)
                {
                    continue;
                }

                // Only markers that are absent or flagged None become Visible. Markers that
                // already have flags keep them and are not counted, so revealed counts new reveals
                // only.
                if (!actor.MapMarkers.TryGetValue(marker.FormID, out MapMarkerFlags flags) || flags == MapMarkerFlags.None)
                {
                    actor.MapMarkers[marker.FormID] = MapMarkerFlags.Visible;
                    revealed++;
                }
            }
        }

        // Send the updated marker table to the surveyor only when a marker was revealed.
        if (revealed > 0 && actor.GetMapMarkers() is BaseGameNetworkMessage response)
        {
            Story.World.QueueService.Queue(actor.Session, response);
        }

        uint surveyMessageFormId = Story.BoundForm("LookoutTowerSurveyMessage");
        ushort surveyMessageIndex = Story.World.DataService.GetIndexByFormID(surveyMessageFormId);

        // Index 0 means the bound message form has no index, and no HUD message is shown.
        if (surveyMessageIndex != 0)
        {
            Story.World.ShowHUDMessage(actor.Session, surveyMessageIndex);
        }

        Logging.Write(LogLevel.DEBUG, "LookoutTowerQuest: survey for player 0x{0:X8} revealed {1} marker(s) within {2} units",
            actor.EntityId, revealed, surveyRadius);

        // The shutdown stage is set on an immediate deferred tick.
        ushort stopStage = StopStage();

        // The stage is set from the timer, so OnStoryStage runs after this start handler returns.
        // That handler then stops the quest.
        Story.World.TimerService.CreateTimer(0, _ => Story.SetStage(stopStage, true), false, false, false);
    }

    /// <summary>
    /// Stops the quest when its Shutdown stage is set.
    /// </summary>
    internal override void OnStoryStage(ushort stage)
    {
        // If no stage is flagged SHUTDOWN, StopStage returns 0, so setting stage 0 stops the
        // quest.
        if (stage == StopStage())
        {
            Story.StopQuest();
        }
    }

    /// <summary>
    /// Survey radius from the MapMarkersToReveal conditions.
    /// </summary>
    private float SurveyRadius()
    {
        uint collection = Story.AliasNamed("MapMarkersToReveal");

        RefAlias definition = Story.Definition.RefAliases.FirstOrDefault(alias => alias.Id == collection);

        // Only the first condition with function 1 counts, and its comparison value is taken as
        // absolute, so -4096 gives a radius of 4096. A missing alias or condition gives 0.
        return definition?.Conditions.Where(condition => condition.Function == 1).Select(condition => (float)System.MathF.Abs(condition.Comparisonvalue)).FirstOrDefault() ?? 0f;
    }

    /// <summary>
    /// The final "Shutdown" stage that stops the quest.
    /// </summary>
    private ushort StopStage()
    {
        // Returns 0 when no stage carries the SHUTDOWN flag.
        return Story.Definition.Stages.Where(stage => stage.Flags.HasFlag(StageIndexFlags.SHUTDOWN)).Select(stage => stage.StageIndex).FirstOrDefault();
    }
}
