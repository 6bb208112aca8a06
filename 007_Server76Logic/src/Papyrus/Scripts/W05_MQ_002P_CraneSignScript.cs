/*
 * Starts the W05_DialogueTheWayward_Exterior quest for a player who triggers the object, unless
 * they have already reached a given stage of another quest. The session overload of Run passes the
 * session's active actor to the actor overload. That overload reads the W05_MQ_002P_Radical quest
 * and the CompletedSectionStage number from the script's properties, then fetches that actor's
 * story teller for the quest. It starts the dialogue only while the actor lacks that stage.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

public class W05_MQ_002P_CraneSignScript(VMAD esmData, WorldStateService worldStateService) : AuthoredTriggerScriptBase(esmData, worldStateService)
{
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;

    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Common.Logging.Write(Common.LogLevel.Stub, $"Init called but method is not yet present.");
        }
    }

    public override void Run(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject)
    {
        // If the session is null or has no active actor, the call ends and does nothing.
        var actor = session?.ActiveActor;
        if (actor == null)
            return;
        Run(actor, tesObject);
    }

    public override void Run(World.Classes.TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Common.Logging.Write(Common.LogLevel.Stub, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), Server76.Common.TypeHelpers.ToHex(tesObject.EntityId));
        }
    }

    public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject)
    {
        uint radicalId = GetObjectProperty("W05_MQ_002P_Radical");
        var radicalQuest = (Common.FormIDRemapper.FormIndexLists.Quests)worldStateService.DataService.GetQUSTIndex(radicalId);
        var radicalTeller = worldStateService.StoryTellers.Get(actor.EntityId, radicalQuest);
        // When the property is absent this is -1, and the check below treats that as a stage not
        // yet reached.
        var completedStage = GetIntProperty("CompletedSectionStage", -1);

        if (completedStage < 0 || radicalTeller == null || !radicalTeller.HasStage((ushort)completedStage))
            StartPlayerQuest(actor, tesObject, "W05_DialogueTheWayward_Exterior");
    }

    public override void Dispose()
    {
    }
}
