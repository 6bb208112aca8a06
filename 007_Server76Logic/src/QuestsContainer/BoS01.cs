/*
 * Drives one player's run of a story quest from quest stage changes, terminal menu choices and the
 * quest's start or resume. OnStoryStage applies world effects for each stage: it binds placed
 * notes to aliases, adds a key to a locker for the owner and sets actor values.
 * ApplyStoryStageObjectives maps each stage to objectives being displayed or completed.
 * OnStoryStarted replays the lasting effects of stages already reached, so a resumed quest gets
 * its note aliases, key and powered-up value back. Terminal choices advance stages and, from stage
 * 240 on, unlock and open doors linked to a terminal. Stage 500 chains to 600, which fires the
 * next quest's start keyword once and completes this quest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

/// <summary>Abbie terminal, secure storage note, quartermaster locker key, power-up and end note.</summary>
public sealed class BoS01 : StoryTellerQuestBase
{
    /// <summary>
    /// Set once the successor's start keyword has been fired, so a repeated stage 600 does not
    /// start the next quest a second time; it lives only on this instance.
    /// </summary>
    private bool successorStarted;

    public override void Init(StoryManagerEventData eventData)
    {
        // Identifies which quest this handler runs; it is set before base.Init is called.
        QuestIndex = FormIndexLists.Quests.BoS01;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        // The Player alias is filled from the owning actor first, then every declared reference
        // alias is offered to the plan; this runs on each start or resume.
        FillPlayerAlias();
        foreach (RefAlias alias in Story.Definition.RefAliases)
            Story.TryFillAliasFromPlan(alias.Id);

        SetActorValue("pBoS01StartedAV", 1);

        // Stage 210 reached but not 240 means the secure storage objective is still open, so its
        // note alias is bound again; FillPlacedItemAlias returns early if the alias already holds
        // an entity.
        if (Story.HasStage(210) && !Story.HasStage(240))
            FillPlacedItemAlias(
                "SecureStorageNote",
                Story.BoundForm("pBoS01SecureRoomNote"),
                "SecureStorageDoor");

        // Between stages 220 and 230 the locker objective is open, so EnsureQuartermasterKey runs
        // again; it adds one key on each call.
        if (Story.HasStage(220) && !Story.HasStage(230))
            EnsureQuartermasterKey();

        if (Story.HasStage(400))
        {
            // The powered-up value is kept for any run past stage 400, but the end note is bound
            // only while stage 500 has not been reached.
            SetActorValue("pAlleghenyAsylumPoweredUp", 1);
            if (!Story.HasStage(500))
                FillPlacedItemAlias("EndNote", EndNoteForm(), "DefianceDoorTerminal");
        }
    }

    /// <summary>
    /// Returns true for every stage this quest knows, including 215, 325 and 600, which change no
    /// objective, and false for any other stage.
    /// </summary>
    internal override bool ApplyStoryStageObjectives(ushort stage)
    {
        switch (stage)
        {
            case 1: Display(100); return true;
            case 50: Display(500); return true;
            // Stages 100 and 200 share one transition: either one completes objective 100 and
            // displays 200.
            case 100:
            case 200: Transition(100, 200); return true;
            case 210: Display(210); return true;
            case 215: return true;
            case 220: Display(220); return true;
            case 230: Complete(220); return true;
            case 240: Complete(210); return true;
            case 300: Transition(200, 300); return true;
            case 325: return true;
            // Stages and objectives do not line up one to one: stage 350 moves objective 300 to
            // 400, and stage 400 moves 400 to 500.
            case 350: Transition(300, 400); return true;
            case 400: Transition(400, 500); return true;
            case 500: Complete(500); return true;
            case 600: return true;
            default: return false;
        }
    }

    internal override void OnStoryStage(ushort stage)
    {
        switch (stage)
        {
            // Binds the note placed near the secure storage door, then refreshes objective 210's
            // targets once the alias has an entity.
            case 210:
                FillPlacedItemAlias(
                    "SecureStorageNote",
                    Story.BoundForm("pBoS01SecureRoomNote"),
                    "SecureStorageDoor");
                Story.RefreshObjectiveTargets(210);
                break;
            case 220:
                EnsureQuartermasterKey();
                break;
            // The same effects OnStoryStarted replays once stage 400 is reached, followed by a
            // refresh of objective 500's targets after the end note alias is bound.
            case 400:
                SetActorValue("pAlleghenyAsylumPoweredUp", 1);
                FillPlacedItemAlias("EndNote", EndNoteForm(), "DefianceDoorTerminal");
                Story.RefreshObjectiveTargets(500);
                break;
            // Reading the end note ends the quest by chaining straight to stage 600.
            case 500:
                SetActorValue("pBoS01EndNoteAV", 1);
                Story.SetStage(600, true);
                break;
            case 600:
                SetActorValue("pBoS01CompletedAV", 1);
                SetActorValue("pBoS02StartedAV", 1);
                // The next quest's start keyword is fired before this quest is marked complete.
                StartSuccessor();
                Story.CompleteQuest();
                break;
        }
    }

    internal override bool HandleStoryAliasEvent(
        uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        // Events from any actor other than the owning player are ignored; an actor id of 0 is
        // still accepted.
        if (actorEntityId != 0 && actorEntityId != Story.OwningPlayer)
            return false;

        // Menu item 1 moves the stage to 200 only while the stage is below 200, so repeated use
        // never moves it back; the event counts as handled for item 1 whether or not the stage
        // changed.
        if (aliasId == Story.AliasNamed("AbbieTerminal") && kind == "terminal")
        {
            StoryTellerTerminalSelection selection = TerminalSelection(aliasId);
            if (selection?.MenuItemId == 1 && Story.CurrentStage < 200)
                Story.SetStage(200, true);
            return selection?.MenuItemId == 1;
        }

        if (aliasId == Story.AliasNamed("CommandCenterDoorTerminal") && kind == "terminal")
        {
            StoryTellerTerminalSelection selection = TerminalSelection(aliasId);
            // Item 2 sets stage 210 only while the stage is between 100 and 209. For example, at
            // stage 150 item 2 sets 210, and at 230 item 3 does nothing but still returns true.
            if (selection?.MenuItemId == 2 && Story.CurrentStage is >= 100 and < 210)
                Story.SetStage(210, true);
            // Item 3 opens the doors linked to this terminal only from stage 240 on.
            if (selection?.MenuItemId == 3 && Story.CurrentStage >= 240)
                ActivateTerminalLinkedDoors(targetEntityId);
            return selection?.MenuItemId is 2 or 3;
        }

        return false;
    }

    internal override IEnumerable<uint> StoryContainerItems(short objective, uint aliasId)
    {
        // The quartermaster's locker gets no scripted items of its own here;
        // the key is added separately by EnsureQuartermasterKey.
        if (objective != 220 || aliasId != Story.AliasNamed("QuartermasterLockerREF"))
            return null;
        // An empty array rather than null: only the locker alias on objective 220 gets an explicit
        // empty list, and every other combination returns null.
        return Array.Empty<uint>();
    }

    /// <summary>
    /// Reads the most recent event recorded for the alias; it gives null when none is recorded,
    /// which callers absorb with ?. checks.
    /// </summary>
    private StoryTellerTerminalSelection TerminalSelection(uint aliasId) =>
        Story.LastAliasEvents.TryGetValue(aliasId, out StoryTellerAliasEvent evt)
            ? evt.TerminalSelection
            : null;

    private void FillPlayerAlias()
    {
        uint alias = Story.AliasNamed("Player");
        // uint.MaxValue is the value AliasNamed returns for an unknown alias everywhere in this
        // file.
        if (alias != uint.MaxValue && Story.OwnerActor != null)
            Story.FillAlias(alias, Story.OwnerActor.EntityId);
    }

    // Binds the alias to a private copy of one placed reference of the item,
    // preferring a reference in the same cell as the anchor alias.
    private void FillPlacedItemAlias(string aliasName, uint baseForm, string anchorAliasName)
    {
        uint alias = Story.AliasNamed(aliasName);
        // Skips an unknown alias, a zero base form, or an alias already bound to an entity id
        // between 1 and uint.MaxValue - 1, so repeated calls never rebind it.
        if (alias == uint.MaxValue || baseForm == 0 ||
            Story.GetAliasEntityId(alias) is > 0 and < uint.MaxValue)
            return;

        // All placed references of the base form; the list is empty when no ESM data is loaded.
        IReadOnlyList<uint> refs = Story.World.ESM?.GetRawReferenceIdsByBaseObject(baseForm)
            ?? Array.Empty<uint>();
        uint anchorAlias = Story.AliasNamed(anchorAliasName);
        // The plan's forced reference for the anchor alias gives the cell to prefer; it is 0 when
        // the anchor alias or its cell is unknown.
        uint anchor = anchorAlias == uint.MaxValue ? 0 : Story.Plan.ForcedRefFor(anchorAlias);
        uint anchorCell =
            (Story.World.ESM?.GetRawForm(anchor) as TESObjectREFR)?.ParentObjectFormId ?? 0;

        // Takes the first reference whose parent cell matches the anchor's; with anchorCell 0 the
        // predicate is always false and the result is 0.
        uint reference = refs.FirstOrDefault(id =>
            anchorCell != 0 &&
            Story.World.ESM?.GetRawForm(id) is TESObjectREFR r &&
            r.ParentObjectFormId == anchorCell);

        // With no match in the anchor's cell, falls back to the first reference anywhere.
        if (reference == 0)
            reference = refs.FirstOrDefault();

        if (reference == 0)
            return;

        Story.TryCreatePrivatePlacedAlias(alias, reference);
    }

    /// <summary>
    /// The end note is the BOOK or NOTE form watched by a Player alias script that sets stage 500.
    /// </summary>
    private uint EndNoteForm() => WatchedItemForStage(500, "BOOK", "NOTE");

    private void EnsureQuartermasterKey()
    {
        uint alias = Story.AliasNamed("QuartermasterLockerREF");
        // The container is 0 when the locker alias is unknown or unfilled, and then no key is
        // added.
        uint container = alias == uint.MaxValue ? 0 : Story.GetAliasEntityId(alias);
        // The key is the KEYM form watched by a Player alias script that sets stage 230.
        uint key = WatchedItemForStage(230, "KEYM");
        if (container == 0 || key == 0)
            return;

        Story.World.Inventories.AddOwnerScopedContainerItem(
            container, Story.OwnerActor, key, 1);
    }

    /// <summary>
    /// Collects the Player alias scripts that set the given stage, flattens their watched forms and
    /// returns the first form whose raw record tag is one of the signatures, or 0. For example,
    /// stage 230 with KEYM returns the first watched key form.
    /// </summary>
    private uint WatchedItemForStage(ushort stage, params string[] signatures) =>
        Story.Plan.AliasScriptsFor(Story.AliasNamed("Player"))
            .Where(script => script.StageToSet == stage)
            .SelectMany(script => script.WatchedForms)
            .FirstOrDefault(form =>
                signatures.Contains(Story.World.ESM?.GetRawNode(form)?.Tag));

    private void ActivateTerminalLinkedDoors(uint terminalEntityId)
    {
        // Does nothing unless the owner exists and has a session.
        Actor owner = Story.OwnerActor;
        if (owner?.Session == null)
            return;

        // The terminal id may be a runtime entity; when it resolves to an object with an original
        // form id between 1 and uint.MaxValue - 1, that id is used, otherwise the id is used as a
        // form id.
        uint terminalFormId = terminalEntityId;
        if (Story.ResolveEntity(terminalEntityId) is { originalFormID: > 0 and < uint.MaxValue } terminal)
            terminalFormId = terminal.originalFormID;
        REFR terminalRef = Story.World.DataService.Get<REFR>(terminalFormId);

        // Each linked reference of the terminal is checked; a missing terminal gives an empty
        // loop.
        foreach (KeyValuePair<uint, uint> link in terminalRef?.Linkedreferences ?? new Dictionary<uint, uint>())
        {
            REFR doorRef = Story.World.DataService.Get<REFR>(link.Value);
            // Only links whose base record is tagged DOOR are opened.
            if (doorRef == null ||
                Story.World.ESM?.GetRawNode(doorRef.Reference)?.Tag != "DOOR")
                continue;

            // Looks up the door by original form id in the owner's location first, then by id, and
            // only then tracks a new object.
            TesObject door =
                Story.World.ObjectManager.GetByOriginalFormId(link.Value, owner.LocationId) ??
                Story.World.ObjectManager.TryGet(link.Value) ??
                // A door that is not tracked yet is tracked from its placed
                // reference, except for locations in the 0xFC000000-0xFC7FFFFF range.
                (owner.LocationId < 0xFC000000u || owner.LocationId > 0xFC7FFFFFu
                    ? Story.World.ObjectManager.TrackObject(
                        doorRef.FormID,
                        doorRef.ResourceId,
                        doorRef.Reference,
                        true,
                        doorRef.Rotation.ToVector3(),
                        doorRef.Position.ToVector3(),
                        owner.LocationId,
                        Server76.Common.Common.WorldSpaceSignature.WestTek,
                        doorRef.Scale > 0 ? doorRef.Scale : 1f,
                        false,
                        false,
                        0,
                        true)
                    : null);

            // The door stays null when it is untracked and the owner's location falls in the
            // excluded range.
            if (door == null)
                continue;

            // Both the object's fields and its snapshot component are set to unlocked, with the
            // component enabled before its update. The door is then toggled in the world
            // simulation using the owner's current cell.
            door.IsLocked = false;
            door.LockLevel = Server76.Common.Common.LockLevel.Unlocked;
            door.EnableComponent<TESObjectREFRCoreSnapshotComponent>();
            door.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(state =>
            {
                state.Locked = false;
                state.LockLevel = Server76.Common.Common.LockLevel.Unlocked;
                state.Open = true;
            });
            Server76.Common.Common.CellGrid doorCell = owner.CurrentCell;
            Story.World.WorldSim.ToggleDoor(
                door.LocationId, doorCell, door.EntityId, door.Position);
        }
    }

    private void SetActorValue(string binding, float value)
    {
        uint form = Story.BoundForm(binding);
        // Bindings that resolve to 0 are skipped. Any non-zero value passes true as the third
        // argument, and the value is also passed as a short, so 1 stays 1.
        if (form != 0 && Story.OwnerActor != null)
            Story.OwnerActor.SetActorValue(form, value, value != 0, 0, 0, 0, (short)value);
    }

    private void StartSuccessor()
    {
        // Guards against a second start and needs both an owner and a bound keyword. The flag is
        // set only after the keyword is found, so a missing keyword leaves a later call free to
        // try again.
        if (successorStarted || Story.OwnerActor == null)
            return;
        uint keyword = Story.BoundForm("pBoS02_QuestStartKeyword");
        if (keyword == 0)
            return;

        successorStarted = true;
        Story.World.StoryManager.InvokeScriptEvent(new StoryManagerEventData
        {
            actor = Story.OwnerActor,
            keywordID = keyword
        }, keyword);
    }

    /// <summary>
    /// Sets the objective's Displayed state and raises its Displayed instance event in one call.
    /// </summary>
    private void Display(short objective) =>
        Story.SetObjective(
            objective,
            state: QuestObjectiveState.Displayed,
            evt: Server76.Common.Common.QuestObjectiveInstanceEvent.Displayed);

    private void Complete(short objective) =>
        Story.SetObjective(
            objective,
            state: QuestObjectiveState.Completed,
            evt: Server76.Common.Common.QuestObjectiveInstanceEvent.Completed);

    /// <summary>
    /// Completes one objective and displays the next in a single SetObjectives call.
    /// </summary>
    private void Transition(short completed, short displayed) =>
        Story.SetObjectives(new[]
        {
            (completed, QuestObjectiveState.Completed,
                Server76.Common.Common.QuestObjectiveInstanceEvent.Completed),
            (displayed, QuestObjectiveState.Displayed,
                Server76.Common.Common.QuestObjectiveInstanceEvent.Displayed)
        });
}
