/*
 * When the host reference spawns, this passes MyQuest, StageToSet and the optional PrereqStage and
 * TurnOffStage, with the reference's cell, to StoryTellers.NotifyReferenceLoaded, which does the
 * evaluation. Unset prerequisite and turn-off stages are passed on as -1.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Evaluates record-driven stage progress once a host reference is streamed into this world instance.
    /// Missing required properties are silently ignored.
    /// </summary>
    public class Defaultrefonload(VMAD? esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
    {
        public override void OnObjectSpawn(TesObject tesObject)
        {
            if (tesObject is null || worldStateService.StoryTellers is null)
                return;

            uint questFormId = GetObjectProperty("MyQuest");
            int targetStage = GetIntProperty("StageToSet", -1);
            // A zero quest or a stage of zero or less ends the call before anything is sent or
            // logged.
            if (questFormId == 0 || targetStage <= 0)
                return;

            worldStateService.StoryTellers.NotifyReferenceLoaded(
                questFormId,
                targetStage,
                GetIntProperty("PrereqStage", -1),
                GetIntProperty("TurnOffStage", -1),
                tesObject.CurrentCell);
            // This is logged after every notification, whatever NotifyReferenceLoaded decided.
            Common.Logging.Write(Common.LogLevel.Normal,
                "DefaultRefOnLoad: reference {0} evaluated stage {1} for {2}.",
                Server76.Common.TypeHelpers.ToHex(tesObject.EntityId), targetStage, Server76.Common.TypeHelpers.ToHex(questFormId));
        }

        public override void Dispose()
        {
        }
    }
}
