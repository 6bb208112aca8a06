/*
 * Runs one player's copy of a staged quest story. Stage changes, alias bounds and activation
 * events, reference activations, item pickups and terminal selections each lead to stage advances,
 * queued scenes, item grants, world reference toggles or messages sent only to the owning player's
 * session. OnStoryStarted and every handled OnStoryStage first call RestoreAccess, which reapplies
 * stage-gated aliases, values and exam keywords, so a story resumed mid-way regains what earlier
 * stages gave. Delayed steps go through Later, whose timer ids stay in the shared timers list
 * until they fire or OnStoryFinished deletes them. The static members work from a world and an
 * actor alone, answering client reveal checks, laser grid access, scanner rewards and successor
 * quest starts without a story instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    public sealed class EN02_MQ_Us : ENQuestPlanBase
    {
        internal const uint CongressionalCard = 0x0027DB2F;
        internal const uint GreetingValue = 0x0027DB32;
        internal const uint JoinedEnclaveValue = 0x00052B54;
        internal const uint SystemAccessTape = 0x0029CBC1;
        internal const uint Instructions = 0x0029CBC3;
        internal const uint EnclaveUniformReward = 0x0043836D;
        internal const uint UplinkModule = 0x0029CBC2;
        private const uint RadarConsoleRef = 0x004DF66D;
        private const uint SpotlightManager = 0x003AAC58;
        private const uint ModusRevealManager = 0x003AAC73;
        private const uint ModusRevealCompletedValue = 0x004395D2;
        private const uint AlarmEnableMarker = 0x0029CBE5;
        private const uint RadarModuleFx = 0x004DF66E;
        private const uint RadarSparksEnableMarker = 0x002F0BBD;
        private const uint ScanGrenade = 0x00052213;
        private const uint StrikeGrenade = 0x0029CC0F;
        /// <summary>
        /// Unlike the neighbouring form ids, this is an alias id; DropResourceCrate fills it with
        /// the chosen drop site.
        /// </summary>
        private const uint ResourceDropAlias = 55;
        private const uint DropCrateBase = 0x0029CC0A;
        private const uint EN05BasicStartKeyword = 0x00182072;
        private const uint EN05OfficerStartKeyword = 0x00182161;
        private const uint QuestionnaireScoreValue = 0x00439186;
        private const uint ExamScoreValue = 0x0052F51A;
        /// <summary>
        /// GrantExamKeywords reads this as a GLOB record; if the record is absent, the pass mark
        /// falls back to 4.
        /// </summary>
        private const uint ExamSuccessThreshold = 0x002F0BB1;
        /// <summary>
        /// These two are passed to SetKeyword as strings, not as uint forms like the constants
        /// above.
        /// </summary>
        private const string PlayerCompletedExamKeyword = "0x002F0B20";
        private const string PlayerAcedExamKeyword = "0x002F0C1D";

        /// <summary>
        /// Holds the ids of timers made by Later. Each callback removes its own id, and
        /// OnStoryFinished deletes whatever is left. StartDecon schedules its timer only when the
        /// list is empty, so any pending Later timer also holds it back.
        /// </summary>
        private readonly List<uint> timers = new();

        protected override uint FormId => 0x293A3;

        /// <summary>
        /// Each listed stage passes its first list to FailObjective and its second to
        /// DisplayObjective; stages not in ObjectiveSteps change no objectives. The result is
        /// always true.
        /// </summary>
        internal override bool ApplyStoryStageObjectives(ushort stage)
        {
            if (ObjectiveSteps.TryGetValue(stage, out var transition))
            {
                // Failures run before displays; stage 115, for instance, fails 90 and then shows
                // 115 and 130.
                foreach (var objective in transition.Failed)
                    Story.FailObjective(objective);

                foreach (var objective in transition.Displayed)
                    Story.DisplayObjective(objective);
            }

            return true;
        }

        internal override uint StoryWorldTrackingTarget(
            short objective,
            uint aliasId,
            uint reference)
        {
            // Only objective 5 is redirected, and only for aliases 89 and 90, which are tracked at
            // one fixed reference. Objective 5 with alias 91, or objective 6 with alias 89,
            // returns the passed reference unchanged.
            return objective == 5
                   && aliasId is 89 or 90
                ? 0x0011C594
                : reference;
        }

        internal override bool CanAutoFillStoryAlias(uint aliasId)
        {
            // Returns false for exactly these five alias ids; any other id may be auto-filled.
            return aliasId is not (26 or 44 or 46 or 59 or 60);
        }

        internal override void OnStoryStarted()
        {
            // Alias 0 is filled with the owning player before the base start logic and
            // RestoreAccess run.
            Story.FillAlias(0, Story.OwningPlayer);
            base.OnStoryStarted();
            RestoreAccess();
            // Decon is restarted when stage 35 was reached but its end stage 37 was not, because
            // StartDecon is what schedules stage 37.
            if (Story.HasStage(35)
                && !Story.HasStage(37))
                StartDecon();
            if (Story.HasStage(15))
                OpenVaultDoor();
            // Stage 315 enabled this reference, so it is enabled again when that stage is already
            // set.
            if (Story.HasStage(315))
                Story.World.CellManager.SetWorldReferenceEnabled(
                    RadarModuleFx,
                    true);
            // Stage 340 only waits on a Later timer, so a story resumed at exactly 340 schedules
            // its three-second step to 350 again. A story between 350 and 360 gets its crate
            // dropped again, and DropResourceCrate skips grenades already present or already
            // picked up.
            if (Story.CurrentStage == 340)
                Later(3, 350);
            else if (Story.HasStage(350) && !Story.HasStage(360))
                DropResourceCrate();
        }

        /// <summary>
        /// Each grant here depends on a stage already set. Because it reruns on start and before
        /// every handled stage, a resumed story gets back the grants of every stage it has passed.
        /// </summary>
        private void RestoreAccess()
        {
            // Stage 12 leads to both GreetingValue here and alias 88 at the end of the list.
            if (Story.HasStage(12)) SetValue(GreetingValue);
            if (Story.HasStage(50)) Grant(85, 0x003801BB);
            if (Story.HasStage(90)) Grant(86, 0x003801BC);
            if (Story.HasStage(37)) Grant(66, 0x002F0BB8);
            if (Story.HasStage(42)) Grant(68, 0x002F0BB9);
            if (Story.HasStage(47)) Grant(81, 0x0017CD80);
            if (Story.HasStage(190)) Grant(31, 0x0029CBC4);
            if (Story.HasStage(200)) Grant(33, 0x0029CBDE);
            if (Story.HasStage(260)) Grant(108, 0x004E227A);
            if (Story.HasStage(12)) Grant(88, 0x003801BE);

            // The console is armed only in the window from stage 300 up to 315. After 315, the
            // alias 51 activation that advances to 315 would do nothing anyway.
            if (Story.HasStage(300) && !Story.HasStage(315))
                ArmRadarConsole();

            GrantExamKeywords();
        }

        /// <summary>
        /// Resolves the radar console entity and puts it in alias 51, whose activation in
        /// HandleStoryAliasEvent advances to stage 315. The plan's alias 50 is tried first, then
        /// the world object for RadarConsoleRef in Appalachia, then the bare form id.
        /// </summary>
        private void ArmRadarConsole()
        {
            Grant(61, 0x0029CBFD);
            uint console =
                Story.TryFillAliasFromPlan(50)
                    ? Story.GetAliasEntityId(50)
                    : 0;
            // Both 0 and uint.MaxValue count as no entity, so either one falls through to the
            // world lookup.
            if (console is 0 or uint.MaxValue)
                console = Story.World.ObjectManager
                              .GetByOriginalFormId(
                                  RadarConsoleRef,
                                  WorldStateService.Appalachia)
                              ?.EntityId ?? RadarConsoleRef;
            // The alias is refilled only when it differs, so repeated RestoreAccess calls leave a
            // correct alias alone.
            if (Story.GetAliasEntityId(51) != console)
                Story.FillAlias(51, console);
        }

        /// <summary>
        /// Does nothing when there is no owner actor. The flag argument is true for any non-zero
        /// value. The last argument is the value cast to short, which truncates: 1 gives 1, -1
        /// gives -1, and 6.8 gives 6.
        /// </summary>
        private void SetValue(uint form, float value = 1)
        {
            var actor = Story.OwnerActor;
            if (actor != null)
                actor.SetActorValue(
                    form,
                    value,
                    value != 0,
                    0,
                    0,
                    0,
                    (short)value);
        }

        private void Grant(uint alias, uint keyword)
        {
            Story.FillAlias(alias, Story.OwningPlayer);
        }

        internal override void OnStoryStage(ushort stage)
        {
            // Only the current stage of an active story is handled, so a stale or repeated
            // notification for an earlier stage changes nothing.
            if (!Story.Active || Story.CurrentStage != stage)
            {
                return;
            }

            // Access is restored before the stage's own effects, so grants tied to this very stage
            // are already in place. At stage 300, for example, ArmRadarConsole fills alias 51
            // before the uplink module is given.
            RestoreAccess();
            switch (stage)
            {
                case 7:
                    Queue("0007_IDCardUsed");
                    break;
                case 8:
                    Queue("0010_Intro");
                    break;
                // Stage 10 plays the intro unless stage 7 was reached without stage 8. In that
                // case the card scene from stage 7 has played, and the intro comes with stage 8.
                case 10 when !Story.HasStage(7) || Story.HasStage(8):
                    Queue("0010_Intro");
                    break;
                case 11:
                    ToggleSpotlights(true);
                    break;
                case 15:
                    OpenVaultDoor();
                    ToggleSpotlights(false);
                    break;
                case 25:
                    Queue("0025_Welcome");
                    break;
                case 35:
                    StartDecon();
                    break;
                case 37:
                    // Decon ending at 37 removes collision on the decon laser grids for the owner
                    // only.
                    RefreshGrids("DeconLaserGrids", true);
                    break;
                case 40:
                    Queue("0040_IssueUniform");
                    break;
                case 45:
                    FlashCamera();
                    Queue("0045_CollectUniform");
                    break;
                case 50:
                    RefreshGrids("UniformLaserGrid", true);
                    Queue("0050_ComeToMODUS");
                    break;
                case 70:
                    Queue("0070_MeetingMODUS");
                    break;
                case 80:
                    StartModusReveal();
                    break;
                case 90:
                    RefreshGrids("MeetingMODUSLaserGrids", true);
                    break;
                case 100:
                    Queue("0100_ProductionScene");
                    break;
                case 110:
                    Queue("0110_LoungeScene");
                    break;
                case 120:
                    Queue("0120_HandscanComplete");
                    break;
                case 140:
                    Queue("0140_ExamScene");
                    break;
                case 160:
                    SetValue(0x0029CBD9);
                    Queue("0160_ExamComplete");
                    break;
                case 200:
                    Give(SystemAccessTape);
                    // The access tape is given only if the player lacks one, and 210 is handed to
                    // the scene as its completion stage.
                    Queue("0200A_ToSugarGroveII", completion: 210);
                    break;
                case 230:
                    // One tape is removed, then stage 240 follows a second later through Later.
                    Story.World.Inventories.RemoveSome(
                        Story.OwningPlayer,
                        SystemAccessTape,
                        1,
                        true);
                    Later(1, 240);
                    break;
                case 240:
                    SoundSugarGroveAlarm();
                    break;
                // Only the second of stages 245 and 247 gets through the guard. If 245 is set
                // first, its call fails on the missing 247, and the later 247 call finds both and
                // advances to 250.
                case 245 or 247
                    when Story.HasStage(245) && Story.HasStage(247):
                    Advance(250);
                    break;
                case 260:
                    Give(Instructions);
                    break;
                case 267:
                    Queue("0260_ReturnInstructions");
                    break;
                case 270:
                    Queue("0270_DepositInstructions");
                    break;
                case 280:
                    Story.World.Inventories.RemoveSome(
                        Story.OwningPlayer,
                        Instructions,
                        1,
                        true);
                    Queue("0280_InstructionProvided");
                    break;
                case 300:
                    Give(UplinkModule);
                    Queue("0300_UsingOverride");
                    break;
                case 315:
                    Story.World.Inventories.RemoveSome(
                        Story.OwningPlayer,
                        UplinkModule,
                        1,
                        true);
                    Story.World.CellManager.SetWorldReferenceEnabled(
                        RadarModuleFx,
                        true);
                    // Starts the radar sequence. From 315 it waits 4 s to 317 (sparks on), 2 s to
                    // 318 (sparks off) and 1 s to 320, whose scene carries 330 as its completion
                    // stage; that is about seven seconds from 315 to 320.
                    Later(4, 317);
                    break;
                case 317:
                    Story.World.CellManager
                         .SetWorldReferenceEnabled(
                             RadarSparksEnableMarker,
                             true);
                    Later(2, 318);
                    break;
                case 318:
                    Story.World.CellManager
                         .SetWorldReferenceEnabled(
                             RadarSparksEnableMarker,
                             false);
                    Later(1, 320);
                    break;
                case 320:
                    Queue(
                        "0310_OverrideComplete",
                        completion: 330);
                    break;
                case 330:
                    Queue(
                        "0330_ConnectionEstablished");
                    break;
                case 340:
                    Later(3, 350);
                    break;
                case 350:
                    DropResourceCrate();
                    break;
                // HandleStoryItemPickedUp sets 358 and 359 as each grenade is picked up. Each
                // stage teaches its recipe, and whichever comes second sees both stages and
                // advances to 360.
                case 358 or 359:
                    Story.World.Inventories.LearnRecipe(
                        Story.OwnerActor,
                        Story.BoundForm(
                            stage == 358
                                ? "co_Tinker_ScanGrenade"
                                : "co_Tinker_OrbitalStrikeGrenade"),
                        true);
                    if (Story.HasStage(358)
                        && Story.HasStage(359))
                        Advance(360);
                    break;
                case 400:
                    // Applies the same value and final grid change as a successful
                    // OnStoryFinished.
                    SetValue(JoinedEnclaveValue);
                    RefreshGrids(
                        "FinalLaserGrid",
                        true);
                    break;
            }
        }

        private void ToggleSpotlights(bool on)
        {
            // Goes to the owner's client only, through SendRmi; the tuple carries the on or off
            // flag.
            SendRmi(
                Story.World,
                Story.OwnerActor,
                SpotlightManager,
                "LC080_SpotlightManagerScript",
                "ToggleSpotlightLightSystemClientRMI",
                Tuple.Create((byte)5, (object)on));
        }

        private void StartModusReveal()
        {
            // The value is written before the client call, so AnswerModusRevealCheck reports the
            // reveal as done from then on.
            SetValue(ModusRevealCompletedValue);
            SendRmi(
                Story.World,
                Story.OwnerActor,
                ModusRevealManager,
                "LC080_MODUSRevealManagerScript",
                "StartMODUSRevealClient");
        }

        /// <summary>
        /// Tells a client whether the reveal has already happened. Because &amp;&amp; binds tighter
        /// than ||, completion holds when the display value is at least 1, or 101 is in
        /// completedQuestIndexes, or the player's story for this quest has stage 80. With no story,
        /// the last term is false. A null actor gets no reply.
        /// </summary>
        internal static void AnswerModusRevealCheck(
            WorldStateService world,
            Actor actor)
        {
            if (actor == null)
                return;
            var completed =
                actor.TryGetDisplayValue(
                    ModusRevealCompletedValue,
                    out var value)
                && value >= 1
                || actor.completedQuestIndexes.Contains(101)
                || world.StoryTellers.Get(
                    actor.EntityId,
                    FormIndexLists.Quests.EN02_MQ_Us)?.HasStage(80) == true;
            SendRmi(
                world,
                actor,
                ModusRevealManager,
                "LC080_MODUSRevealManagerScript",
                "SetMODUSRevealStateClient",
                Tuple.Create((byte)5, (object)completed));
        }

        private static void SendRmi(
            WorldStateService world,
            Actor actor,
            uint form,
            string script,
            string function,
            params Tuple<byte, object>[] args)
        {
            // Actors without a session get nothing.
            if (actor?.Session == null)
                return;
            // The form is looked up in the actor's own location. If there is no world object
            // there, the bare form id is sent as the entity id.
            uint entity = world.ObjectManager
                               .GetByOriginalFormId(
                                   form,
                                   actor.LocationId)?.EntityId
                          ?? form;
            world.QueueService.Queue(
                actor.Session,
                MessageTransformer.New<ScriptRMIMsgToClient>(
                    msg => msg.ScriptRMIMsg = new ScriptRMIMsg
                    {
                        m_entityId = entity,
                        m_scriptName = script,
                        m_functionName = function,
                        paramValues = args.ToList()
                    }));
        }

        private void SoundSugarGroveAlarm()
        {
            // The alarm marker stays on for 30 seconds. This timer is not kept in timers, so
            // OnStoryFinished does not delete it.
            var cells = Story.World.CellManager;
            cells.SetWorldReferenceEnabled(AlarmEnableMarker, true);
            Story.World.TimerService.CreateTimer(
                30,
                _ => cells.SetWorldReferenceEnabled(
                    AlarmEnableMarker,
                    false));
        }

        private void StartDecon()
        {
            // The decon scene is queued on every call, but stage 37 is scheduled only when no
            // Later timer is pending. Its delay is the script's iDeconTimerLength, with 5 as the
            // fallback given to ScriptInt.
            Queue("0035_DeconScene");
            if (timers.Count == 0)
                Later(
                    ScriptInt(
                        "EN02_MQ_QuestScript",
                        "iDeconTimerLength",
                        5),
                    37);
        }

        private void DropResourceCrate()
        {
            var actor = Story.OwnerActor;
            if (actor == null)
                return;
            // Distances are measured from the radar console's stored position, or from the actor
            // when the console record has fewer than two coordinates.
            var console = Story.World.DataService.Get<REFR>(RadarConsoleRef);
            float x = console?.Position?.Length >= 2 ? console.Position[0] : actor.Position.X;
            float y = console?.Position?.Length >= 2 ? console.Position[1] : actor.Position.Y;
            uint closest = 0;
            float best = float.MaxValue;
            // Picks the drop site nearest in the XY plane, comparing squared distances so no
            // square root is needed. With the console at (0, 0), a site at (3, 4) scores 25 and
            // one at (1, 1) scores 2, so the second wins. On a tie the earlier entry in DropSites
            // is kept, because the test is strictly less than. Sites without a position are
            // skipped.
            foreach (var candidate in DropSites)
            {
                var reference = Story.World.DataService.Get<REFR>(candidate);
                if (reference?.Position is not { Length: >= 2 })
                    continue;
                float dx = reference.Position[0] - x, dy = reference.Position[1] - y;
                float distance = dx * dx + dy * dy;
                if (distance < best)
                {
                    best = distance;
                    closest = candidate;
                }
            }

            // If no site is usable, there is no crate and no alias fill.
            if (closest == 0)
                return;

            var site = Story.World.DataService.Get<REFR>(closest);
            var world = Story.World;
            // The site reference is enabled. If it has a full position, a crate object is tracked
            // there with the site's rotation (zero when missing) and played through its
            // JumpState02 animation.
            world.CellManager.SetWorldReferenceEnabled(closest, true);
            if (site?.Position is { Length: >= 3 })
            {
                var position = new Vector3(site.Position[0], site.Position[1], site.Position[2]);
                var rotation = site.Rotation is { Length: >= 3 }
                    ? new Vector3(site.Rotation[0], site.Rotation[1], site.Rotation[2])
                    : Vector3.Zero;
                var crate = world.ObjectManager.TrackObject(
                    closest,
                    world.DataService.GetResourceIDByFormID(closest),
                    DropCrateBase,
                    true,
                    rotation,
                    position,
                    WorldStateService.Appalachia,
                    WorldSpaceSignature.Teil);
                if (crate != null)
                    world.QuestManager.AnimateObject(
                        crate,
                        "JumpState02",
                        "DropSpeed",
                        0,
                        16.6f,
                        false);
            }
            // Alias 55 and the owner-scoped container are set up even when the site had no full
            // position.
            Story.FillAlias(ResourceDropAlias, closest);
            Story.World.Inventories.CreateContainer(closest, false, actor);
            var inventory = Story.World.Inventories;
            // Each grenade goes in only if its stage is unset and this owner's container has none
            // yet. A crate dropped again on resume therefore neither duplicates a grenade nor
            // restocks one already collected.
            if (!Story.HasStage(358)
                && inventory.OwnerScopedContainerItemCount(
                    closest,
                    actor,
                    ScanGrenade) == 0)
                inventory.AddOwnerScopedContainerItem(
                    closest,
                    actor,
                    ScanGrenade,
                    1);
            if (!Story.HasStage(359)
                && inventory.OwnerScopedContainerItemCount(
                    closest,
                    actor,
                    StrikeGrenade) == 0)
                inventory.AddOwnerScopedContainerItem(
                    closest,
                    actor,
                    StrikeGrenade,
                    1);
            // Lets objective 350 point at the newly filled site.
            Story.RefreshObjectiveTargets(350);
            Logging.Write(LogLevel.Debug,
                "EN02: resource crate dropped at site {0:X8} for {1:X8}",
                closest,
                actor.EntityId);
        }

        internal override bool HandleStoryItemPickedUp(
            Actor actor,
            uint itemRefId,
            uint itemBaseFormId)
        {
            // Only the owning player's pickups count, and only from stage 350 on; the result is
            // false in every case.
            if (actor?.EntityId != Story.OwningPlayer || !Story.HasStage(350))
                return false;
            if (itemBaseFormId == ScanGrenade)
                Advance(358);
            else if (itemBaseFormId == StrikeGrenade)
                Advance(359);
            return false;
        }

        private void Later(double seconds, ushort stage)
        {
            // The closure reads timer when it fires, and by then timer holds the id CreateTimer
            // returned, so the callback removes its own entry.
            uint timer = 0;
            timer = Story.World.TimerService.CreateTimer(
                seconds,
                _ =>
                {
                    timers.Remove(timer);
                    // A story that is no longer active by the time the timer fires gets no stage.
                    if (Story.Active)
                        Advance(stage);
                });
            timers.Add(timer);
        }

        internal override void OnStoryFinished(bool failed)
        {
            // Pending delayed stages are cancelled whether the story failed or not. A success also
            // sets JoinedEnclaveValue, opens the final grid and starts the successor quests.
            foreach (var timer in timers) Story.World.TimerService.Delete(timer);
            timers.Clear();
            if (!failed)
            {
                SetValue(JoinedEnclaveValue);
                RefreshGrids("FinalLaserGrid", true);
                StartSuccessors(Story.World, Story.OwnerActor);
            }
        }

        /// <summary>
        /// Starts successors for a player who completed 101 earlier, but only with a session and
        /// outside character generation; SendStartEvent skips any successor already present.
        /// </summary>
        internal static void EnsureSuccessor(
            WorldStateService world,
            Actor actor)
        {
            if (actor?.Session != null
                && !actor.IsInCharGen
                && actor.completedQuestIndexes.Contains(101))
                StartSuccessors(world, actor);
        }

        private static void StartSuccessors(
            WorldStateService world,
            Actor actor)
        {
            if (actor?.Session == null) return;
            SendStartEvent(world, actor, FormIndexLists.Quests.EN05_MQ_Basic, EN05BasicStartKeyword);
            SendStartEvent(world, actor, FormIndexLists.Quests.LC_MQ_103, EN05OfficerStartKeyword);
        }

        /// <summary>
        /// A successor is skipped when it is completed, in progress, already has a quest instance,
        /// or has an active story for this player. Otherwise the keyword is raised as a story
        /// manager script event at the player's location.
        /// </summary>
        private static void SendStartEvent(WorldStateService world, Actor actor,
            FormIndexLists.Quests successor, uint keyword)
        {
            if (actor.completedQuestIndexes.Contains((uint)successor)
                || actor.inProgressQuestIndexes.Contains((uint)successor)
                || actor.QuestInstances?.ContainsKey(successor) == true
                || world.StoryTellers.Get(actor.EntityId, successor)?.Active == true)
                return;
            Logging.Write(LogLevel.Debug, "One of Us: story event {0:X8} for {1} (player {2:X8})", keyword, successor, actor.EntityId);
            world.StoryManager.InvokeScriptEvent(new StoryManagerEventData
            {
                actor = actor,
                locationId = actor.LocationId,
                keywordID = keyword
            }, keyword);
        }

        internal override IEnumerable<uint> AdditionalStoryTargetAliases(short objective)
        {
            // Objective 185 also targets alias 30 when the plan can fill it; otherwise it gets no
            // extra alias.
            if (objective == 185 && Story.TryFillAliasFromPlan(30u)) yield return 30;
        }

        internal override bool WatchesStoryAliasEvent(
            uint aliasId,
            string kind)
        {
            // Only bounds events on alias 63 are requested, though HandleStoryAliasEvent also
            // handles other events it receives.
            return kind == "bounds" && aliasId == 63;
        }

        internal override bool HandleStoryAliasEvent(
            uint aliasId,
            string kind,
            uint actorEntityId,
            uint targetEntityId)
        {
            // Events from another player are consumed without effect; an actor id of 0 is treated
            // like the owner's.
            if (actorEntityId != 0 && actorEntityId != Story.OwningPlayer)
                return true;
            if (kind == "bounds")
            {
                // Case order matters where an alias appears twice. Alias 3 with stage 260 goes to
                // 267 before the intro case is tried, and alias 23 prefers 270 over 140 once 260
                // is set.
                switch (aliasId)
                {
                    case 3 when Story.HasStage(260):
                        Advance(267);
                        break;
                    // Before stage 20, alias 3 starts the story at stage 10, or replays the intro
                    // if 10 is already set.
                    case 3 when !Story.HasStage(20):
                        if (Story.HasStage(10))
                            Queue("0010_Intro");
                        else
                            Advance(10);
                        break;
                    case 8 when Story.HasStage(20):
                        Advance(25);
                        break;
                    case 9 when Story.HasStage(30):
                        Advance(40);
                        break;
                    case 12 when Story.HasStage(50):
                        Advance(70);
                        break;
                    case 14 when Story.HasStage(90):
                        Advance(100);
                        break;
                    case 17 when Story.HasStage(90):
                        Advance(110);
                        break;
                    case 23 when Story.HasStage(260):
                        Advance(270);
                        break;
                    case 23 when Story.HasStage(50):
                        Advance(140);
                        break;
                    case 63 when Story.HasStage(25):
                        Advance(35);
                        break;
                }

                return true;
            }

            // Terminal events on aliases 21 and 79 are consumed with no effect; any other kind
            // except activated goes unhandled.
            if (kind == "terminal" && aliasId is 21 or 79)
                return true;
            if (kind != "activated") return false;

            switch (aliasId)
            {
                case 91 when Story.World.Inventories.ContainerHasItem(
                                 Story.OwningPlayer,
                                 CongressionalCard):
                    Advance(7);
                    break;
                // The first use after stage 42 advances to 45, whose stage handler flashes the
                // camera; later uses flash it directly.
                case 97 when Story.HasStage(42):
                    if (Story.HasStage(45))
                        FlashCamera();
                    else
                        Advance(45);
                    break;
                case 7 when Story.HasStage(47):
                    Advance(50);
                    break;
                // Aliases 30, 102 and 110 move to 300 once 290 is set, or to 200 after 190. The
                // 290 case is checked first, and Advance ignores stages already set.
                case 30 or 102 or 110 when Story.HasStage(290):
                    Advance(300);
                    break;
                case 30 or 102 or 110 when Story.HasStage(190):
                    Advance(200);
                    break;
                case 40 when Story.HasStage(240):
                    Advance(260);
                    break;
                case 103 when Story.HasStage(260)
                              && Story.World.Inventories.ContainerHasItem(
                                  Story.OwningPlayer,
                                  Instructions):
                    Advance(280);
                    break;
                case 51 when Story.HasStage(300):
                    Advance(315);
                    break;
            }

            return true;
        }

        internal static bool CanCollectRefreshment(
            bool loungeReached,
            float collectedValue)
        {
            // Returns true only when the lounge has been reached and the value is untouched.
            // (true, 0) gives true, while (true, -1) after a collection or (false, 0) gives false.
            return loungeReached && collectedValue == 0;
        }

        internal override bool HandleStoryRefActivated(
            Actor actor,
            uint refEntityId,
            uint baseFormId)
        {
            // The intro terminal queues its questions scene only from stage 90 on, and the
            // activation is consumed either way.
            if (baseFormId == 0x004E21D9)
            {
                if (Story.HasStage(90))
                {
                    Queue(
                        "0075_MODUSQuestions",
                        "MODUSIntroTerminal");
                }
                return true;
            }
            if (baseFormId == 0x0005252A)
            {
                // Alias 25 is refilled with the activated terminal every time, before the scene is
                // chosen.
                Story.FillAlias(25, refEntityId);
                // Stage 360 takes priority. Otherwise, in the window from 150 up to 190, the
                // confrontation scene plays; if stage 160 is not set, stage 187 is set first,
                // which fails objectives 140, 145 and 170.
                if (Story.HasStage(360))
                    Queue(
                        "0360_W05_NewFinal",
                        "ConfontationMODUSTerminal");
                else if (Story.HasStage(150)
                         && !Story.HasStage(190))
                {
                    if (!Story.HasStage(160))
                        Advance(187);
                    Queue(
                        "0170A_ConfrontationII");
                }
                return true;
            }
            if (baseFormId == 0x0027DB36)
            {
                // Keep repeated dispenser activations idempotent.
                if (Story.HasStage(47)
                    && !Story.HasStage(50))
                {
                    // The window runs from stage 47 up to 50, and the Advance(50) right after the
                    // grant is what closes it. The list is processed at the player's normalized
                    // level.
                    Story.World.Inventories.ProcessLeveledItemList(
                        Story.World.DataService.Get<LVLI>(EnclaveUniformReward),
                        actor.EntityId,
                        Actor.NormalizePlayerLevel(
                            actor.Session.PlayerSession?.Level ?? 1));
                    Logging.Write(
                        LogLevel.Debug,
                        "One of Us: uniform dispenser {0:X8} issued uniform to player {1:X8}",
                        refEntityId,
                        actor.EntityId);
                    Advance(50);
                }
                return false;
            }
            if (baseFormId == 0x00052202)
            {
                // Makes the same stage choice as activating alias 30, 102 or 110.
                if (Story.HasStage(290))
                    Advance(300);
                else if (Story.HasStage(190))
                    Advance(200);
                return false;
            }
            if (baseFormId is 0x002F0C21 or 0x002F0C23)
            {
                // Each of the two scanners has its own display value and reward list. Only a value
                // of 0 allows collection, and a successful collection writes -1.
                uint value =
                    baseFormId == 0x002F0C21 ? 0x0029CBAEu : 0x0029CBAFu;
                actor.TryGetDisplayValue(value, out float ready);
                if (CanCollectRefreshment(
                    Story.HasStage(115),
                    ready))
                {
                    // Reward FIRST, then the ready marker: never burn the one-use
                    // collection unless the reward actually reached the player.
                    uint reward = baseFormId == 0x002F0C21
                        ? 0x003D7FAAu
                        : 0x0050FEF7u;
                    if (!TryGiveRefreshment(Story.World, actor, reward))
                    {
                        Logging.Write(LogLevel.Warn,
                            "One of Us: scanner {0:X8} could not deliver {1:X8} to player {2:X8}; collection remains available",
                            refEntityId, reward, actor.EntityId);
                        return true;
                    }
                    Logging.Write(LogLevel.Debug,
                        "One of Us: scanner {0:X8} dispensed reward {1:X8} to player {2:X8}",
                        refEntityId, reward, actor.EntityId);
                    SetValue(value, -1);
                    // The collection then sets stage 120, which moves the objectives from 115 to
                    // 130.
                    Advance(120);
                }
                return true;
            }
            return false;
        }

        /// <summary>Resolve and add the scanner's reward list; true iff the
        /// player's item count grew. Resolution prefers the raw entry.</summary>
        internal static bool TryGiveRefreshment(
            WorldStateService world,
            Actor actor,
            uint reward)
        {
            // Success is judged by the summed count of every item before and after processing: 40
            // items before and 41 after gives true, while an unchanged total gives false.
            var inventory = actor.Inventory;
            long before =
                inventory.GetAllItems().Sum(item => item.Count);
            // The raw ESM record is used when present, otherwise the data service record. If
            // neither exists, the result is false and nothing changes.
            var list = world.ESM.GetRawTyped<LVLI>(reward, "LVLI")
                ?? world.DataService.Get<LVLI>(reward);
            if (list == null)
                return false;
            world.Inventories.ProcessLeveledItemList(
                list,
                actor.EntityId,
                Actor.NormalizePlayerLevel(
                    actor.Session?.PlayerSession?.Level ?? 1),
                false,
                1f,
                actor,
                true,
                0);
            long after =
                inventory.GetAllItems().Sum(item => item.Count);
            return after > before;
        }

        /// <summary>Which quest stage opens the laser grid a reference
        /// belongs to.</summary>
        internal static bool TryGetLaserAccess(
            WorldStateService world,
            Actor actor,
            uint reference,
            out bool allowed)
        {
            // Maps each known laser grid reference to the stage that opens it. An unknown
            // reference returns false with allowed false, so the result tells whether the
            // reference is one of these grids, and allowed tells whether it is open.
            ushort stage = reference switch
            {
                0x0005388E => 50,
                0x002A3C1D or 0x002A3C36 => 90,
                0x0032F64B => 37,
                0x002A33ED => 400,
                0x00144901 or 0x00144938 or 0x00144939 => 7,
                _ => 0
            };

            allowed = false;
            if (stage == 0)
                return false;

            bool completed = actor.completedQuestIndexes.Contains(101);
            // Stage 7 grids depend only on 185 being in completedQuestIndexes. Other grids open
            // for anyone who completed 101, or whose story here has the mapped stage. Reference
            // 0x0032F64B, for example, maps to 37, so it opens once stage 37 is set.
            if (stage == 7)
            {
                allowed = actor.completedQuestIndexes.Contains(185);
            }
            else
                allowed = completed
                    || world.StoryTellers.Get(
                        actor.EntityId,
                        FormIndexLists.Quests.EN02_MQ_Us)
                            ?.HasStage(stage) == true;
            return true;
        }

        internal override bool HandleStoryTerminalSelection(
            StoryTellerTerminalSelection selection)
        {
            if (selection.ActorEntityId != Story.OwningPlayer)
                return false;
            // Only menu item 1 on terminal 5702, from stage 150 on, submits the exam.
            if (selection.TerminalBaseId == 5702
                && selection.MenuItemId == 1
                && Story.HasStage(150))
            {
                // Stage 160 is not yet set here, so the keyword step inside RecordExamScore
                // returns early. RestoreAccess repeats that step when stage 160 is handled.
                RecordExamScore();
                Advance(160);
                return true;
            }
            return false;
        }

        // Records the questionnaire score as the submitted exam score and
        // awards the qualification keywords.
        private void RecordExamScore()
        {
            var actor = Story.OwnerActor;
            if (actor == null) return;
            actor.TryGetDisplayValue(
                QuestionnaireScoreValue,
                out float score);
            // The current questionnaire score becomes the submitted exam score that
            // SubmittedExamScore and iCorrectAnswers read.
            SetValue(ExamScoreValue, score);
            GrantExamKeywords();
        }

        private float SubmittedExamScore()
        {
            // Returns 0 when there is no owner actor or no exam score value.
            return Story.OwnerActor is { } actor
                   && actor.TryGetDisplayValue(
                       ExamScoreValue,
                       out float score)
                ? score
                : 0;
        }

        private void GrantExamKeywords()
        {
            var actor = Story.OwnerActor;
            // Nothing is granted before stage 160. After that, the completed keyword always
            // follows. The aced keyword needs the submitted score to reach the GLOB threshold, or
            // 4 without it: a score of 4 passes the default, and 3 does not.
            if (actor == null || !Story.HasStage(160))
                return;
            actor.SetKeyword(PlayerCompletedExamKeyword);
            var threshold = Story.World.DataService.Get<GLOB>(
                ExamSuccessThreshold);
            float success = threshold?.Fltv ?? 4;
            if (SubmittedExamScore() >= success)
                actor.SetKeyword(PlayerAcedExamKeyword);
        }

        internal override bool TryGetStoryVariable(
            string name,
            out object value)
        {
            value = null;
            // Names are normalised before matching. " ::iCorrectAnswers_var" trims to
            // "::iCorrectAnswers_var", loses its leading colons and its case-insensitive "_var"
            // suffix, and then matches. Any other name leaves value null and returns false.
            string key =
                (name ?? string.Empty).Trim().TrimStart(':');
            if (key.EndsWith(
                "_var",
                StringComparison.OrdinalIgnoreCase))
                key = key[..^4];
            if (string.Equals(
                key,
                "iCorrectAnswers",
                StringComparison.OrdinalIgnoreCase))
                value = (int)Math.Round(
                    SubmittedExamScore());
            return value != null;
        }

        private void Advance(ushort stage)
        {
            // Stages already set are left alone, so repeated triggers never set a stage twice.
            if (!Story.HasStage(stage))
                Story.SetStage(stage, true);
        }
        private void Give(uint form)
        {
            // The item is added only when the player has none, so a stage handled again does not
            // give a second copy.
            if (!Story.World.Inventories.ContainerHasItem(
                    Story.OwningPlayer,
                    form))
                Story.World.Inventories.AddItem(
                    Story.OwningPlayer,
                    form);
        }
        private void Queue(
            string scene,
            string speaker = "currentPlayer",
            ushort completion = 0,
            bool replay = false)
        {
            // The speaker name is resolved through AliasNamed and defaults to "currentPlayer";
            // callers that omit them get completion 0 and replay false.
            Story.TryQueueSimpleScene(
                scene,
                Story.AliasNamed(speaker),
                completion,
                null,
                replay);
        }

        private void FlashCamera()
        {
            var actor = Story.OwnerActor;
            if (actor?.Session == null)
                return;
            var world = Story.World;
            // The camera is found by its form in the actor's location, then by the form id in the
            // object manager, and as a last step a new tracked object is made with base
            // 0x002F0BB2. Nothing happens only if all three give null.
            var camera = world.ObjectManager
                              .GetByOriginalFormId(
                                  0x002F0BB3,
                                  actor.LocationId)
                         ?? world.ObjectManager[0x002F0BB3]
                         ?? world.ObjectManager.TrackObject(
                              0x002F0BB3,
                              world.DataService
                                   .GetResourceIDByFormID(
                                       0x002F0BB3),
                              0x002F0BB2);
            if (camera == null)
                return;
            // The Play01 length found here becomes the duration passed to AnimateObject.
            world.ESM.TryGetObjectAnimationDuration(
                camera,
                "Play01",
                out var seconds);
            world.QuestManager.AnimateObject(
                camera,
                "Play01",
                "SyncedAnimProgress",
                0,
                seconds);
            // The camera counts as activated for half a second, and the 0x002F0BBB reference is
            // enabled for a quarter second; these timers are not kept in timers.
            camera.IsActivated = true;
            world.TimerService.CreateTimer(
                0.5,
                _ => camera.IsActivated = false);
            world.CellManager
                 .SetWorldReferenceEnabled(0x002F0BBB, true);
            world.TimerService.CreateTimer(
                0.25,
                _ => world.CellManager
                             .SetWorldReferenceEnabled(
                                 0x002F0BBB,
                                 false));
            // The flash sound goes only to the owner's session, with the camera as its source.
            world.QueueService.Queue(
                actor.Session,
                MessageTransformer.New<PlaySoundMsg>(
                    msg =>
                    {
                        msg.FormID = FormIndexLists.SoundDescriptors
                                           .NPC_CameraFlash;
                        msg.SourceEntityID = camera.EntityId;
                    }));
            Logging.Write(LogLevel.Debug,
                "One of Us: camera flash {0:X8} for player {1:X8}",
                camera.EntityId,
                actor.EntityId);
        }

        /// <summary>
        /// Keyed by stage, each entry holds the objectives to fail and the objectives to display.
        /// Stage 187 fails 140, 145 and 170 and shows nothing, while 270, 290 and 350 show new
        /// objectives without failing any.
        /// </summary>
        internal static readonly IReadOnlyDictionary<
            ushort,
            (short[] Failed, short[] Displayed)> ObjectiveSteps =
            new Dictionary<ushort, (short[], short[])>
            {
                [5] = ([], [5]),
                [20] = ([5], [20]),
                [30] = ([20], [30]),
                [42] = ([30], [42]),
                [47] = ([42], [47]),
                [50] = ([47], [60]),
                [90] = ([60], [90]),
                [115] = ([90], [115, 130]),
                [120] = ([115], [130]),
                [140] = ([130], [140, 145]),
                [160] = ([140, 145], [170]),
                [187] = ([140, 145, 170], []),
                [190] = ([170, 145], [190]),
                [200] = ([190], [210]),
                [240] = ([210], [240]),
                [260] = ([240], [260]),
                [270] = ([], [270]),
                [280] = ([260, 270], []),
                [290] = ([], [290]),
                [300] = ([290], [310]),
                [315] = ([310], []),
                [350] = ([], [350]),
                [360] = ([350], [360]),
                [400] = ([360], []),
            };

        // The nearest drop site to the radar console is chosen.
        private static readonly uint[] DropSites =
        [
            0x00367B1E, 0x00367B1F, 0x0029CC0D, 0x002F0C17,
            0x00367B1D, 0x002F0C19, 0x002F0C1F, 0x00367B2E,
            0x00367B20, 0x00367B2C, 0x003D0E5C, 0x003D0D92,
        ];

        private void OpenVaultDoor()
        {
            // The vault door entity comes from the alias named "VaultDoor".
            ENB_OpenVaultDoor.Open(
                Story.World,
                Story.OwnerActor,
                Story.GetAliasEntityId(
                    Story.AliasNamed("VaultDoor")));
        }

        /// <summary>
        /// Every caller in this class passes true, so the grids always get collision disabled. Each
        /// reference in the alias's location collection gets its own message.
        /// </summary>
        private void RefreshGrids(string aliasName, bool allowed)
        {
            // Send the collision change to the owner's session only.
            var session = Story.OwnerActor?.Session;
            // With no session, no message is sent at all.
            if (session == null)
                return;
            foreach (var grid in Story.LocationCollectionReferences(
                         Story.AliasNamed(aliasName)))
                Story.World.QueueService.Queue(
                    session,
                    MessageTransformer.New<
                        ClientSpecificCollisionChangeMsg>(msg =>
                    {
                        msg.EntityID = grid;
                        msg.DisableCollision = allowed;
                    }));
        }
    }
}
