using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// EN07_MQ_CodeHunt. Stage 10 queues the launch code card scene (LaunchCard_Scene if the
/// Target02 alias is filled, else Officer_Scene). While the quest runs an actor value marks
/// the hunt as active on the owner; Resume() restarts the quest for a player whose hunt is
/// still marked active.
/// </summary>
public sealed class EN07_MQ_CodeHunt : ENQuestPlanBase
{
    protected override uint FormId => 0x002D0F6A;

    /// <summary>Marker reference of each silo, indexed by silo id - 1.</summary>
    private static readonly uint[] SiloMarkers = [0x0017A042, 0x002DE837, 0x003AA4FF];

    internal const uint ActiveValue = 0x001A0E43;
    internal const uint SiloIdValue = 0x001A0A49;
    internal const uint StartKeyword = 0x002D1188;

    /// <summary>Marks the hunt active on the owner and stores the silo id of the start event.</summary>
    internal override void OnStoryStarted()
    {
        base.OnStoryStarted();
        Actor owner = Story.OwnerActor;
        if (owner is null) return;
        owner.SetActorValue(ActiveValue, 1f, true, 0f, 0f, 0f, 1);
        // The start event's Value1 is the silo id; values outside 1–3 leave the stored id
        // untouched.
        int silo = (int)(Story.StartEvent?.Value1 ?? 0);
        if (silo is >= 1 and <= 3)
            owner.SetActorValue(SiloIdValue, silo, true, 0f, 0f, 0f, (short)silo);
    }

    internal override void OnStoryFinished(bool failed)
    {
        base.OnStoryFinished(failed);
        // Cleared whether the hunt failed or not, so Resume no longer restarts it.
        Story.OwnerActor?.SetActorValue(ActiveValue, 0f, false, 0f, 0f, 0f, 0);
    }

    /// <summary>Stage 10: the first card offer.</summary>
    internal override void OnStoryStage(ushort stage)
    {
        // Ignored when the stage has already moved past 10 or the quest stopped.
        if (stage != 10 || !Story.Active || Story.CurrentStage != stage) return;
        uint armoryLogger = Story.AliasNamed("Target02");
        // A missing alias (uint.MaxValue) or an unfilled one falls back to Officer_Scene.
        bool launchCard = armoryLogger != uint.MaxValue && Story.GetAliasEntityId(armoryLogger) != 0;
        Story.TryQueueSimpleScene(launchCard ? "LaunchCard_Scene" : "Officer_Scene", Story.AliasNamed("currentPlayer"));
    }

    /// <summary>
    /// Restarts the code hunt for a player whose hunt is still marked active when the
    /// quest is not running.
    /// </summary>
    /// <returns>True when it (re)started the quest.</returns>
    internal static bool Resume(WorldStateService world, Actor actor)
    {
        // Nothing to resume without a session, during character generation, or when the active
        // marker is below 1.
        if (actor?.Session is null || actor.IsInCharGen
            || !actor.TryGetDisplayValue(ActiveValue, out float active) || active < 1f)
            return false;
        if (world.StoryTellers.Get(actor.EntityId, Common.FormIDRemapper.FormIndexLists.Quests.EN07_MQ_CodeHunt)?.Active == true)
            return false;
        // Without a stored silo id this reads 0, which sends 0xFFFFFFFF as the marker below.
        actor.TryGetDisplayValue(SiloIdValue, out float silo);
        int id = (int)silo;
        Logging.Write(LogLevel.Trace,
            "EN07_MQ_CodeHunt: resuming code hunt (silo {0}) for player {1:X8}", id, actor.EntityId);
        world.StoryManager.InvokeScriptEvent(
            new() {
                actor = actor,
                keywordID = StartKeyword,
                objectRefID1 = id is >= 1 and <= 3 ? SiloMarkers[id - 1] : 0xFFFFFFFF,
                Value1 = id
            },
            StartKeyword);
        return true;
    }
}
