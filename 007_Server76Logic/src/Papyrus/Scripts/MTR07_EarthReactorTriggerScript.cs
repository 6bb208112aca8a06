using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Authored trigger for a reactor. When an actor that has a session presses it, the script checks
/// for an instance of the quest named by the MTR07_Earth property, or the fixed fallback form. If
/// that instance exists, IgnitionReactorCore01 is set and the actor carries none of it, the
/// MTR07_EarthNoCoresMessage message is shown. Init and Dispose do nothing.
/// </summary>
public class MTR07_EarthReactorTriggerScript : AuthoredTriggerScriptBase
{
    private const uint MTR07EarthQuest = 0x3443FB;

    public MTR07_EarthReactorTriggerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }

    /// <summary>
    /// Returns null, so this trigger exposes no contact volume.
    /// </summary>
    public override TrapVolume ContactVolume => null;

    public override void Run(AccountSession session, TesObject tesObject)
    {
        Press(session?.ActiveActor, tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Press(actor, tesObject);
    }

    private void Press(Actor actor, TesObject tesObject)
    {
        if (actor?.Session == null || tesObject == null)
            return;

        uint quest = GetObjectProperty("MTR07_Earth");

        // A zero or missing property falls back to the fixed quest form ID.
        if (quest == 0)
            quest = MTR07EarthQuest;

        if (actor.GetQuestInstance((Common.FormIDRemapper.FormIndexLists.Quests)worldStateService.DataService.GetQUSTIndex(quest)) == null)
            return;

        uint core = GetObjectProperty("IgnitionReactorCore01");

        // A zero core property skips the check, and a missing inventory stack counts as a count of
        // zero.
        if (core != 0 && (actor.Inventory.GetItem(core)?.Count ?? 0) == 0)
            ShowMessage(actor, "MTR07_EarthNoCoresMessage");
    }

    public override void Init() { }
    public override void Dispose() { }
}
