/*
 * Runs once per activation. It clears the object's activated flag and validates the quest and
 * stage properties. It then works through the StoryTellers and StoryManager services. Any failed
 * check returns without logging.
 */
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// LC184 terminal entry: on activation, moves the quest named by LC184_WestTekMisc
/// to StageToSet for the player (starting the quest first if needed), unless the
/// stage is already set or the quest is further along.
/// </summary>
public class LC184TerminalEnterMisc : ScriptBase
{
    public override void Run(AccountSession session, TesObject tesObject)
    {
        Actor actor = session?.ActiveActor;
        if (actor == null || tesObject == null || !tesObject.IsActivated) return;
        // Because the flag is cleared here, a repeat call does nothing until the object is
        // activated again.
        tesObject.IsActivated = false;

        uint questId = GetObjectProperty("LC184_WestTekMisc");
        int stage = GetIntProperty("StageToSet", -1);
        // The -1 fallback rejects a missing StageToSet. The upper bound keeps the ushort casts
        // below exact: for example, 70000 is refused rather than wrapping to 4464.
        if (questId == 0 || stage < 0 || stage > ushort.MaxValue
         || !worldStateService.StoryTellers.TryResolveQuest(questId, out Quests quest))
            return;

        StoryTeller.StoryTeller st = worldStateService.StoryTellers.Get(actor.EntityId, quest);
        if (st == null)
        {
            worldStateService.StoryManager.StartQuestPlayer(questId, session, new StoryManagerEventData { actor = actor });
            // The storyteller is fetched again because StartQuestPlayer does not return the one it
            // creates.
            st = worldStateService.StoryTellers.Get(actor.EntityId, quest);
        }
        if (st == null) return;
        // The stage never moves backwards. With current stage 20 and StageToSet 10, nothing
        // changes; with StageToSet 30 not yet set, stage 30 is set.
        if (!st.HasStage((ushort)stage) && st.CurrentStage < stage)
            st.SetStage((ushort)stage);

        // This is logged whenever a storyteller exists, even if the stage was left unchanged.
        Logging.Write(LogLevel.Todo, "LC184TerminalEnterMisc: terminal {0} set quest 0x{1:X8} to stage {2} for {3}", TypeHelpers.ToHex(tesObject.EntityId), questId, stage, TypeHelpers.ToHex(actor.EntityId));
    }

    public override void Dispose()
    {
    }

    public LC184TerminalEnterMisc(Logic.ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
