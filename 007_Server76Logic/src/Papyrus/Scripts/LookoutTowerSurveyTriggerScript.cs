/*
 * Handles a player's session reaching a lookout tower trigger. It reads the tower AVIF, the quest
 * keyword and the sound from the script's ESM properties, and sets the AVIF to 1 on the session's
 * active actor. It then schedules the sound, logs, and raises a story manager event keyed by the
 * keyword. A player whose AVIF is already above zero gets nothing, so each player acts on each
 * tower once while that value stays set.
 */
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Client-facing Lookout Tower survey trigger.
/// Records the ESM-provided tower AVIF on first survey, plays the survey sound after a short delay,
/// and sends the ESM keyword event to the story manager.
/// </summary>
public class LookoutTowerSurveyTriggerScript : ScriptBase
{
    public override void Init()
    {
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        var actor = session?.ActiveActor;
        uint towerValue = GetObjectProperty("ThisTowerValue");
        uint keyword = GetObjectProperty("LookoutTowerQuestKeyword");
        // A missing actor, an unset property, or an AVIF already above zero ends the call before
        // any change. The AVIF check is what stops repeats.
        if (actor is null || towerValue == 0 || keyword == 0 || ActorValue(actor, towerValue) > 0f) return;

        // The value is set before the sound and the event, so a later trigger by the same player
        // sees 1 and returns.
        actor.SetActorValue(towerValue, 1f, true, 0f, 0f, 0f, 1);

        uint soundFormId = GetObjectProperty("SurveySound");
        // A sound index of 0 is treated as no sound to play.
        ushort soundIndex = worldStateService.DataService.GetIndexByFormID(soundFormId);
        if (soundIndex != 0)
            worldStateService.TimerService.CreateTimer(0.5, _ => { if (session.ActiveActor == actor) worldStateService.TestSoundMsg(session, (SoundDescriptors)soundIndex); }, false, false, false, 0);

        Logging.Write(LogLevel.Trace, "LookoutTowerSurveyTriggerScript: player {0} surveyed trigger {1}; AVIF {2}, keyword {3}",
            actor.EntityId.ToHex(), tesObject?.originalFormID.ToHex(), towerValue.ToHex(), keyword.ToHex());
        // The keyword is passed both inside the event data and as the event key. The subject is
        // the trigger's original form id and the object is its entity id; both are 0 when there is
        // no trigger object.
        worldStateService.StoryManager.InvokeScriptEvent(new StoryManagerEventData
        {
            actor = actor,
            keywordID = keyword,
            subjectRefId = tesObject?.originalFormID ?? 0,
            objectRefID1 = tesObject?.EntityId ?? 0,
        }, keyword);
    }

    /// <summary>
    /// Reads the AVIF whatever its stored type: float and short give their number, bool gives 1 or
    /// 0, and any other result, including no value, gives 0.
    /// </summary>
    private static float ActorValue(Actor actor, uint formId) => actor.GetActorValue(formId) switch
    {
        FloatActorValue v => v.Value,
        ShortActorValue v => v.Value,
        BoolActorValue v => v.Value ? 1 : 0,
        _ => 0
    };

    public override void Dispose()
    {
    }

    public LookoutTowerSurveyTriggerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

}
