/*
 * Handles what happens when players activate things in the world. ProcessActivateFromObject first
 * flags any matching quest object as activated. It then runs the object's ActionStrings, each
 * paired by position with an entry of ActionParameters, and sends each action to the quest, world,
 * inventory, dialogue or network-queue services. EvaluateActivateRef answers the client's
 * pre-activation check, and SendActivateOK and TransportToDoor queue result messages.
 * RequestActivateInstancedLoadDoor lets vault raid quests claim an instanced door before a cell is
 * created. DisplayMessageBoxOnClient stores a pending prompt on the actor's uiEvents, and
 * RequestButtonPress later consumes it.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Structs;
using System.Numerics;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.World.Managers;

/// <summary>
/// Keeps no state of its own beyond the three injected services; every change it makes goes through
/// them or through the objects and actors passed in.
/// </summary>
public class ActivateManager
{
    /// <summary>
    /// World access (objects, actors, inventories, timers, dialogue, ESM data) all goes through
    /// this service; the private properties near the end of the class only forward to it.
    /// </summary>
    private readonly WorldStateService world;
    private readonly QuestManager questService;
    private readonly NetworkQueueManager queueService;

    public ActivateManager(WorldStateService world, QuestManager questservice, NetworkQueueManager queueservice)
    {
        this.world = world;
        questService = questservice;
        queueService = queueservice;
    }

    /// <summary>
    /// Returns false only when a StartDialogue action targets an entity that ActorManager cannot
    /// resolve as an actor; that return also skips every later action string. In every other case
    /// it returns true, even if every action was skipped for bad parameters.
    /// </summary>
    public bool ProcessActivateFromObject(TesObject objectRefr, AccountSession requestingSession)
    {
        // Index into ActionParameters kept in step with ActionStrings; it is advanced before the
        // switch, so actions that are skipped still consume their parameter list. ActionParameters
        // must hold at least as many entries as ActionStrings.
        int i = 0;

        // Event quest objects are searched first, and a match there stops the search; the private
        // QuestObjects list is consulted only when no event quest object has this EntityId.
        var eventQuestObject = questService.eventQuestObjects.Where(item => item.questObject == objectRefr.EntityId).FirstOrDefault();

        var questObject = eventQuestObject;
        if (questObject != null)
        {
            // On first activation both flags are set. On a repeat activation an event quest object
            // has IsUpdated cleared, so only its first activation reports a change, while a
            // private quest object (below) keeps IsUpdated true every time.
            if (!questObject.IsActivated)
            {
                questObject.IsActivated = true;
                questObject.IsUpdated = true;
            }
            else
            {
                questObject.IsUpdated = false;
            }

            Logging.Write(LogLevel.Information, "EventQuestObject {0} activated, update flag set ", questObject.questObject.ToString());
        }
        else
        {
            var privateQuestObject = questService.QuestObjects.Where(item => item.questObject == objectRefr.EntityId).FirstOrDefault();
            questObject = privateQuestObject;
            if (questObject != null)
            {
                if (!questObject.IsActivated)
                {
                    questObject.IsActivated = true;
                    questObject.IsUpdated = true;
                }
                else
                {
                    questObject.IsUpdated = true;
                }

                Logging.Write(LogLevel.Information, "PrivateQuestObject {0} activated, update flag set ", questObject.questObject.ToString());
            }
            else
            {
                Logging.Write(LogLevel.Information, "Non quest {0} activated, ", objectRefr.EntityId.ToHex());
            }
        }

        // Looked up once, before any action runs, from the requesting actor's quests by the
        // object's QuestIndex; it may be null, and the quest, RemoveItem and message-box actions
        // check for that.
        var questInstance = requestingSession.ActiveActor.GetQuestInstance(objectRefr.QuestIndex);
        foreach (var scriptString in objectRefr.ActionStrings)
        {
            Logging.Write(LogLevel.Information, "ProcessActivateFromObject requested for {0}, ActionString {1}", objectRefr.EntityId.ToHex(), scriptString);
            var param = objectRefr.ActionParameters[i++];
            switch (scriptString)
            {
                case "ProgressQuestObjective":
                    // A QuestIndex of 0 is treated as "no quest", so objective actions on such
                    // objects do nothing.
                    if (objectRefr.QuestIndex == 0 || questInstance == null)
                    {
                        continue;
                    }

                    // param[0] is the verb (START, HIDE or COMPLETE) and param[1] the objective id
                    // as a decimal short; any other verb falls through to the continue at the end
                    // of this case.
                    if (param[0] == "START")
                    {
                        Logging.Write(LogLevel.Information, "ProgressQuestObjective START requested for {0}, objective {1}", objectRefr.EntityId.ToHex(), param[1]);
                        if (!short.TryParse(param[1], out short obj))
                        {
                            continue;
                        }

                        // Phase defaults to byte.MaxValue and changes only when exactly three
                        // parameters are given; if that third value fails to parse, TryParse
                        // leaves phase at 0 rather than MaxValue.
                        byte phase = byte.MaxValue;
                        if (param.Count == 3)
                            byte.TryParse(param[2], out phase);
                        // Two batched events are sent in order for the same objective and phase:
                        // first a single entry (4, obj, 1), then a two-entry batch with first-list
                        // codes 4 and 1 and third-list codes 1 and 1.
                        questService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(requestingSession.ActiveActor, questInstance.QuestSequence, objectRefr.QuestIndex, new List<short>() { 4 }, new List<short>() { obj }, new List<short>() { 1 }, 0, false, 0u, null, phase);
                        questService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(requestingSession.ActiveActor, questInstance.QuestSequence, objectRefr.QuestIndex, new List<short>() { 4, 1 }, new List<short>() { obj, obj }, new List<short>() { 1, 1 }, 0, false, 0u, null, phase);
                        continue;
                    }
                    else if (param[0] == "HIDE")
                    {
                        Logging.Write(LogLevel.Information, "ProgressQuestObjective HIDE requested for {0}, objective {1}", objectRefr.EntityId.ToHex(), param[1]);
                        // hide objective variant
                        if (short.TryParse(param[1], out short questObjectiveId))
                        {
                            // HIDE sends one entry with codes 2 and 2 and omits the phase
                            // argument, unlike START; an objective id that is not a valid short is
                            // only logged.
                            questService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(requestingSession.ActiveActor, questInstance.QuestSequence, objectRefr.QuestIndex, new List<short>() { 2 }, new List<short>() { questObjectiveId }, new List<short>() { 2 }, 0, false, 0u, null);
                        }
                        else
                        {
                            Logging.Write(LogLevel.Information, "ProgressQuestObjective for object {0} invalid parameter {1}", objectRefr.EntityId.ToHex(), param[1]);
                        }
                        continue;
                    }
                    else if (param[0] == "COMPLETE")
                    {
                        Logging.Write(LogLevel.Information, "ProgressQuestObjective COMPLETE requested for {0}, objective {1}", objectRefr.EntityId.ToHex(), param[1]);
                        // COMPLETE mirrors HIDE but with codes 3 and 3 in the first and third
                        // lists.
                        if (short.TryParse(param[1], out short objectiveId))
                        {
                            // completed objective variant
                            questService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(requestingSession.ActiveActor, questInstance.QuestSequence, objectRefr.QuestIndex, new List<short>() { 3 }, new List<short>() { objectiveId }, new List<short>() { 3 }, 0, false, 0u, null);
                        }
                        else
                        {
                            Logging.Write(LogLevel.Information, "ProgressQuestObjective for object {0} invalid parameter {1}", objectRefr.EntityId.ToHex(), param[1]);
                        }
                        continue;
                    }

                    continue;
                case "ProgressQuestStage":
                    if (objectRefr.QuestIndex == 0 || questInstance == null)
                    {
                        continue;
                    }

                    if (param[0] == "START")
                    {
                        Logging.Write(LogLevel.Information, "ProgressQuestStage START requested for {0}, stage {1}", objectRefr.EntityId.ToHex(), param[1]);
                        // Stage is parsed as a decimal ushort; for START an unparsable stage is
                        // skipped without a log, whereas COMPLETE logs it.
                        if (!ushort.TryParse(param[1], out ushort stg))
                        {
                            continue;
                        }

                        // Both calls set all three branch flags and differ only in the seventh
                        // argument: 8 and then 4 for START, while COMPLETE uses 2 and then 3.
                        questService.InvokeQuest(requestingSession.ActiveActor, questInstance.QuestSequence, objectRefr.QuestIndex, stg, QuestFlags.AffectsBranch3 | QuestFlags.AffectsBranch2 | QuestFlags.AffectsBranch1, 0, 8, 0x0, 0x0, false, false, 0, 0, ushort.MaxValue);
                        questService.InvokeQuest(requestingSession.ActiveActor, questInstance.QuestSequence, objectRefr.QuestIndex, stg, QuestFlags.AffectsBranch3 | QuestFlags.AffectsBranch2 | QuestFlags.AffectsBranch1, 0, 4, 0x0, 0x0, false, false, 0, 0, ushort.MaxValue);
                        continue;
                    }
                    else if (param[0] == "COMPLETE")
                    {
                        Logging.Write(LogLevel.Information, "ProgressQuestObjective COMPLETE requested for {0}, stage {1}", objectRefr.EntityId.ToHex(), param[1]);
                        if (ushort.TryParse(param[1], out ushort questStage))
                        {
                            questService.InvokeQuest(requestingSession.ActiveActor, questInstance.QuestSequence, objectRefr.QuestIndex, questStage, QuestFlags.AffectsBranch3 | QuestFlags.AffectsBranch2 | QuestFlags.AffectsBranch1, 0, 2, 0x0, 0x0, false, false, 0, 0, ushort.MaxValue);
                            questService.InvokeQuest(requestingSession.ActiveActor, questInstance.QuestSequence, objectRefr.QuestIndex, questStage, QuestFlags.AffectsBranch3 | QuestFlags.AffectsBranch2 | QuestFlags.AffectsBranch1, 0, 3, 0x0, 0x0, false, false, 0, 0, ushort.MaxValue);
                        }
                        else
                        {
                            Logging.Write(LogLevel.Information, "ProgressQuestStage for object {0} invalid parameter {1}", objectRefr.EntityId.ToHex(), param[1]);
                        }
                        continue;
                    }

                    continue;

                case "DisplayHUDMsg":
                    // Parsed as hex without a prefix: "1A2B" gives 0x1A2B, but "0x1A2B" fails
                    // because NumberStyles.HexNumber does not accept the 0x prefix, so the action
                    // is skipped.
                    if (!uint.TryParse(param[0], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out uint hudmessageFormId))
                    {
                        continue;
                    }

                    // Shown to every player, not only the one who activated, with the raw id cast
                    // to the MessagesForms enum.
                    world.ShowHUDMessageAll((FormIDRemapper.FormIndexLists.MessagesForms)hudmessageFormId);
                    continue;
                case "QPAnnounce":
                    if (!uint.TryParse(param[0], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out uint announceMessageFormID))
                    {
                        continue;
                    }

                    // Also broadcast through the world service, with the same unprefixed hex
                    // format as DisplayHUDMsg and a second argument of 0.
                    world.ShowQPAnnounce((FormIDRemapper.FormIndexLists.MessagesForms)announceMessageFormID, 0);
                    continue;
                case "ToggleActivate":
                    // Sets the activated object's own CanActivate to an explicit "true"/"false"
                    // value, whereas ToggleActivateByFormID below flips the flag on some other
                    // object.
                    if (bool.TryParse(param[0], out bool toggle))
                    {
                        objectRefr.CanActivate = toggle;
                    }
                    else
                    {
                        Logging.Write(LogLevel.Information, "ToggleActivate for object {0} invalid parameter {1}", objectRefr.EntityId.ToHex(), param[0]);
                    }

                    continue;
                case "ToggleActivateByFormID":
                    // param[0] is expected as "0x" plus hex digits; the first two characters are
                    // dropped without checking, so it must be at least two characters long. If
                    // parsing fails, referenced is 0 and the lookup uses 0.
                    uint.TryParse(param[0].Remove(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out uint referenced);
                    // The ObjectManager indexer yields null for an id it does not track, and that
                    // case is skipped.
                    var formRef = world.ObjectManager[referenced];
                    if (formRef == null)
                    {
                        continue;
                    }

                    formRef.CanActivate = !formRef.CanActivate;
                    Logging.Write(LogLevel.Information, "ToggleActivate for object {0}", param[0]);
                    continue;

                case "MoveActorToMarker":
                    // Both parameters are unprefixed hex: param[0] is the actor id and param[1]
                    // the move target; a missing actor or a bad target produces the log below.
                    Actor actor = null;
                    if (uint.TryParse(param[0], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out uint actorRef))
                    {
                        actor = world.ActorManager.GetActor(actorRef);
                    }

                    if (uint.TryParse(param[1], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out uint moveRef) && actor != null)
                    {
                        actor.AI.SetMoveToTarget(moveRef);
                    }
                    else
                    {
                        Logging.Write(LogLevel.Information, "MoveActorToMarker for actor {0} missing data", param[0]);
                    }

                    continue;
                case "SetActorDialogTopic":
                    Actor targetActor = null;
                    // Reuses the actorRef local introduced in the MoveActorToMarker case; only the
                    // value assigned here is read.
                    if (uint.TryParse(param[0], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out actorRef))
                    {
                        targetActor = world.ActorManager.GetActor(actorRef);
                    }

                    // The topic is stored only when both ids parse and the actor exists; otherwise
                    // nothing is logged.
                    if (uint.TryParse(param[1], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out uint randTopicId) && targetActor != null)
                    {
                        targetActor.RandomDialogTopic = randTopicId;
                        Logging.Write(LogLevel.Information, "SetActorDialogTopic requested for actor {0}, setting topic to ", param[0], param[1]);
                    }

                    continue;
                case "AddItemToInventory":
                    Logging.Write(LogLevel.Information, "AddInventoryItem requested for actor {0}, for item {1} ", requestingSession.ActiveActor.EntityId, param[0]);
                    // Takes an 0x-prefixed form id and adds exactly one item to the requesting
                    // actor, tagged as a quest transfer; a parse failure skips the action.
                    if (uint.TryParse(param[0].Remove(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out uint formId))
                    {
                        world.Inventories.AddItem(requestingSession.ActiveActor.EntityId, formId, 1, -2, false, ItemTransferReason.TRANSFER_QUEST_ITEM);
                    }

                    continue;
                case "RemoveItemFromInventory":
                    Logging.Write(LogLevel.Information, "RemoveItemFromInventory requested for actor {0}, for item {1} ", requestingSession.ActiveActor.EntityId, param[0]);
                    if (uint.TryParse(param[0].Remove(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out uint cntFormId))
                    {
                        // Removes the actor's whole stack of that form, not just one item.
                        // Example: the actor holds 3, so the quest is told 3 and 3 are removed.
                        // The quest is updated before the removal: the regular Quest when set,
                        // otherwise the EventQuest together with the actor.
                        uint quantity = world.Inventories.GetQuantity(requestingSession.ActiveActor.EntityId, cntFormId);
                        if (questInstance != null)
                        {
                            if (questInstance.Quest != null)
                                questInstance.Quest.UpdateItemQuantities(cntFormId, quantity);
                            else
                                questInstance.EventQuest.UpdateItemQuantities(cntFormId, quantity, requestingSession.ActiveActor);
                        }

                        Logging.Write(LogLevel.Information, "RemoveItemFromInventory attempting to remove {2} of item {1} from actor {0}", requestingSession.ActiveActor.EntityId, param[0], quantity);
                        // Quantity is unsigned, so this is the zero case: the quest has still been
                        // told 0, but nothing is removed.
                        if (quantity <= 0)
                        {
                            continue;
                        }

                        world.Inventories.RemoveSome(requestingSession.ActiveActor.EntityId, cntFormId, quantity);
                    }

                    continue;

                case "EnableObject":
                    // param[0..2] are three 0x-prefixed form ids, and a parse failure leaves that
                    // id as 0; param[3] must name a WorldSpaceSignature member, because Enum.Parse
                    // throws on an unknown name.
                    uint.TryParse(param[0].Remove(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out uint enbRFormid);
                    uint.TryParse(param[1].Remove(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out uint enbBFormid);
                    uint.TryParse(param[2].Remove(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out uint enbIFormForm);
                    string targetWorld = param[3];

                    // Spawned in Appalachia at scale 1 with zero vectors in both the rotation and
                    // position slots.
                    world.ObjectManager.CreateAndSpawnObject(enbRFormid, enbBFormid, enbIFormForm, 1f, Vector3.Zero, Vector3.Zero, WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false, 0, false, false, false, 0, Enum.Parse<WorldSpaceSignature>(targetWorld));
                    continue;

                case "Fanfare":
                    uint fanfareperkIndex = 0;
                    // The perk index is unprefixed hex; the fanfare message goes only to the
                    // activating player's session, with IsRicochet off.
                    if (!uint.TryParse(param[0], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out fanfareperkIndex))
                    {
                        continue;
                    }

                    queueService.Queue(requestingSession, MessageTransformer.New<DoPerkFanFareMessage>(msgItem =>
                    {
                        msgItem.PerkId = fanfareperkIndex;
                        msgItem.IsRicochet = false;
                    }));
                    continue;
                case "DisplayMessageBoxOnClient":
                    // Captured by the message lambda below and sent as the four button entries 0
                    // to 3.
                    var buttons = new List<byte>
                    {
                        0,
                        1,
                        2,
                        3
                    };

                    // Four 0x-prefixed values are parsed: message, extra object reference, quest
                    // form and message index; any failure leaves 0 and is still sent. They are
                    // parsed before the quest check, so each parameter must have at least two
                    // characters even when the action is then skipped.
                    uint.TryParse(param[0].Remove(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out uint messageID);
                    uint.TryParse(param[1].Remove(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out uint objrefr);
                    uint.TryParse(param[2].Remove(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out uint questID);
                    uint.TryParse(param[3].Remove(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out uint messageIndex);
                    if (questInstance == null)
                    {
                        continue;
                    }

                    queueService.Queue(requestingSession, MessageTransformer.New<RequestDisplayMessageBoxOnClient>(msgItem =>
                    {
                        // Fetches the quest instance again from the actor inside the lambda
                        // instead of reusing the questInstance captured above.
                        var quest = requestingSession.ActiveActor.GetQuestInstance(objectRefr.QuestIndex);
                        msgItem.QuestFormID = questID;
                        msgItem.QuestInstanceID = quest.QuestSequence;
                        msgItem.MessageFormID = messageID;
                        msgItem.TextTags = new List<uint>() { 0, 1, 2, 3 };
                        msgItem.TextTagCount = 4;
                        msgItem.MessageBoxButtons = buttons;
                        msgItem.MessageBoxCount = 4;
                        msgItem.ReplacementFormCount = 0;
                        // Four identical fixed substitution values, with SubstituteCount and
                        // TextTagCount kept equal to the list lengths.
                        msgItem.SubstituteArgs = new List<uint>() { 5710643, 5710643, 5710643, 5710643 };
                        msgItem.ReplacementFormIDArgs = new();
                        msgItem.SubstituteCount = 4;
                    }));

                    // Replaces any pending prompt on the actor. RequestButtonPress matches later
                    // presses against this MessageIndex; since OnChoice is not set here, the press
                    // goes to the active event quests, which receive both attached object ids.
                    requestingSession.ActiveActor.uiEvents = new ActiveUIEvents() { AttachedObjects = new() { objectRefr.EntityId, objrefr }, Choices = [], MessageIndex = messageIndex };
                    continue;

                case "COC":
                    uint cellid;
                    // Accepts the cell id with or without an 0x prefix, always as hex: "0x1F" and
                    // "1F" both give 31. On a parse failure cellid is 0, and the teleport is still
                    // requested.
                    if (param[0].StartsWith("0x"))
                    {
                        uint.TryParse(param[0].Remove(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out cellid);
                    }
                    else
                    {
                        uint.TryParse(param[0], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out cellid);
                    }

                    world.TeleportCell(requestingSession.ActiveActor, cellid);
                    Logging.Write(LogLevel.Information, "COC actor {0} to {1}", requestingSession.ActiveActor.EntityId.ToHex(), param[0]);
                    continue;

                case "Default2StateActivator":
                    // The object id is 0x-prefixed. param[1] equal to "Opening" sets the synced
                    // state list to {4}; any other value sets {3}. The id must name an object that
                    // ObjectManager tracks.
                    if (!uint.TryParse(param[0].Remove(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out uint door2stateFormId))
                    {
                        continue;
                    }

                    if (param[1] == "Opening")
                    {
                        world.ObjectManager[door2stateFormId].UpdateComponent<ScriptObjectSnapshotComponent>(item => item.CurrentSyncedStates = new() { 4 });
                    }
                    else
                    {
                        world.ObjectManager[door2stateFormId].UpdateComponent<ScriptObjectSnapshotComponent>(item => item.CurrentSyncedStates = new() { 3 });
                    }

                    continue;

                case "OpenRefr":
                    if (!uint.TryParse(param[0].Remove(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out uint refrFormId))
                    {
                        continue;
                    }

                    // The null-conditional call makes an unknown id and an object without a core
                    // REFR component both end up as null, and both are skipped.
                    var refr = world.ObjectManager[refrFormId]?.GetComponent<TESObjectREFRCoreSnapshotComponent>();
                    if (refr == null)
                    {
                        continue;
                    }

                    // Flips the current Open value by writing the opposite through UpdateComponent
                    // rather than changing the component read above.
                    if (!refr.Open)
                    {
                        world.ObjectManager[refrFormId].UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item => item.Open = true);
                    }
                    else
                    {
                        world.ObjectManager[refrFormId].UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item => item.Open = false);
                    }

                    continue;
                case "StartDialogue":
                    // The dialogue link and HasTalkedToPC are set before param[0] is checked, so
                    // they remain even when the action is skipped for a bad instance id.
                    requestingSession.ActiveActor.InDialogueWithActor = objectRefr.EntityId;
                    if (objectRefr is Actor actorDialog)
                    {
                        actorDialog.HasTalkedToPC = true;
                    }

                    var formIds = new List<uint>();
                    // param[0] is a decimal quest instance id, param[1] an 0x-prefixed dialogue
                    // form, and param[2] onward 0x-prefixed topic info ids. Example:
                    // ["12","0x10","0xA","0xB"] gives instanceId 12, formIds [10, 11] and
                    // dialogForm 16.
                    if (!uint.TryParse(param[0], out uint instanceId))
                    {
                        continue;
                    }

                    uint dialogForm = 0;
                    for (int j = 0; j < param.Count; j++)
                    {
                        if (j > 1 && uint.TryParse(param[j].Remove(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out uint topicFormId))
                        {
                            formIds.Add(topicFormId);
                        }
                    }

                    // Three messages are queued in this order to the activating player: start the
                    // dialogue with the topic list, mark the player as in a private scene, then
                    // move the camera to the speaker.
                    queueService.Queue(requestingSession, MessageTransformer.New<DialogueNetworkRM_StartPlayerDialogueActionMessage>(msgItem =>
                    {
                        msgItem.SpeakerFormID = objectRefr.EntityId;
                        msgItem.QuestInstanceID = instanceId;
                        msgItem.PlayerSceneActionTopicInfoIDs = formIds;
                    }));

                    queueService.Queue(requestingSession, MessageTransformer.New<DialogueNetworkRM_SetActorInPrivateSceneDialogueMessage>(msgItem =>
                    {
                        msgItem.TargetActorID = requestingSession.ActiveActor.EntityId;
                        msgItem.InPrivateScene = true;
                    }));

                    queueService.Queue(requestingSession, MessageTransformer.New<DialogueNetworkRM_DialogueCameraMovementMsg>(msgItem => { msgItem.TargetEntityID = objectRefr.EntityId; }));

                    // If param[1] parses, the ESM INFO records whose Infogroup equals it are
                    // collected and a random one is played; if none match, the form id itself is
                    // played as the dialogue.
                    if (uint.TryParse(param[1].Remove(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out dialogForm))
                    {
                        var actualDialog = world.DataService.Query<INFO>(item => item.Infogroup == dialogForm).ToList();
                        if (actualDialog.Count != 0)
                        {
                            var actualDialogItem = MersenneRandom.Random(0, actualDialog.Count);
                            var result = actualDialog[actualDialogItem];
                            world.DialogueManager.PlayDialog(result.FormID, objectRefr.EntityId, requestingSession.ActiveActor, requestingSession.ActiveActor.EntityId);
                        }
                        else
                        {
                            world.DialogueManager.PlayDialog(dialogForm, objectRefr.EntityId, requestingSession.ActiveActor, requestingSession.ActiveActor.EntityId);
                        }
                    }

                    var dialogActor = world.ActorManager.GetActor(objectRefr.EntityId);
                    if (dialogActor == null)
                    {
                        // Abandons all remaining action strings and makes the method return false;
                        // the dialogue messages already queued are not withdrawn.
                        return false;
                    }

                    // Pauses the speaker's AI, turns it toward the player and sets its look-at
                    // state to the player's current position, stamped with the world's current
                    // timestamp.
                    dialogActor.AI.SetPaused(true);
                    dialogActor.SetRotation(dialogActor.Position.LookAt(requestingSession.ActiveActor.Position), false);
                    dialogActor.UpdateComponent<RemoteServerActorBehaviorComponent>(item =>
                    {
                        item.BehaviorComponent.RelativeLookAtPos = requestingSession.ActiveActor.Position;
                        item.BehaviorComponent.LookAtTarget = true;
                        item.BehaviorComponent.LookatEnabled = true;
                        item.BehaviorComponent.LookingAction_EntityId = requestingSession.ActiveActor.EntityId;
                        item.BehaviorComponent.LookingAction_ActionTimeStamp = world.Timestamp;
                    });
                    continue;

                case "SuperSecretBoom":
                    // Plays music type 0x5A and two dialogues for every client, then spawns an
                    // activator at the player's rotation and position and activates it as if the
                    // player had requested it.
                    world.QueueAll(MessageTransformer.New<AddMusicTypeOnClient>(item => item.MusicType = 0x5A));
                    world.DialogueManager.PlayDialogAll(2611930, requestingSession.ActiveActor);
                    world.DialogueManager.PlayDialogAll(4702921, requestingSession.ActiveActor);
                    var getNuke = world.ObjectManager.CreateAndSpawnObject(655302, 0, 631323, 1f, requestingSession.ActiveActor.Rotation, requestingSession.ActiveActor.Position, WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false, 0, false, false, false, 0, WorldSpaceSignature.ACTI);
                    getNuke.CanActivate = true;
                    world.StateActivators.ActivateRef(requestingSession, new RequestActivateRefMsg() { targetObjectEID = getNuke.EntityId }, 0);

                    // On a timer of 10, the first spawned object is disabled with a fade, a second
                    // activator is spawned and activated at the player's position, and the weather
                    // is changed there. Positions are read when the timer fires, so they follow
                    // where the player is at that moment, not at activation.
                    world.TimerService.CreateTimer(10, _ => {
                        var nukeHoler = world.PoolService.GetFreeID(PoolTypes.ENTITY);
                        // Tracks an extra object under a freshly pooled entity id at the player's
                        // position.
                        world.ObjectManager.TrackObject(nukeHoler, 631332, 631332, true, Vector3.Zero, requestingSession.ActiveActor.Position, WorldStateService.Appalachia, WorldSpaceSignature.CELL, 1.0f, false, false, 0, true);
                        getNuke.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item => { item.DisableFade = true; item.Disabled = true; });
                        var boom = world.ObjectManager.CreateAndSpawnObject(655467, 0, 655456, 1f, requestingSession.ActiveActor.Rotation, requestingSession.ActiveActor.Position, WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false, 0, false, false, false, 0, WorldSpaceSignature.ACTI);
                        boom.CanActivate = true;
                        world.StateActivators.ActivateRef(requestingSession, new RequestActivateRefMsg() { targetObjectEID = boom.EntityId }, 0);
                        world.WeatherManager.SetWeather(38, WeatherTypes.NewWeatherPostNukeBlast, true, requestingSession.ActiveActor.Position.X, requestingSession.ActiveActor.Position.Y, 4096u);

                        MessageTransformer.New<PlayDistantSoundMsg>(item =>
                        {
                            item.FormID = FormIDRemapper.FormIndexLists.SoundDescriptors.NukeImpactSound;
                            item.SoundPosition = new Vector2(requestingSession.ActiveActor.Position.X, requestingSession.ActiveActor.Position.Y);
                            item.MessageFlag = 74;
                        });

                        // The circle uses only X and Y, so height is ignored. With radius 4096 and
                        // the player at (1000, 2000), anything whose 2D position falls within 4096
                        // units of that point counts as inside.
                        var nukeCircle = new Circle(new(requestingSession.ActiveActor.Position.X, requestingSession.ActiveActor.Position.Y), 4096);
                        // Two timer units after the blast, every peer and actor inside the circle
                        // is killed and given five instant effects, and destructible objects
                        // within 4096 units of the player's position at that time are destroyed.
                        world.TimerService.CreateTimer(2, _ =>
                        {
                            foreach (var peer in world.ActorManager.GetPeers())
                            {
                                if (nukeCircle.PointWithinCircle(peer.ActiveActor.Position.ToVector2()))
                                {
                                    peer.ActiveActor.SetDead("Death by nuke");
                                    // Player peers receive the effects with their own actor as the
                                    // source, while the actor loop below passes a null source and
                                    // explicit extra arguments.
                                    world.AddInstantEffect(peer.ActiveActor, peer.ActiveActor.EntityId, 5308680); // NukeNearby
                                    world.AddInstantEffect(peer.ActiveActor, peer.ActiveActor.EntityId, 655435); // Nuke
                                    world.AddInstantEffect(peer.ActiveActor, peer.ActiveActor.EntityId, 4748543); // NukeRadiation
                                    world.AddInstantEffect(peer.ActiveActor, peer.ActiveActor.EntityId, 653865); // NukeDeath
                                    world.AddInstantEffect(peer.ActiveActor, peer.ActiveActor.EntityId, 4428151); // NukeBlast
                                }
                            }

                            foreach (var actor in world.ActorManager.GetActors())
                            {
                                if (nukeCircle.PointWithinCircle(actor.Position.ToVector2()))
                                {
                                    actor.SetDead("Death by nuke");
                                    world.AddInstantEffect(null, actor.EntityId, 5308680, uint.MaxValue, CastingSource.Instant, 0f, 0, null, actor.EntityId);
                                    world.AddInstantEffect(null, actor.EntityId, 655435, uint.MaxValue, CastingSource.Instant, 0f, 0, null, actor.EntityId);
                                    world.AddInstantEffect(null, actor.EntityId, 4748543, uint.MaxValue, CastingSource.Instant, 0f, 0, null, actor.EntityId);
                                    world.AddInstantEffect(null, actor.EntityId, 653865, uint.MaxValue, CastingSource.Instant, 0f, 0, null, actor.EntityId);
                                    world.AddInstantEffect(null, actor.EntityId, 4428151, uint.MaxValue, CastingSource.Instant, 0f, 0, null, actor.EntityId);
                                }
                            }

                            //destroy objects
                            world.ObjectManager.DestroyDestructiblesInCircle(requestingSession.ActiveActor.Position, WorldStateService.Appalachia, 4096, requestingSession.ActiveActor.EntityId);
                        }, false, false, false);
                    });
                    continue;
            }
        }

        return true;
    }

    /// <summary>
    /// Acts only on a pending prompt whose MessageIndex matches the press; presses with no prompt,
    /// a different index or no active actor are ignored.
    /// </summary>
    public void RequestButtonPress(AccountSession session, RequestButtonPressOnServer msg)
    {
        Logging.Write(LogLevel.Information, "UI Button pressed: {0}, MessageIndex {1}", msg.uiButtonPressed, msg.MessageIndex.ToString());

        // A null active actor makes item null, so the check below returns early.
        var target = session.ActiveActor;
        var item = target?.uiEvents;
        if ((item == null) || (item.MessageIndex != msg.MessageIndex))
        {
            return;
        }

        // The prompt is cleared before OnChoice runs, so the callback can install a new prompt
        // without it being wiped.
        if (item.OnChoice != null)
        {
            target.uiEvents = null;
            item.OnChoice(target, msg.uiButtonPressed);
        }
        else
        {
            // Snapshots the active event quests with ToArray so that handlers can start or end
            // quests while the loop runs; each quest receives the press.
            foreach (var quest in questService.ActiveEventQuests.Values.ToArray())
            {
                quest.CustomButtonPressEventHandler(item, msg);
            }

            // Cleared only if no handler replaced the prompt, so a follow-up message box set by a
            // quest survives.
            if (target.uiEvents == item)
            {
                target.uiEvents = null;
            }
        }
    }

    /// <summary>
    /// Does nothing each tick; all work here is event-driven from the request handlers.
    /// </summary>
    public void Tick(float deltaTime)
    {
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Shorthands that forward to the world service or the injected queue, so they always reflect
    /// the world's current managers.
    /// </summary>
    ESMDataService DataService => world.DataService;
    NetworkQueueManager QueueService => queueService;
    ObjectManager ObjectManager => world.ObjectManager;
    ActorManager ActorManager => world.ActorManager;
    CellManager CellManager => world.CellManager;
    InventorySystem Inventories => world.Inventories;
    ESMService ESM => world.ESM;
    /// <summary>
    /// The door EID is first mapped through the cell manager's instanced-form table. Each active
    /// VaultRaidController may claim the entrance, and the first one that does ends the request.
    /// Otherwise an instanced cell is created by door and the original EID is activated.
    /// </summary>
    public void RequestActivateInstancedLoadDoor(AccountSession session, RequestActivateInstancedLoadDoorMsg msg)
    {
        Logging.Write(LogLevel.Information, " RequestActivateInstancedLoadDoor request for {0}", msg.targetObjectEID);

        //real formid pointing to instanced door
        var instamcedDoorEID = CellManager.TryResolveInstancedForm(msg.targetObjectEID, out var dgmDoorID) ? dgmDoorID : msg.targetObjectEID;

        //give priority to the quest objects
        foreach (var quest in world.QuestManager.ActiveEventQuests.Values)
        {
            // The handler gets both the resolved door id and the client's original EID.
            if (quest is VaultRaidController vr && vr.TryHandleEntranceDoor(session.ActiveActor, instamcedDoorEID, msg.targetObjectEID))
            {
                return; //quest modified so we are done
            }
        }

        CellManager.CreateInstancedCellInLocationByDoor(session, msg);
        world.StateActivators.ActivateRef(session, new RequestActivateRefMsg { targetObjectEID = msg.targetObjectEID });
    }

    /// <summary>
    /// Queues two results to the actor's session in a fixed order: the evaluation result first,
    /// then the activation request result, each with its own ActivationResult.
    /// </summary>
    public void SendActivateOK(uint targetObjectEID, Actor actor, ActivationResult evalResult, ActivationResult requestResult)
    {
        QueueService.Queue(actor.Session, MessageTransformer.New<EvaluatePlayerActivationResultMsg>(item =>
        {
            item.TargetObjectEID = targetObjectEID;
            item.ActivationResult = evalResult;
        }));

        QueueService.Queue(actor.Session, MessageTransformer.New<RequestActivateRefResultMsg>(item =>
        {
            item.TargetObjectEID = targetObjectEID;
            item.ActivationResult = requestResult;
        }));
    }

    /// <summary>
    /// Tells the activating player's client to teleport through an external door.
    /// </summary>
    public void TransportToDoor(Actor actor, uint formId)
    {
        QueueService.Queue(actor.Session, MessageTransformer.New<TransportingActivateClientTeleportDoorMsg>(item =>
        {
            item.DoorEntityId = formId;
        }));
    }

    /// <summary>
    /// Checks run in this order: another player as target, a spawned object that cannot be
    /// activated, and then the ESM record or spawned object type. Every path ends with exactly one
    /// EvaluatePlayerActivationResultMsg; only a non-activatable object or a peer player who is not
    /// bleeding out gets a result other than Success.
    /// </summary>
    public void EvaluateActivateRef(AccountSession session, EvaluatePlayerActivationMsg msg)
    {
        var requesting = session.ActiveActor;
        // The target counts as a peer player when it is not the requester, resolves to an actor
        // and is not AI; the result then depends only on whether that player is bleeding out.
        if (msg.TargetObjectEID != requesting.EntityId && ActorManager.TryGetActor(msg.TargetObjectEID, out var peerTarget) && !peerTarget.IsAI)
        {
            var downed = peerTarget.IsBleedingOut;
            Logging.Write(LogLevel.Information, "EvaluateActivateRef: peer player target {0} -> {1}",
                msg.TargetObjectEID.ToHex(), downed ? "Success (bleeding out, offer revive)" : "FailureUnknown (client shows trade/team menu)");
            QueueService.Queue(session, MessageTransformer.New<EvaluatePlayerActivationResultMsg>(r =>
            {
                r.TargetObjectEID = msg.TargetObjectEID;
                r.ActivationResult = downed ? ActivationResult.Success : ActivationResult.FailureUnknown;
            }));
            return;
        }
        // Spawned objects are checked first, and one with CanActivate false is refused before any
        // ESM lookup.
        var referencedId = ObjectManager[msg.TargetObjectEID];
        if (referencedId != null)
        {
            Logging.Write(LogLevel.Information, "Found {0} in spawnedObjects", msg.TargetObjectEID.ToHex());
            if (!referencedId.CanActivate)
            {
                QueueService.Queue(session, new EvaluatePlayerActivationResultMsg()
                {
                    TargetObjectEID = msg.TargetObjectEID,
                    ActivationResult = ActivationResult.FailureNotActivateParent
                });
                return;
            }
        }

        var referencedmodel = DataService.QueryByFormID(msg.TargetObjectEID);

        Logging.Write(LogLevel.Information, "EvaluateActivateRef received for actor {0}, object {1}", requesting.EntityId.ToHex(), msg.TargetObjectEID.ToHex());
        // The ESM record's signature takes precedence over the spawned object's FormType.
        var resolvedType = referencedmodel?.signature
            ?? referencedId?.FormType
            ?? WorldSpaceSignature.CELL;
        // Ids known neither to ESM nor to ObjectManager are answered with Success and a warning
        // rather than refused.
        if (referencedmodel == null && referencedId == null)
        {
            QueueService.Queue(session, MessageTransformer.New<EvaluatePlayerActivationResultMsg>(item =>
            {
                item.TargetObjectEID = msg.TargetObjectEID;
                item.ActivationResult = ActivationResult.Success;
            }));
            Logging.Write(LogLevel.Warning, "Item {0} not found in ESM or spawned objects for eval activate, sending success.", msg.TargetObjectEID.ToHex());
            return;
        }
        switch (resolvedType)
        {
            case WorldSpaceSignature.ACTI:
                QueueService.Queue(session, MessageTransformer.New<EvaluatePlayerActivationResultMsg>(item =>
                {
                    item.TargetObjectEID = msg.TargetObjectEID;
                    item.ActivationResult = ActivationResult.Success;
                }));
                Logging.Write(LogLevel.Information, "EvaluateActivateRef received for object {0} ACTI", referencedmodel != null ? ObjectToString.ToString(referencedmodel) : msg.TargetObjectEID.ToHex());
                break;
            case WorldSpaceSignature.REFR:
                // For REFR targets a lockpicking crime-check message (menu not hidden, trespass
                // alarm on) is queued before the Success result.
                QueueService.Queue(session, MessageTransformer.New<LockpickingCrimeCheckedMsg>(item =>
                {
                    item.bHideMenu = false;
                    item.bTrespassAlarm = true;
                }));
                QueueService.Queue(session, MessageTransformer.New<EvaluatePlayerActivationResultMsg>(item =>
                {
                    item.TargetObjectEID = msg.TargetObjectEID;
                    item.ActivationResult = ActivationResult.Success;
                }));
                break;
            default:
                // Every other type is also answered with Success, logged as a warning with the
                // record's text when the ESM record exists.
                QueueService.Queue(session, MessageTransformer.New<EvaluatePlayerActivationResultMsg>(item =>
                {
                    item.TargetObjectEID = msg.TargetObjectEID;
                    item.ActivationResult = ActivationResult.Success;
                }));
                Logging.Write(LogLevel.Warning, "Sending Eval Activate Response: {0}", referencedmodel != null ? ObjectToString.ToString(referencedmodel) : msg.TargetObjectEID.ToHex());
                break;
        }
    }
}
