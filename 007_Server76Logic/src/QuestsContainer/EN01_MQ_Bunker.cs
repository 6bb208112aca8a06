/*
 * Drives one quest's stage logic for its owning player: it places quest items into containers,
 * moves stages forward when the player picks up or plays the bypass holotape, triggers
 * stage-driven scenes, and sets persistent actor values. OnStoryStarted re-applies the effects of
 * stages already reached. OnStoryStage reacts to newly set stages, and the Handle* overrides turn
 * pickup, read, activation and alias events into SetStage calls. EnsureHolotapes keeps retrying on
 * a two-second timer until all three items are placed, and OnStoryFinished cancels that timer. On
 * success it starts the Showdown quest.
 */
using System;
using System.Linq;

namespace Server76.Logic.QuestsContainer;

public sealed class EN01_MQ_Bunker : ENQuestPlanBase
{
    protected override uint FormId => 0x000714FE;

    internal const string BypassSpawnAlias = "DeathclawNest";
    /// <summary>
    /// BypassActorValue at 1 is what TryUseElevator checks before opening the elevator door; the
    /// other values are set by the stages that unlock them.
    /// </summary>
    internal const uint BypassActorValue = 0x001C7003;
    internal const uint AccessPanelBase = 0x003E135A;
    internal const uint InvisibleElevatorDoor = 0x001AE92D;
    internal const uint LaserGridReference = 0x002AB796;
    internal const uint RegisteredHandprintValue = 0x0038225E;
    internal const uint ResetCredentialsValue = 0x001278C5;
    internal const uint WhitespringTape = 0x00283EC8;
    internal const uint CongressionalId = 0x0027DB2F;
    internal const uint AgentCorpseRefType = 0x0039BFE9;
    /// <summary>
    /// Zero means no retry timer is pending; the timer callback clears it before calling
    /// EnsureHolotapes again.
    /// </summary>
    private uint tapeRetryTimer;
    /// <summary>
    /// First reference found for AgentCorpseRefType in the bunker location, or 0 if none; objective
    /// 5 also targets it.
    /// </summary>
    private uint missionLogContainer;
    /// <summary>
    /// These flags record a successful placement so later retries don't add the same item a second
    /// time.
    /// </summary>
    private bool missionLogPlaced;
    private bool bypassTapePlaced;
    private bool resetNotePlaced;

    /// <summary>
    /// Excludes five aliases from automatic filling. MissionLog, BypassTape and DiaryPage are
    /// instead placed into containers by EnsureHolotapes.
    /// </summary>
    internal override bool CanAutoFillStoryAlias(uint aliasId) => aliasId != Story.AliasNamed("BypassTape") &&
                                                                   aliasId != Story.AliasNamed("MissionLog") &&
                                                                   aliasId != Story.AliasNamed("DiaryPage") &&
                                                                   aliasId != Story.AliasNamed("BlackwellID") &&
                                                                   aliasId != Story.AliasNamed("WhitespringHolotape");

    internal override void OnStoryStarted()
    {
        // Re-applies the effects of stages reached in an earlier session. For example, resuming
        // past stage 110 sets the handprint value again.
        base.OnStoryStarted();
        EnsureHolotapes();
        CompletePowerResetIfReady();
        RestoreExplorationObjective();
        if (Story.HasStage(40))
        {
            Story.OwnerActor?.SetActorValue(BypassActorValue, 1f, true);
            EnableBunkerDoorAccess();
        }
        if (Story.HasStage(110))
            Story.OwnerActor?.SetActorValue(RegisteredHandprintValue, 1f, true);
        if (Story.HasStage(100))
            Story.OwnerActor?.SetActorValue(ResetCredentialsValue, 1f, true);
        // Items are only handed out between stages 200 and 250, and each is skipped if the player
        // already holds it, so restarts don't create duplicates.
        if (Story.HasStage(200) && !Story.HasStage(250))
            GivePaintingContents();
    }

    private void GivePaintingContents()
    {
        if (Story.OwnerActor == null) return;
        foreach (uint item in new[] { WhitespringTape, CongressionalId })
        {
            if (!Story.World.Inventories.ContainerHasItem(Story.OwningPlayer, item))
                Story.World.Inventories.AddItem(Story.OwningPlayer, item, 1, -2,
                    transferReason: Data.Snapshots.Structs.ItemTransferReason.TESTVAR04);
        }
    }

    /// <summary>
    /// Either flag alone is enough to pass.
    /// </summary>
    internal static bool CanPassLaserGrid(bool registered, bool completed) => registered || completed;

    private bool OwnsBypassTape() => Story.World.Inventories.ContainerHasItem(Story.OwningPlayer, Story.BoundForm("EN01_BypassHolotape"));

    /// <summary>
    /// Example: mission log read (stage 20) and tape already in the inventory gives true even if
    /// stage 15 was never set.
    /// </summary>
    internal static bool ReadyToUseBypass(bool missionRead, bool tapeTaken, bool ownsTape) => missionRead && (tapeTaken || ownsTape);

    private void AdvanceTapeObjectives()
    {
        // Stage 30 is set at most once, and never after 40, so a late pickup or read can't move
        // the quest backwards.
        if (!Story.HasStage(30) && !Story.HasStage(40) &&
            ReadyToUseBypass(Story.HasStage(20), Story.HasStage(15), OwnsBypassTape()))
            Story.SetStage(30);
    }

    private void EnsureHolotapes()
    {
        if (!Story.Active) return;
        uint location = Story.Plan.LocationFor(Story.AliasNamed("SamBlackwellBunkerLocation"));
        missionLogContainer = Story.World.DataService
            .GetLocationRefTypeMarkers(location, new[] { AgentCorpseRefType }).FirstOrDefault();
        // Short-circuit order matters: an item is only placed when no earlier condition already
        // counts it as done. The assignment inside the expression stores the result, so the flag
        // only becomes true on a successful placement.
        bool logReady = Story.HasStage(10) || Story.HasStage(20) || missionLogPlaced ||
                        (missionLogPlaced = PlaceQuestItemInContainer("MissionLog", missionLogContainer));
        uint tapePlace = Story.AliasNamed(BypassSpawnAlias);
        // The spawn alias must be filled from the plan before its entity id can serve as the
        // container.
        bool tapeReady = Story.HasStage(15) || OwnsBypassTape() || bypassTapePlaced ||
                         Story.TryFillAliasFromPlan(tapePlace) && (bypassTapePlaced = PlaceQuestItemInContainer("BypassTape", Story.GetAliasEntityId(tapePlace)));
        uint notePlace = Story.AliasNamed("DiaryContainer");
        bool noteReady = Story.HasStage(80) || resetNotePlaced ||
                         Story.World.Inventories.ContainerHasItem(Story.OwningPlayer, 0x2A2A) ||
                         Story.TryFillAliasFromPlan(notePlace) && (resetNotePlaced = PlaceQuestItemInContainer("DiaryPage", Story.GetAliasEntityId(notePlace)));
        // Schedules at most one retry at a time. The retry calls this method again, so it keeps
        // repeating every 2 seconds until all three items count as ready or the quest becomes
        // inactive.
        if ((!logReady || !tapeReady || !noteReady) && tapeRetryTimer == 0)
            tapeRetryTimer = Story.World.TimerService.CreateTimer(2.0, _ =>
            {
                tapeRetryTimer = 0;
                EnsureHolotapes();
            }, false, true, false, 0);
    }

    internal override void OnStoryFinished(bool failed)
    {
        // The timer is deleted here so the callback can't run EnsureHolotapes after the quest has
        // ended.
        if (tapeRetryTimer != 0) Story.World.TimerService.Delete(tapeRetryTimer);
        tapeRetryTimer = 0;
        if (!failed) EnsureSuccessor(Story.World, Story.OwnerActor);
    }

    /// <summary>
    /// Example: bunker completed but Showdown already completed gives false, so it is not
    /// restarted.
    /// </summary>
    internal static bool ShouldStartSuccessor(bool bunkerCompleted, bool successorStarted, bool successorCompleted) => bunkerCompleted && !successorStarted && !successorCompleted;

    internal static void EnsureSuccessor(Services.ServiceClasses.WorldStateService world, World.Classes.Actor actor)
    {
        if (actor?.Session == null || actor.IsInCharGen) return;
        bool bunkerCompleted = actor.completedQuestIndexes.Contains((uint)Common.FormIDRemapper.FormIndexLists.Quests.EN01_MQ_Bunker);
        // The successor counts as started if it is in progress, has an instance on the actor, or
        // has an active story teller.
        bool successorStarted = actor.inProgressQuestIndexes.Contains((uint)Common.FormIDRemapper.FormIndexLists.Quests.EN01_MQ_Showdown) ||
                                actor.QuestInstances?.ContainsKey(Common.FormIDRemapper.FormIndexLists.Quests.EN01_MQ_Showdown) == true ||
                                world.StoryTellers.Get(actor.EntityId, Common.FormIDRemapper.FormIndexLists.Quests.EN01_MQ_Showdown)?.Active == true;
        if (!ShouldStartSuccessor(bunkerCompleted, successorStarted, actor.completedQuestIndexes.Contains((uint)Common.FormIDRemapper.FormIndexLists.Quests.EN01_MQ_Showdown))) return;
        // Starts Showdown at stage 5.
        world.StoryTellers.StartQuest(actor.Session, Common.FormIDRemapper.FormIndexLists.Quests.EN01_MQ_Showdown, 5);
    }

    internal override bool HandleStoryItemPickedUp(World.Classes.Actor actor, uint itemRefId, uint itemBaseFormId)
    {
        // Only the owning player picking up the bound bypass holotape is handled; anything else
        // returns false.
        if (actor.EntityId != Story.OwningPlayer || itemBaseFormId != Story.BoundForm("EN01_BypassHolotape")) return false;
        if (!Story.HasStage(15) && !Story.HasStage(30) && !Story.HasStage(40)) Story.SetStage(15);
        AdvanceTapeObjectives();
        return true;
    }

    internal override bool HandleStoryBookRead(World.Classes.Actor actor, uint itemRefId, uint itemBaseFormId)
    {
        if (itemBaseFormId != Story.BoundForm("EN01_BypassHolotape")) return false;
        AdvanceTapeObjectives();
        // Playing the tape only unlocks stage 40 at stage 30 and while standing in the bypass
        // trigger volume.
        if (Story.HasStage(30) && !Story.HasStage(40) && IsAtBypassTapeAccess(actor.EntityId))
            Story.SetStage(40);
        return true;
    }

    internal override bool HandleStoryRefActivated(World.Classes.Actor actor, uint refEntityId, uint baseFormId)
        => TryUseElevator(Story.World, actor, baseFormId);

    internal static bool TryUseElevator(Services.ServiceClasses.WorldStateService world,
        World.Classes.Actor actor, uint baseFormId)
    {
        if (baseFormId != AccessPanelBase || actor?.Session == null) return false;
        // A missing or below-1 value leaves the panel inert and returns false.
        if (!actor.TryGetDisplayValue(BypassActorValue, out float value) || value < 1f) return false;
        world.StateActivators.ActivateRef(actor.Session, new Data.Snapshots.Messages.RequestActivateRefMsg
        {
            targetObjectEID = InvisibleElevatorDoor,
            forceActivation = true,
            choiceIndex = 255
        });
        return true;
    }

    internal override void OnStoryStage(ushort stage)
    {
        // Ignores stage notifications that no longer match the current stage, such as replays of
        // older stages.
        if (!Story.Active || Story.CurrentStage != stage) return;
        switch (stage)
        {
            case 15: AdvanceTapeObjectives(); break;
            case 20:
                EnsureHolotapes();
                AdvanceTapeObjectives();
                break;
            case 40:
                Story.OwnerActor?.SetActorValue(BypassActorValue, 1f, true);
                EnableBunkerDoorAccess();
                // If the scene can't be queued, stage 50 is set directly so the quest doesn't
                // stall.
                if (!Queue("KeypadBypassScene", 50)) Story.SetStage(50);
                break;
            case 70: Queue("HandscannerScene"); break;
            // Each of the three power stages checks whether the other two are done, so they can be
            // finished in any order.
            case 83: Queue("BreakerActivated"); CompletePowerResetIfReady(); break;
            case 86: Queue("FlueActivated"); CompletePowerResetIfReady(); break;
            case 89: Queue("ConduitActivated"); CompletePowerResetIfReady(); break;
            case 90:
            // Stages 90 and 95 both lead to 100. Stage 100 then picks its scene by whether 95 was
            // the path taken.
            case 95: Story.SetStage(100); break;
            case 100:
                Story.OwnerActor?.SetActorValue(ResetCredentialsValue, 1f, true);
                Queue(Story.HasStage(95) ? "Reset_CredentialTerminalCredential" : "Reset_PowerSystem");
                break;
            case 110:
                Story.OwnerActor?.SetActorValue(RegisteredHandprintValue, 1f, true);
                // Collision on the laser grid reference is disabled only for this player's
                // session.
                if (Story.OwnerActor?.Session is { } clearSession)
                    Story.World.QueueService.Queue(clearSession,
                        Data.Snapshots.MessageTransformer.New<Data.Snapshots.Messages.ClientSpecificCollisionChangeMsg>(m =>
                        {
                            m.EntityID = LaserGridReference;
                            m.DisableCollision = true;
                        }));
                Queue("HandscannerScene", allowReplay: true);
                break;
            case 120: Queue("SanctumKeypadIntroScene"); break;
            case 150: Queue("SanctumKeypadCorrect"); break;
            case 200: GivePaintingContents(); break;
        }
    }

    internal static bool PowerResetReady(bool breaker, bool flue, bool conduit) => breaker && flue && conduit;

    private void CompletePowerResetIfReady()
    {
        // Example: stages 83, 86 and 89 all set and neither 90 nor 100 reached gives stage 90,
        // exactly once.
        if (!Story.HasStage(100) && !Story.HasStage(90) &&
            PowerResetReady(Story.HasStage(83), Story.HasStage(86), Story.HasStage(89)))
            Story.SetStage(90);
    }

    private void RestoreExplorationObjective()
    {
        // Only applies before stage 80 and before 100; the later objective takes precedence.
        if (Story.HasStage(100) || Story.CurrentStage >= 100) return;
        if (Story.HasStage(80)) return;
        if (Story.HasStage(70)) Story.DisplayObjective(70);
        else if (Story.HasStage(60)) Story.DisplayObjective(60);
    }

    /// <summary>
    /// Example: stage 70, alias 14, kind "activated" gives true; the same event with kind "read"
    /// gives false.
    /// </summary>
    internal static bool PreserveExplorationObjective(ushort stage, uint aliasId, string kind) =>
        stage is >= 60 and < 100 && (aliasId is 16 or 53 ||
        aliasId == 14 && kind != "read");

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        // An actor id of 0 is accepted as belonging to the owner.
        if (actorEntityId != 0 && actorEntityId != Story.OwningPlayer) return false;
        // This check runs first, so in stages 60–99 events on aliases 16 and 53, and non-read
        // events on alias 14, are consumed here and only restore the objective.
        if (PreserveExplorationObjective(Story.CurrentStage, aliasId, kind))
        {
            RestoreExplorationObjective();
            return true;
        }
        // After 30 or 40, door activations are consumed without further effect.
        if (kind == "activated" && aliasId == Story.AliasNamed("BunkerDoorAccess") &&
            (Story.HasStage(30) || Story.HasStage(40))) return true;
        if (kind == "read" && aliasId == Story.AliasNamed("BypassTape"))
        {
            AdvanceTapeObjectives();
            if (Story.HasStage(30) && !Story.HasStage(40) && IsAtBypassTapeAccess(actorEntityId))
                Story.SetStage(40);
            return true;
        }
        if (kind == "activated" && aliasId == Story.AliasNamed("HandScanner"))
        {
            // From 100 the scanner registers the handprint (110); at exactly 60 it only moves the
            // objective to 70.
            if (Story.HasStage(100) && !Story.HasStage(110)) Story.SetStage(110);
            else if (Story.CurrentStage == 60) Story.SetStage(70);
            return true;
        }
        return false;
    }

    private bool PlaceQuestItemInContainer(string aliasName, uint container)
    {
        // The item's base form comes from the alias definition's CreateObject, or 0 if the alias
        // has no definition.
        uint baseForm = Story.Plan.RefAliasDef(Story.AliasNamed(aliasName))?.CreateObject ?? 0;
        if (container == 0 || container == uint.MaxValue || baseForm == 0 || Story.OwnerActor == null) return false;
        var inventories = Story.World.Inventories;
        // An item that is already present counts as placed, so repeated calls succeed without
        // adding another copy.
        bool placed = inventories.AddOwnerScopedContainerItem(container, Story.OwnerActor, baseForm) || inventories.HasOwnerScopedContainerItem(container, Story.OwnerActor, baseForm);
        if (placed)
            Common.Logging.Write(Common.LogLevel.InvestigateQuests,
                $"StoryTeller: {QuestIndex} placed {aliasName} (base 0x{baseForm:X8}) IN container 0x{container:X8} for player 0x{Story.OwningPlayer:X8}");
        return placed;
    }

    internal override System.Collections.Generic.IEnumerable<uint> AdditionalStoryTargetReferences(short objective)
    {
        // Adds the mission log container as an extra target for objective 5, once one has been
        // found.
        if (objective == 5 && missionLogContainer != 0) yield return missionLogContainer;
    }

    private bool IsAtBypassTapeAccess(uint actorEntityId)
    {
        if (!WorldState.ActorManager.TryGetActor(actorEntityId, out World.Classes.Actor actor)) return false;
        uint triggerHandle = Story.AliasNamed("BypassTapeTrigger");
        // Returns false if the trigger alias is missing or can't be filled; the position test then
        // never runs.
        if (triggerHandle == uint.MaxValue || !Story.TryFillAliasFromPlan(triggerHandle)) return false;
        uint trigger = Story.GetAliasEntityId(triggerHandle);
        var triggerRef = Story.World.ESM.GetRawForm(trigger) as ESM.Raw.TESObjectREFR;
        uint resolvedCell = Story.World.WorldSim.ResolveLocation(actor.LocationId);
        bool inside = IsInsideBypassTrigger(triggerRef, resolvedCell, actor.Position, actor.StandingHeight());
        Common.Logging.Write(Common.LogLevel.InvestigateQuests,
            $"Bunker bypass playback: player 0x{actor.EntityId:X8} stage {Story.CurrentStage} cell 0x{resolvedCell:X8} pos {actor.Position} trigger 0x{trigger:X8} inside={inside}");
        return inside;
    }

    internal static bool IsInsideBypassTrigger(ESM.Raw.TESObjectREFR trigger, uint playerCell,
        System.Numerics.Vector3 playerPosition, float playerHeight = 128f)
    {
        // XPRM must hold at least three floats, and the player must be in the trigger's parent
        // cell.
        byte[] box = trigger?.Field("XPRM");
        if (box == null || box.Length < 12 || playerCell != trigger.ParentObjectFormId) return false;
        float scale = trigger.Scale > 0 ? trigger.Scale : 1f;
        var halfSize = new System.Numerics.Vector3(
            BitConverter.ToSingle(box, 0), BitConverter.ToSingle(box, 4), BitConverter.ToSingle(box, 8)) *
            (2f * scale);
        var rotation = trigger.Rotation;
        var world = System.Numerics.Matrix4x4.CreateRotationX(rotation.X) *
                     System.Numerics.Matrix4x4.CreateRotationY(rotation.Y) *
                     System.Numerics.Matrix4x4.CreateRotationZ(rotation.Z);
        // The world matrix is a pure rotation, so its transpose is its inverse.
        var inverse = System.Numerics.Matrix4x4.Transpose(world);
        var extent = halfSize * 0.5f;
        // Tests a vertical segment from the feet up to playerHeight against the box using per-axis
        // slab clipping, with the segment parameter kept inside [0,1].
        bool OverlapsBody(System.Numerics.Vector3 feet)
        {
            var local = System.Numerics.Vector3.Transform(feet - trigger.Position, inverse);
            var segment = System.Numerics.Vector3.TransformNormal(System.Numerics.Vector3.UnitZ * playerHeight, inverse);
            float nearest = 0, farthest = 1;
            for (int axis = 0; axis < 3; axis++)
            {
                // Where the segment runs parallel to an axis, the feet alone must lie inside that
                // axis's extent.
                if (MathF.Abs(segment[axis]) < 1e-5f)
                {
                    if (MathF.Abs(local[axis]) > extent[axis]) return false;
                    continue;
                }
                // Example, unrotated box with extents (100,100,50), feet at local z −60, height
                // 128: on the z axis first=(−50+60)/128≈0.08 and second≈0.86, so the segment
                // overlaps the box.
                float first = (-extent[axis] - local[axis]) / segment[axis];
                float second = (extent[axis] - local[axis]) / segment[axis];
                nearest = MathF.Max(nearest, MathF.Min(first, second));
                farthest = MathF.Min(farthest, MathF.Max(first, second));
                if (nearest > farthest) return false;
            }
            return true;
        }
        // If the raw position misses, the same test is run again on the position given by
        // WrapToCellFrame relative to the trigger.
        return OverlapsBody(playerPosition) ||
               OverlapsBody(World.Managers.ObjectManager.WrapToCellFrame(playerPosition, trigger.Position));
    }

    private void EnableBunkerDoorAccess()
    {
        uint handle = Story.AliasNamed("BunkerDoorAccess");
        if (handle == uint.MaxValue || !Story.TryFillAliasFromPlan(handle)) return;
        uint entity = Story.GetAliasEntityId(handle);
        // The reference is enabled only if the alias resolved to a real entity, not 0 or the
        // MaxValue sentinel.
        if (entity != 0 && entity != uint.MaxValue)
            WorldState.CellManager.SetWorldReferenceEnabled(entity, true);
    }

    /// <summary>
    /// Every scene is queued against the "currentPlayer" alias. The result is false when the scene
    /// couldn't be queued; stage 40 checks it to fall back to stage 50.
    /// </summary>
    private bool Queue(string scene, ushort fallbackCompletionStage = 0, bool allowReplay = false) =>
        Story.TryQueueSimpleScene(scene, Story.AliasNamed("currentPlayer"), fallbackCompletionStage, allowReplay: allowReplay);
}
