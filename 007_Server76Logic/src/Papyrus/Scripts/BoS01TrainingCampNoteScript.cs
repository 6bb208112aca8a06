/*
 * Starts the quest named by the pBoS01 property for the reading player when the note is read,
 * unless that player has already completed it. The Run overloads and Dispose are empty, so reading
 * is the only path here that acts.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class BoS01TrainingCampNoteScript(VMAD esmData, WorldStateService worldStateService) : AuthoredTriggerScriptBase(esmData, worldStateService)
{
    public override void OnRead(AccountSession session, TesObject noteHost)
    {
        var actor = session?.ActiveActor;
        var quest = GetObjectProperty("pBoS01");
        // The completed list is checked against the quest index returned by GetQUSTIndex, not
        // against the raw property value.
        if (actor == null || quest == 0 || actor.completedQuestIndexes.Contains(worldStateService.DataService.GetQUSTIndex(quest)))
            return;
        StartPlayerQuest(actor, noteHost, "pBoS01");
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
    }

    public override void Run(TesObject tesObject)
    {
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
    }

    public override void Dispose()
    {
    }
}
