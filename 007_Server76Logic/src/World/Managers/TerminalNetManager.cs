/*
 * Serves the terminal network traffic: it decides which body text and menu items a player sees on
 * a terminal, runs the side effects of a chosen menu item, hands over preloaded holotapes,
 * supplies text-token data, and runs the hacking minigame. Each request handler finds the terminal
 * reference the actor occupies and the base TERM record from the wire index. It checks conditions
 * through the story manager and sends script events either to the placed reference or to a shared
 * script host for the base. Replies go onto the session's queue, and the menu-selection and eval
 * paths catch exceptions so the reply still goes out. Hacking games and lockouts share one lock.
 * Script hosts, submenu trees, token providers and keypad codes are cached lazily in concurrent
 * dictionaries.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Models.DBModels;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.EventQuestsContainer;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus.Source;
using Server76.Logic.Quest.Base;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Babylon;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Device;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using PackedResult = Server76.Logic.Data.Snapshots.Messages.TerminalNetServerEvalResultsMessage.PackedResult;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.World.Managers
{
    /// <summary>
    /// Backs all the <c>TerminalNet*</c> traffic: the menu-item / eval request round-trips, the
    /// terminal close notification that takes the player off a terminal, and the
    /// hacking-game lock system (server-generated word puzzle + bonus actions + a per-terminal
    /// lockout once the guesses run out).
    /// </summary>
    public class TerminalNetManager
    {
        /// <summary>
        /// The shared world state: object manager, data records, story tellers, quests, inventories
        /// and the outgoing message queue are all reached through it.
        /// </summary>
        readonly WorldStateService world;

        /// <summary>
        /// LinkTerminalDoor - when set, selecting a terminal menu item opens the linked door.
        /// We resolve the linked door ref and open it for everyone.
        /// </summary>
        private const uint LinkTerminalDoorKeyword = 0x000FE749;

        /// <summary>V94 vault-gear door access terminal.</summary>
        static readonly HashSet<uint> VaultGearDoorTerminals = new() { 0x002FB273 };
        /// <summary>
        /// Alias ids on the V94 instance quest whose filled references are the gear doors;
        /// HandleVaultGearDoorTerminal sets the synced state of each one.
        /// </summary>
        static readonly uint[] V94GearDoorAliases = [47, 48];
        /// <summary>
        /// Actor value that HandleVaultGearDoorTerminal sets to 1 on the player after the door
        /// aliases are processed.
        /// </summary>
        const uint V94GearDoorIsOpenAvif = 0x0040303A;

        public TerminalNetManager(WorldStateService worldState)
        {
            Logging.Write(LogLevel.Info, "TerminalNetManager initializing... ");
            world = worldState;
        }

        /// <summary>
        /// Guards hackingGames and hackingLockouts. Every read and write of either happens inside a
        /// lock on this object, because plain Dictionary is not thread-safe.
        /// </summary>
        readonly object hackingSync = new();

        /// <summary>Active hacking minigame per account-session (one at a time - the client is modal).</summary>
        readonly Dictionary<AccountSession, (uint characterId, uint terminalRefId, TerminalHackingGame game)> hackingGames = new();

        /// <summary>
        /// Failed-lockout expirations - one lockout per (character, terminal), surviving the game object
        /// (which the client closes / discards on exit).
        /// </summary>
        readonly Dictionary<(uint characterId, uint terminalRefId), long> hackingLockouts = new();

        /// <summary>
        /// Keypad code per keypad id. SetGeneratedKeypadCode stores it, and
        /// TryGetGeneratedKeypadCode looks it up by entity id and then by authored form id.
        /// </summary>
        readonly ConcurrentDictionary<uint, uint> generatedKeypadCodes = new();
        /// <summary>
        /// One server-pool object per terminal base form. It runs that base's scripts whenever the
        /// placed reference does not carry them itself.
        /// </summary>
        readonly ConcurrentDictionary<uint, TesObject> termScriptHosts = new();
        /// <summary>
        /// Keyed by terminal reference entity id: the script hosts that reported token values for
        /// that reference in AttachTokenDataIfProvided.
        /// </summary>
        readonly ConcurrentDictionary<uint, TesObject[]> tokenProviders = new();
        /// <summary>
        /// Starts at 1 and is incremented by each RefreshTokenData call. The current value is
        /// stamped into the text-display extra data and returned from TryGetTextReplacement.
        /// </summary>
        uint tokenSequence = 1;
        /// <summary>
        /// Cache from a root TERM base to the forms of its submenu tree that take part in token
        /// lookup, built once per root by TerminalTree.
        /// </summary>
        readonly ConcurrentDictionary<uint, uint[]> terminalTrees = new();

        // -- per-tick maintenance -----------------------------------------------------------------
        public void Tick(float deltaSeconds)
        {
            // Lockout ends are Environment.TickCount64 milliseconds, and an entry is dropped once
            // the end is reached. For example, an end of 120000 is removed on a tick at 120000.
            // The keys are copied with ToList before removal because changing a Dictionary while
            // enumerating it throws.
            lock (hackingSync)
            {
                foreach (var key in hackingLockouts.Where(entry => entry.Value <= Environment.TickCount64).Select(entry => entry.Key).ToList())
                    hackingLockouts.Remove(key);
                // A game whose session no longer plays the character that started it (logged out or switched) can't be finished.
                foreach (var key in hackingGames.Where(entry => entry.Key.ActiveActor?.EntityId != entry.Value.characterId).Select(entry => entry.Key).ToList())
                    hackingGames.Remove(key);
            }
        }

        /// <summary>
        /// Lazily creates the shared host for a terminal base. GetOrAdd stores a single host per
        /// id, and the host's ReferenceFormID is the base id itself.
        /// </summary>
        TesObject GetTermScriptHost(uint terminalBaseId) => termScriptHosts.GetOrAdd(terminalBaseId, id =>
        {
            var host = new TesObject(id, uint.MaxValue, PoolTypes.SERVER, new List<ComponentType>()) { ReferenceFormID = id };
            // The virtual machine is initialised before the host is returned, so callers can reach
            // VirtualMachine straight away.
            host.InitVirtualMachine();
            return host;
        });

        /// <summary>
        /// Runs a menu item's script event. The remote OnMenuItemRun event is raised for every
        /// nonzero base; the local VM dispatch follows only if the chosen host has scripts.
        /// </summary>
        void DispatchMenuItemRun(AccountSession session, uint terminalRefId, uint terminalBaseId, uint menuItemId)
        {
            if (terminalBaseId == 0)
                return;
            TesObject terminalObject = terminalRefId != 0 ? world.ObjectManager[terminalRefId] : null;
            PapyrusRemoteEvents.Raise(terminalBaseId, terminalBaseId, "OnMenuItemRun", (int)menuItemId, terminalObject, session?.ActiveActor);
            // Finds the base form of the placed reference. It reads the REFR record by
            // originalFormID when that is a real authored id (not 0 or uint.MaxValue), otherwise
            // by entity id, and falls back to ReferenceFormID when no record exists.
            var authored = terminalObject == null ? 0u : (world.DataService.Get<REFR>(terminalObject.originalFormID is > 0 and not uint.MaxValue ? terminalObject.originalFormID : terminalObject.EntityId)?.Reference ?? terminalObject.ReferenceFormID);
            // The reference's own VM is used only when the reference is a placement of this exact
            // base and has scripts. A submenu base, or an unscripted reference, goes to the shared
            // host for the base.
            var host = authored == terminalBaseId && terminalObject?.VirtualMachine?.HasScripts == true ? terminalObject : GetTermScriptHost(terminalBaseId);
            // Without scripts, the remote event raised above is the only effect.
            if (host.VirtualMachine is not { HasScripts: true })
                return;
            Logging.Write(LogLevel.Info, "Terminal OnMenuItemRun: TERM 0x{0:X8} item {1} (ref {2})", terminalBaseId, menuItemId, terminalRefId.ToHex());
            host.VirtualMachine.DispatchMenuItemRun(session, terminalObject, menuItemId, terminalBaseId);
        }

        /// <summary>
        /// Uses the same host choice as DispatchMenuItemRun, but only guards against a null VM,
        /// with no HasScripts check.
        /// </summary>
        void DispatchTerminalEnter(AccountSession session, uint terminalRefId, uint terminalBaseId)
        {
            if (terminalBaseId == 0) return;
            var terminalObject = terminalRefId != 0 ? world.ObjectManager[terminalRefId] : null;
            var authored = terminalObject == null ? 0u : (world.DataService.Get<REFR>(terminalObject.originalFormID is > 0 and not uint.MaxValue ? terminalObject.originalFormID : terminalObject.EntityId)?.Reference ?? terminalObject.ReferenceFormID);
            var host = authored == terminalBaseId && terminalObject?.VirtualMachine?.HasScripts == true ? terminalObject : GetTermScriptHost(terminalBaseId);
            host.VirtualMachine?.DispatchTerminalEnter(session, terminalObject, terminalBaseId);
        }

        /// <summary>
        /// Breadth-first walk over submenu links. The root is kept whenever its record exists;
        /// other forms are kept only if they carry scripts. For example, root A has submenus B
        /// (scripted) and C (unscripted), and C links to scripted D; the walk yields [A, B, D]. The
        /// walk stops once 2048 forms have been kept.
        /// </summary>
        uint[] TerminalTree(uint rootBaseId) => terminalTrees.GetOrAdd(rootBaseId, root =>
        {
            var tree = new List<uint>();
            var seen = new HashSet<uint>();
            var pending = new Queue<uint>();
            pending.Enqueue(root);
            while (pending.Count > 0 && tree.Count < 2048)
            {
                uint current = pending.Dequeue();
                // Zero links and forms already visited are skipped, which also stops submenu
                // cycles from looping forever.
                if (current == 0 || !seen.Add(current))
                    continue;
                var record = world.DataService.Get<TERM>(current);
                // A submenu id with no TERM record is dropped, and the walk does not follow links
                // through it.
                if (record == null)
                    continue;
                if (current == root || record.Virtualmachineadapter?.Scripts?.Count > 0)
                    tree.Add(current);
                foreach (var item in record.Menuitems ?? [])
                    if (item.Submenu != 0)
                        pending.Enqueue(item.Submenu);
            }
            return tree.ToArray();
        });

        /// <summary>
        /// Walks the terminal and its submenus, keeps every script host that provides token values for
        /// this terminal reference, and attaches the text-display extra data so the client asks for them.
        /// Terminals with no provider keep the client's raw-template fallback.
        /// </summary>
        public void AttachTokenDataIfProvided(TesObject terminalRef, uint terminalBaseId)
        {
            // Probes every form in the tree with empty lists. The result only says whether a host
            // provides tokens, and the lists are thrown away.
            if (terminalRef == null || terminalBaseId == 0) return;
            var providers = new List<TesObject>();
            foreach (var form in TerminalTree(terminalBaseId))
            {
                var target = GetTermScriptHost(form);
                if (target.VirtualMachine?.TryGetTerminalTokens(terminalRef, [], []) == true)
                    providers.Add(target);
            }
            // With no providers, nothing is stored or attached, so any earlier provider entry for
            // this reference stays as it was.
            if (providers.Count == 0) return;
            // Replaces any earlier provider set for this reference before the extra data is
            // stamped.
            tokenProviders[terminalRef.EntityId] = providers.ToArray();
            AttachTextDisplayExtra(terminalRef.EntityId);
        }

        /// <summary>
        /// Every provider writes into the same lists. Because |= does not short-circuit, each
        /// provider is asked even after one has succeeded. On false, all outputs stay null or 0.
        /// </summary>
        public bool TryGetTextReplacement(uint entityId, out List<Tuple<uint, uint>> textForms, out List<Tuple<uint, uint>> textValues, out uint sequence)
        {
            textForms = null; textValues = null; sequence = 0;
            if (!tokenProviders.TryGetValue(entityId, out var targets))
                return false;
            var forms = new List<Tuple<uint, uint>>();
            var values = new List<Tuple<uint, uint>>();
            var terminal = world.ObjectManager[entityId];
            bool any = false;
            foreach (var target in targets)
                any |= target.VirtualMachine?.TryGetTerminalTokens(terminal, forms, values) ?? false;
            if (!any) return false;
            // The sequence returned is the current counter, the same value AttachTextDisplayExtra
            // stamps unless a refresh has run since.
            textForms = forms; textValues = values; sequence = tokenSequence;
            return true;
        }

        /// <summary>
        /// Increments the counter once and then re-stamps every terminal that has providers, so
        /// they all share the new sequence number.
        /// </summary>
        public void RefreshTokenData()
        {
            tokenSequence++;
            foreach (var entityId in tokenProviders.Keys)
                AttachTextDisplayExtra(entityId);
        }

        /// <summary>
        /// Refreshes the token payload for one terminal that already has providers, under a new
        /// sequence number.
        /// </summary>
        public void RefreshTokenData(uint entityId)
        {
            // A zero id or a terminal without providers leaves the counter unchanged.
            if (entityId == 0 || !tokenProviders.ContainsKey(entityId)) return;
            tokenSequence++;
            AttachTextDisplayExtra(entityId);
        }

        /// <summary>
        /// Enables the extra-data component if it is missing, then adds a text-display entry that
        /// carries the current tokenSequence. A terminal no longer present in the object manager is
        /// skipped.
        /// </summary>
        void AttachTextDisplayExtra(uint entityId)
        {
            var terminal = world.ObjectManager[entityId];
            if (terminal == null) return;
            if (terminal.GetComponent<ExtraDataCoreSnapshotComponent>() == null)
                terminal.EnableComponent<ExtraDataCoreSnapshotComponent>();
            terminal.UpdateComponent<ExtraDataCoreSnapshotComponent>(item => item.AddExtraData(new ExtraDataTextDisplayData { ExtraDataType = Server76.Logic.Data.Snapshots.Structs.ExtraData.TextDisplayData, StreamingDataSequenceNumber = tokenSequence, EntityID = entityId, ServerHandle = uint.MaxValue }));
        }

        /// <summary>
        /// Builds the event data for the story manager's condition check. The resolvers are
        /// closures, so their lookups run only when CheckConditions invokes them.
        /// </summary>
        bool ConditionsPass(Actor actor, uint terminalRefId, uint owningQuestFormId, List<CTDA.ConditionsStruct> conditions, uint terminalBaseId = 0)
        {
            var terminalObject = terminalRefId != 0 ? world.ObjectManager.TryGet(terminalRefId) : null;
            // Conditions are matched against the authored reference id when the live object has
            // one, otherwise against the runtime id.
            uint authoredRef = terminalObject?.originalFormID is > 0 and not uint.MaxValue ? terminalObject.originalFormID : terminalRefId;
            return world.StoryManager.CheckConditions(conditions, new StoryManagerEventData
            {
                actor = actor,
                subjectRefId = authoredRef,
                subjectIsAliasRef = aliasId => TerminalFillsAlias(actor, owningQuestFormId, terminalRefId, authoredRef, aliasId),
                scriptVariableResolver = (script, variable) => world.DangerRoom.ResolveScriptVariable(terminalRefId, script, variable),
                subjectActorValueResolver = actorValue => terminalObject?.VirtualMachine?.TerminalActorValue(terminalObject, actorValue) ?? (terminalBaseId == 0 ? null : GetTermScriptHost(terminalBaseId).VirtualMachine?.TerminalActorValue(terminalObject, actorValue)),
                questStageResolver = questFormId => ResolvePlayerQuestStage(actor, questFormId),
                questStageDoneResolver = stage => actor != null && stage <= ushort.MaxValue &&
                    world.StoryTellers.TryResolveQuest(owningQuestFormId, out var q) &&
                    world.StoryTellers.Get(actor.EntityId, q)?.HasStage((ushort)stage) == true,
                owningQuestFormId = owningQuestFormId
            });
        }

        /// <summary>
        /// Returns null (undecided) when there is no actor, quest or reference, or when the
        /// player's instance of the quest is missing or inactive. Otherwise it returns whether the
        /// alias is filled by this terminal, by entity id, authored id, or the alias's reference
        /// form.
        /// </summary>
        bool? TerminalFillsAlias(Actor actor, uint questFormId, uint terminalRefId, uint authoredRef, uint aliasId)
        {
            if (actor == null || questFormId == 0 || terminalRefId == 0 || !world.StoryTellers.TryResolveQuest(questFormId, out var q))
                return null;
            var storyTeller = world.StoryTellers.Get(actor.EntityId, q);
            if (storyTeller?.Active != true)
                return null;
            var filler = storyTeller.GetAliasEntityId(aliasId);
            // An unfilled alias (0 or uint.MaxValue) is filled once from the quest plan before the
            // comparison. If that fails, the filler becomes 0 and the method returns false.
            if (filler is 0 or uint.MaxValue)
                filler = storyTeller.TryFillAliasFromPlan(aliasId) ? storyTeller.GetAliasEntityId(aliasId) : 0;
            return filler != 0 && (filler == terminalRefId || filler == authoredRef || storyTeller.AliasReferenceFormId(aliasId) == authoredRef);
        }


        /// <summary>
        /// Prefers the stage from the player's story teller for the quest, then the actor's stored
        /// quest instance, and returns null if neither exists.
        /// </summary>
        int? ResolvePlayerQuestStage(Actor actor, uint questFormId)
        {
            if (actor == null || questFormId == 0)
                return null;
            if (!world.StoryTellers.TryResolveQuest(questFormId, out var question))
                return null;
            var storyTeller = world.StoryTellers.Get(actor.EntityId, question);
            if (storyTeller != null)
                return storyTeller.CurrentStage;
            return actor.QuestInstances != null && actor.QuestInstances.TryGetValue(question, out var instance) ? (int)instance.CurrentStage : null;
        }

        /// <summary>
        /// Returns the index of the first body text whose conditions pass. For example, if entries
        /// 0 and 1 fail and entry 2 passes, the result is 2. The index sits in the low four bits of
        /// the packed eval result.
        /// </summary>
        uint SelectBodyText(Actor actor, uint terminalRefId, uint owningQuestFormId, List<TERM.BodytextStruct> bodyText, uint terminalBaseId = 0)
        {
            for (int i = 0; i < bodyText.Count; i++)
                if (ConditionsPass(actor, terminalRefId, owningQuestFormId, bodyText[i].Conditions, terminalBaseId)) return (uint)i;
            // 0x0F is the all-ones value of those four bits, and the menu flags start at bit 4.
            return 0x0F; // no body text matched
        }

        /// <summary>Player closed the terminal - drop any hacking game and take them off the terminal.</summary>
        public void CloseTerminal(AccountSession session, TerminalNetNotifyTerminalCloseMessage msg)
        {
            // Only the game is dropped. A lockout is keyed by character and terminal and stays in
            // force after the terminal is closed.
            if (session != null)
                lock (hackingSync) { hackingGames.Remove(session); }
            Actor actor = session?.ActiveActor;
            if (actor == null) return;
            actor.ExitFurniture();
            // Flags the actor's core snapshot for processing after leaving the furniture.
            actor.UpdateComponent<ActorCoreSnapshotComponent>(item => item.ProcessMe = true);
            Logging.Write(LogLevel.Info, "Player {0} closed terminal", actor.EntityId.ToHex());
        }

        /// <summary>
        /// Handles a menu-item selection. The fragment-done reply is queued on both the reject path
        /// and the normal path, because the client waits for it.
        /// </summary>
        public void TerminalNetRequestServerResults(AccountSession session, TerminalNetRequestServerResultsAction msg)
        {
            TerminalNetServerFragmentDoneMessage msgout = MessageTransformer.New<TerminalNetServerFragmentDoneMessage>();
            Logging.Write(LogLevel.Info, "Terminal results menu item: {0}, terminal index: {1}, quest instance: {2}", msg.MenuItemId.ToString(), msg.TerminalIndex, msg.QuestInstanceId.ToString());
            Actor actor = session.ActiveActor;
            // The terminal reference is the furniture the actor occupies, or 0 when there is no
            // actor or component.
            uint terminalRefId = actor?.GetComponent<ActorCoreSnapshotComponent>()?.OccupiedFurnitureId ?? 0;
            uint terminalBaseId = world.DataService.GetFormIDByWireIndex(msg.TerminalIndex, WorldSpaceSignature.TERM);
            var authored = world.DataService.Get<TERM>(terminalBaseId);
            var selected = ResolveTerminalMenuItem(authored, msg.MenuItemId);
            var terminalObject = world.ObjectManager.TryGet(terminalRefId);
            uint authoredRef = terminalObject?.originalFormID is > 0 and not uint.MaxValue ? terminalObject.originalFormID : terminalRefId;
            var terminalRef = world.DataService.Get<REFR>(authoredRef);
            // The denial notice is shown first; the same access check then rejects the selection
            // below.
            if (!Vault51Access.Allows(actor, terminalRef?.Virtualmachineadapter))
                Vault51Access.ShowDenied(actor, terminalRef?.Virtualmachineadapter, world);
            // A selection is rejected if the item cannot be resolved, access is denied, its
            // conditions fail, or the story tellers mark it unavailable. Nothing below runs for a
            // rejected selection.
            if (selected == null || !Vault51Access.Allows(actor, terminalRef?.Virtualmachineadapter) || !ConditionsPass(actor, terminalRefId, authored?.Quest ?? 0, selected.Conditions, terminalBaseId) || !world.StoryTellers.IsTerminalMenuItemAvailable(actor, terminalBaseId, msg.MenuItemId))
            {
                Logging.Write(LogLevel.Info, "TerminalNetManager: rejected unavailable menu item {0} on terminal 0x{1:X8} for player 0x{2:X8}", msg.MenuItemId, terminalBaseId, actor?.EntityId ?? 0);
                world.QueueService.Queue(session, msgout);
                return;
            }
            // The selection facts handed to the active event quests.
            var selection = new StoryTellerTerminalSelection
            {
                ActorEntityId = actor?.EntityId ?? 0, TerminalRefId = terminalRefId, TerminalBaseId = terminalBaseId,
                TerminalIndex = msg.TerminalIndex, MenuItemId = msg.MenuItemId, QuestInstanceId = msg.QuestInstanceId,
                MenuItemText = selected?.Itemtext, ResponseText = selected?.Responsetext, DisplayText = selected?.Displaytext,
                Submenu = selected?.Submenu ?? 0, Type = selected?.Type ?? 0,
            };
            try
            {
                // A failing side effect must not strand the reply - the client waits for it.
                world.StoryTellers.NotifyTerminalSelection(actor, terminalRefId, terminalBaseId, msg.TerminalIndex, msg.MenuItemId, msg.QuestInstanceId, selected);
                world.DangerRoom.HandleTerminalSelection(session, terminalRefId, terminalBaseId, msg.MenuItemId);
                DispatchMenuItemRun(session, terminalRefId, terminalBaseId, msg.MenuItemId);
                TryOpenLinkedDoor(actor, terminalRefId);
                // Copies the active event quests with ToArray so the loop is not broken if a
                // handler changes the collection.
                foreach (var quest in world.QuestManager.ActiveEventQuests.Values.ToArray())
                    quest.HandleTerminalSelection(selection);
                // When EN06_Master is among the active private quests, two pairs of terminal bases
                // are routed to its registration and vendor handlers.
                if (actor is not null && world.QuestManager.ActivePrivateQuests.TryGetValue(EN06_Master.FormId, out var presidential) && presidential is EN06_Master presidentialQuest) {
                    if (terminalBaseId is 2836418u or 2836407u)
                        presidentialQuest.HandleRegistrationTerminalSelection(actor, terminalBaseId, msg.MenuItemId);
                    else if (terminalBaseId is 5422560u or 5422561u)
                        presidentialQuest.HandlePresidentialVendor(actor, terminalBaseId, msg.MenuItemId);
                }
            }
            catch (Exception exception)
            {
                // The first throwing side effect skips the ones after it. The exception is logged,
                // and the reply below still goes out.
                Logging.Write(LogLevel.Error, "TerminalNetManager: menu-selection side effect threw (terminal 0x{0:X8} base 0x{1:X8} item {2}): {3}", terminalRefId, terminalBaseId, msg.MenuItemId, exception);
            }
            world.QueueService.Queue(session, msgout);
        }

        /// <summary>
        /// LinkTerminalDoor: if the terminal ref carries a LinkTerminalDoor (keyword 0x000FE749) linked ref,
        /// open that linked door for everyone. Missing or stale linked refs are logged and skipped.
        /// </summary>
        void TryOpenLinkedDoor(Actor actor, uint terminalRefId)
        {
            if (actor == null || terminalRefId == 0) return;
            var terminalObject = world.ObjectManager[terminalRefId];
            // Uses originalFormID whenever it is nonzero, so the door link is read from the
            // authored REFR record.
            uint authoredTerminal = terminalObject != null && terminalObject.originalFormID != 0 ? terminalObject.originalFormID : terminalRefId;
            var terminalRef = world.DataService.Get<REFR>(authoredTerminal);
            if (terminalRef?.Linkedreferences == null ||
                !terminalRef.Linkedreferences.TryGetValue(LinkTerminalDoorKeyword, out var doorFormId) || doorFormId == 0)
                return;

            // Looks first for the copy of the door placed in the actor's location by original form
            // id, then treats the form id as an entity id.
            var doorObject = world.ObjectManager.GetByOriginalFormId(doorFormId, actor.LocationId)
                ?? world.ObjectManager.TryGet(doorFormId);
            var doorRef = world.DataService.Get<REFR>(doorFormId);
            // A door object is created from its REFR record only when the actor's location id lies
            // outside 0xFC000000 to 0xFC7FFFFF. A scale that is not positive becomes 1.
            if (doorObject == null && doorRef != null && actor.LocationId is < 0xFC000000u or > 0xFC7FFFFFu)
            {
                // The linked door isn't materialised yet - track it from its authored reference.
                doorObject = world.ObjectManager.TrackObject(doorFormId, doorRef.ResourceId, doorRef.Reference, true,
                    doorRef.Rotation.ToVector3(), doorRef.Position.ToVector3(), actor.LocationId, world.DataService.GetSignatureByFormID(doorRef.Reference)?.Signature ?? Server76.Common.Common.WorldSpaceSignature.REFR, doorRef.Scale > 0 ? doorRef.Scale : 1f);
            }
            if (doorObject == null)
            {
                Logging.Write(LogLevel.Error, "Terminal 0x{0:X8}: could not resolve LinkTerminalDoor target 0x{1:X8} for player {2} in {3}.", authoredTerminal, doorFormId, actor.EntityId.ToHex(), actor.LocationId.ToHex());
                return;
            }

            // Unlock and open it.
            world.ObjectManager.TrackObject(doorObject.EntityId, doorObject.ResourceId, doorObject.ReferenceFormID, false, default, default, 0, doorObject.FormType, 1f);
            doorObject.EnableComponent<TESObjectREFRCoreSnapshotComponent>();
            doorObject.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
            {
                item.Locked = false;
                item.LockLevel = Server76.Common.Common.LockLevel.None;
                item.Open = true;
            });
            // The door toggle goes to the door's own location, or to the actor's location when the
            // door has none.
            world.WorldSim?.ToggleDoor(doorObject.LocationId != 0 ? doorObject.LocationId : actor.LocationId, actor.CurrentCell, doorObject.EntityId, doorObject.Position, true);
            Logging.Write(LogLevel.Info, "Terminal 0x{0:X8}: opened linked door 0x{1:X8} (entity {2}) via LinkTerminalDoor.", authoredTerminal, doorFormId, doorObject.EntityId.ToHex());
        }

        public void SetGeneratedKeypadCode(uint keypadReferenceId, uint code)
        {
            // Zero ids and zero codes are never stored, so a successful lookup always yields a
            // nonzero code.
            if (keypadReferenceId != 0 && code != 0)
                generatedKeypadCodes[keypadReferenceId] = code;
        }

        /// <summary>
        /// Looks up the runtime entity id first, then the authored form id when it is nonzero.
        /// </summary>
        public bool TryGetGeneratedKeypadCode(uint keypadEntityId, uint originalFormId, out uint code) =>
            generatedKeypadCodes.TryGetValue(keypadEntityId, out code) ||
            (originalFormId != 0 && generatedKeypadCodes.TryGetValue(originalFormId, out code));

        /// <summary>V94: the vault-gear access terminal. When the player's V94 instance is active,
        /// both gear doors are set to their open state.</summary>
        void HandleVaultGearDoorTerminal(AccountSession session, uint terminalBaseId)
        {
            // Acts only for terminal bases listed in VaultGearDoorTerminals, and only for a
            // session with an active character.
            if (!VaultGearDoorTerminals.Contains(terminalBaseId) || session?.ActiveActor == null)
                return;
            var instance = world.StoryTellers?.Get(session.ActiveActor.EntityId, (FormIndexLists.Quests)0x2B7);
            if (instance is null)
            {
                Logging.Write(LogLevel.Info, "V94 gear door terminal used but V94Instance isn't active for player {0}", session.ActiveActor.EntityId.ToHex());
                return;
            }
            // An alias with no filled entity, or whose entity is not in the object manager, is
            // skipped.
            foreach (uint alias in V94GearDoorAliases)
            {
                uint aliasEntityId = instance.GetAliasEntityId(alias);
                var door = aliasEntityId != 0 ? world.ObjectManager[aliasEntityId] : null;
                if (door != null)
                {
                    world.ObjectManager.TrackObject(door.EntityId, door.ResourceId, door.ReferenceFormID, false, default, default, 0, door.FormType, 1f);
                    world.ObjectManager[door.EntityId]?.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
                    {
                        // Sets one synced state with value 1 on the door's script snapshot
                        // component.
                        item.CurrentSyncedStates = [1];
                        item.CurrentSyncedStatesCount = 1;
                    });
                }
            }
            // The actor value is set after the loop even if no door alias was resolved.
            session.ActiveActor.SetActorValue(V94GearDoorIsOpenAvif, 1f);
            Logging.Write(LogLevel.Info, "V94 vault gear door opened via access terminal for player {0}", session.ActiveActor.EntityId.ToHex());
        }

        /// <summary>
        /// Finds a menu item by its Itemid first, then by 1-based position, then by 0-based
        /// position. For items with ids 10, 20 and 30: request 20 returns that item, request 2
        /// returns the second item, and request 0 returns the first. Any nonzero id below Count is
        /// already caught by the 1-based branch, so the last branch only serves 0.
        /// </summary>
        static TERM.MenuitemsStruct ResolveTerminalMenuItem(TERM terminal, ushort menuItemId)
        {
            if (terminal?.Menuitems == null || terminal.Menuitems.Count == 0)
                return null;
            var byId = terminal.Menuitems.FirstOrDefault(item => item.Itemid == menuItemId);
            if (byId != null)
                return byId;
            int itemIndex = menuItemId - 1;
            if (itemIndex >= 0 && itemIndex < terminal.Menuitems.Count)
                return terminal.Menuitems[itemIndex];
            return menuItemId < terminal.Menuitems.Count ? terminal.Menuitems[menuItemId] : null;
        }

        /// <summary>
        /// Handles an eval request. It runs the enter hook, then evaluates the requested base and,
        /// when an event quest routes this terminal elsewhere, the routed base as a second packed
        /// result.
        /// </summary>
        public void TerminalNetRequestServerEval(AccountSession session, TerminalNetRequestServerEvalMessage msg)
        {
            Actor actor = session.ActiveActor;
            uint terminal = actor?.GetComponent<ActorCoreSnapshotComponent>()?.OccupiedFurnitureId ?? 0;
            uint requestedTerminalBase = world.DataService.GetFormIDByWireIndex(msg.TerminalIndex, WorldSpaceSignature.TERM);
            uint terminalBase = requestedTerminalBase;
            // Called before any checks, so the training-terminal refresh also runs for a missing
            // actor or reference.
            uint eventTerminalBase = ResolveEventTerminalBase(actor, terminal, requestedTerminalBase);
            // The eval must EVALUATE the terminal (body-text index + which menu items show, folded into
            // the body index's upper bits), not just echo the client's cached form ids back.
            var authored = world.DataService.Get<TERM>(terminalBase);
            // Without a TERM record for the base, no reply is queued at all.
            if (authored == null) return;
            // An exception from the enter hook is logged and the evaluation goes on.
            try { DispatchTerminalEnter(session, terminal, terminalBase); }
            catch (Exception exception) { Logging.Write(LogLevel.Error, "TerminalNetManager: terminal-enter handler threw (reference 0x{0:X8}, base 0x{1:X8}): {2}", terminal, terminalBase, exception); }
            // Danger-room terminals get a text sequence from the danger room; every other terminal
            // sends 0.
            uint extraSequence = world.DangerRoom.IsDangerRoomTerminal(terminalBase) ? world.DangerRoom.OnTerminalEval(terminal) : 0u;
            // The quest instance of the terminal object is sent with the root result, or 0 when
            // there is none.
            uint? requestingInstance = world.ObjectManager.TryGet(terminal)?.QuestInstance;
            var rootResult = EvaluateTerminalResult(actor, terminal, authored, requestingInstance ?? 0u);
            PackedResult extraResult = null;
            // A routed base can only differ when the actor is non-null, because
            // ResolveEventTerminalBase returns the requested base for a null actor. The players
            // check below relies on that.
            if (eventTerminalBase != terminalBase)
            {
                var extraAuthored = world.DataService.Get<TERM>(eventTerminalBase);
                if (extraAuthored != null)
                {
                    uint extraInstance = 0u;
                    // The routed result carries the event quest's instance id only if that quest
                    // is active and the actor is one of its players; otherwise it carries 0.
                    if (world.StoryTellers.TryResolveQuest(extraAuthored.Quest, out var extraQuestIndex) &&
                        world.QuestManager.ActiveEventQuests.TryGetValue(extraQuestIndex, out var extraQuest) &&
                        extraQuest.players.Contains(actor.EntityId))
                        extraInstance = extraQuest.instanceid;
                    extraResult = EvaluateTerminalResult(actor, terminal, extraAuthored, extraInstance);
                }
            }
            TerminalNetServerEvalResultsMessage evalResults = BuildEvalReply(terminal, extraSequence, rootResult, extraResult);
            world.QueueService.Queue(session, evalResults);
        }

        /// <summary>
        /// The root result always comes first, followed by the routed result when there is one.
        /// </summary>
        internal static TerminalNetServerEvalResultsMessage BuildEvalReply(uint terminal, uint textSequence, PackedResult root, PackedResult extra = null) =>
            MessageTransformer.New<TerminalNetServerEvalResultsMessage>(reply =>
            {
                reply.TerminalRefId = terminal;
                reply.ExtraTextDataSequenceNumber = textSequence;
                reply.HasExtraMenuItems = false;
                reply.PackedResults = extra == null ? [root] : [root, extra];
            });

        /// <summary>
        /// Packs the body index into bits 0–3 and sets bit 4+i for each visible menu item i. For
        /// example, body 2 with items 0 and 2 visible gives 2 | 0x10 | 0x40 = 0x52.
        /// </summary>
        PackedResult EvaluateTerminalResult(Actor actor, uint reference, TERM terminal, uint instance)
        {
            uint bodyIndex = 0x0F, menuFlags = 0;
            try
            {
                bodyIndex = SelectBodyText(actor, reference, terminal.Quest, terminal.Bodytext, terminal.FormID);
                if (terminal.Menuitems != null)
                {
                    int i = 0;
                    foreach (var mi in terminal.Menuitems)
                    {
                        // An item is visible only if its conditions pass and the story tellers
                        // also report it as available.
                        if (ConditionsPass(actor, reference, terminal.Quest, mi.Conditions, terminal.FormID) &&
                            world.StoryTellers.IsTerminalMenuItemAvailable(actor, terminal.FormID, mi.Itemid))
                            menuFlags |= 1u << (i + 4); // bit (4+i) shows item i
                        i++;
                    }
                }
            }
            catch (Exception ex)
            {
                // After an exception, the result keeps whatever was computed so far: body 0x0F if
                // the body step threw, plus any flags set before the failure.
                Logging.Write(LogLevel.Error, "TerminalNetManager: terminal eval failed (ref 0x{0:X8}, base 0x{1:X8}): {2}", reference, terminal.FormID, ex);
            }
            return new PackedResult { BaseTerminalId = terminal.FormID, BodyIndexAndMenuItemFlags = bodyIndex | menuFlags, QuestInstanceId = instance };
        }

        /// <summary>
        /// Lets an active event quest that includes the actor swap the base. The first quest that
        /// returns a nonzero base different from the requested one wins; otherwise the requested
        /// base is kept.
        /// </summary>
        uint ResolveEventTerminalBase(Actor actor, uint terminalRefId, uint requestedTerminalBaseId)
        {
            QuestsContainer.EN05_Basic.RefreshTrainingTerminal(world, actor, requestedTerminalBaseId);
            if (actor == null || terminalRefId == 0 || requestedTerminalBaseId == 0) return requestedTerminalBaseId;
            var terminalObject = world.ObjectManager.TryGet(terminalRefId);
            uint authoredTerminalRef = terminalObject?.originalFormID is > 0 and not uint.MaxValue ? terminalObject.originalFormID : terminalRefId;
            foreach (var quest in world.QuestManager.ActiveEventQuests.Values.ToArray())
            {
                if (quest is null || !quest.players.Contains(actor.EntityId)) continue;
                var routed = quest.ResolveTerminalBase(actor, authoredTerminalRef, requestedTerminalBaseId);
                if (routed != 0 && routed != requestedTerminalBaseId) return routed;
            }
            return requestedTerminalBaseId;
        }

        /// <summary>
        /// Moves each holotape listed on the occupied terminal's TERM record into the player's
        /// inventory, and tells the story tellers about each item that was moved.
        /// </summary>
        public void TerminalNetRequestTakePreloadedHolotape(AccountSession session, TerminalNetRequestTakePreloadedHolotapeMessage msg)
        {
            Logging.Write(LogLevel.Info, "Player {0} requests to eject holotape", session.ActiveActor.EntityId.ToHex());

            uint terminalRefId = session.ActiveActor.GetComponent<ActorCoreSnapshotComponent>().OccupiedFurnitureId;
            var refData = world.DataService.Get<REFR>(terminalRefId);
            // When the occupied id has no REFR record, the lookup is retried with the object's
            // original form id.
            if (refData == null)
            {
                var occupied = world.ObjectManager[terminalRefId];
                if (occupied != null && occupied.originalFormID != 0 && occupied.originalFormID != terminalRefId)
                    refData = world.DataService.Get<REFR>(occupied.originalFormID);
            }
            if (refData == null)
                return;
            var terminalData = world.DataService.Get<TERM>(refData.Reference);
            if (terminalData == null)
                return;

            foreach (var holotapeRef in terminalData.Holotapes)
            {
                // A nonzero handle means an owner-scoped copy exists. That copy is moved first,
                // with the count raised to at least 1.
                uint itemInstance = world.Inventories.OwnerScopedContainerItemHandle(terminalRefId, session.ActiveActor, holotapeRef.Item);
                if (itemInstance != 0 &&
                    world.Inventories.TryTransferOwnerScopedContainerItem(session.ActiveActor, terminalRefId, session.ActiveActor.EntityId, itemInstance, (uint)Math.Max(1, holotapeRef.Count), out uint movedInstance))
                {
                    world.StoryTellers?.NotifyItemPickedUp(session.ActiveActor, movedInstance, holotapeRef.Item);
                    continue;
                }
                // Fallback for when no owner-scoped copy was moved: the holotape is taken from the
                // terminal's own inventory, if the inventory exists and holds the item.
                if (!world.Inventories.Exists(terminalRefId)) continue;
                var terminalInventory = world.Inventories.GetInventory(terminalRefId);
                if (terminalInventory == null) continue;
                var holotapeInstance = terminalInventory.GetItem(holotapeRef.Item);
                if (holotapeInstance == null) continue;
                // If the item also exists as a world object, it is marked as picked up by the
                // player before the transfer.
                if (world.ObjectManager.Contains(holotapeInstance.SerializeID))
                    world.ObjectManager[holotapeInstance.SerializeID].PickedUp(session.ActiveActor);
                world.Inventories.TransferItem(terminalRefId, session.ActiveActor.EntityId, holotapeInstance.SerializeID, (uint)holotapeRef.Count, out uint transferredInstance);
                world.StoryTellers?.NotifyItemPickedUp(session.ActiveActor, transferredInstance, holotapeRef.Item);
            }
        }

        /// <summary>
        /// A guess on the session's hacking game. A wrong guess answers with the likeness hint, a wrong
        /// guess that empties the attempt budget starts the lockout, and the correct word unlocks the terminal.
        /// </summary>
        public void HackingGameNetWordGuess(AccountSession session, HackingGameNetWordGuessMessage msg)
        {
            // Accepts a guess only for the session's own game, and only while the session still
            // plays the character that started it.
            lock (hackingSync)
            {
                if (session?.ActiveActor == null
                    || !hackingGames.TryGetValue(session, out var active) || active.characterId != session.ActiveActor.EntityId)
                    return;
                TesObject terminal = world.ObjectManager[active.terminalRefId];
                // If the terminal is gone or no longer locked, the game is discarded without a
                // reply.
                if (terminal == null || terminal.GetComponent<TESObjectREFRCoreSnapshotComponent>()?.Locked != true)
                {
                    hackingGames.Remove(session);
                    return;
                }
                // A guess the game rejects gets no reply.
                if (!active.game.TryGuess(msg.Index, Environment.TickCount64, out bool correct, out byte likeness))
                    return;
                if (correct)
                {
                    // The old lock level is read before the lock is cleared, so the challenge
                    // manager receives the level that was hacked.
                    var oldLevel = terminal.GetComponent<TESObjectREFRCoreSnapshotComponent>()?.LockLevel ?? Server76.Common.Common.LockLevel.None;
                    terminal.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item => { item.Locked = false; item.LockLevel = Server76.Common.Common.LockLevel.None; });
                    world.ChallengeManager?.OnTerminalHacked(session.ActiveActor, terminal.ReferenceFormID, oldLevel);
                    hackingGames.Remove(session);
                    world.QueueService.Queue(session, MessageTransformer.New<HackingGameNetCorrectWordResultMessage>());
                }
                else
                {
                    // When no guesses are left, the lockout is recorded under character and
                    // terminal so that it outlives the game, which stays stored until it is
                    // replaced or cleared.
                    if (active.game.RemainingGuesses == 0)
                        hackingLockouts[(session.ActiveActor.EntityId, active.terminalRefId)] = active.game.LockedUntil;
                    world.QueueService.Queue(session, MessageTransformer.New<HackingGameNetWrongWordResultMessage>(item => item.Hint = likeness));
                }
            }
        }

        /// <summary>
        /// Start (or answer from the lockout of) a hacking game on this terminal for the player's
        /// session - <see cref="ActivationResult.HackingGame"/> when the game state (words and actions)
        /// has been sent, or <see cref="ActivationResult.HackingGameLockout"/> while the lockout is still
        /// running. Only one hacking game per account session at a time (the client can't have two
        /// open) - a fresh activation supersedes the previous one.
        /// </summary>
        public ActivationResult CreateHackingGame(AccountSession session, uint terminalrefId, Server76.Common.Common.LockLevel locklevel)
        {
            // Runs maintenance first so that an expired lockout or an orphaned game does not
            // affect this activation.
            Tick(0);
            lock (hackingSync)
            {
                if (session?.ActiveActor == null)
                    return ActivationResult.LockedDefault;

                var lockoutKey = (session.ActiveActor.EntityId, terminalrefId);
                // While a lockout is running, no game is generated and any stored game stays as it
                // is.
                if (hackingLockouts.TryGetValue(lockoutKey, out long lockoutEnd) && Environment.TickCount64 < lockoutEnd)
                    return ActivationResult.HackingGameLockout;
                // An expired or missing lockout entry is cleared before a new game is generated.
                hackingLockouts.Remove(lockoutKey);

                // Reads every non-null dictionary word from the data service on each activation.
                var dictionary = world.DataService.Query<DictionaryModel>(item => item.Word != null).Select(item => item.Word).ToList();
                TerminalHackingGame game;
                // Only InvalidOperationException from generation is caught. It is logged and
                // answered with LockedDefault, and no game is stored.
                try { game = TerminalHackingGame.Create(dictionary, locklevel, Random.Shared); }
                catch (InvalidOperationException exception)
                { Logging.Write(LogLevel.Error, "Cannot generate terminal hacking game: {0}", exception.Message); return ActivationResult.LockedDefault; }

                // Overwrites any earlier game for this session, so only the newest activation can
                // take guesses.
                hackingGames[session] = (session.ActiveActor.EntityId, terminalrefId, game);
                // Sends the generated game state to the client before the HackingGame result is
                // returned.
                world.QueueService.Queue(session, game.State);
                Logging.Write(LogLevel.Info, "Generated hacking game for player {0}, terminal {1}, lock level {2}", session.ActiveActor.EntityId.ToHex(), terminalrefId.ToHex(), locklevel);
                return ActivationResult.HackingGame;
            }
        }

        /// <summary>
        /// A bonus action ("Remove Duds" / "Reset Guesses"), only honoured against an active game of the
        /// sender's on a still-locked terminal, so a spoofed request is inert.
        /// </summary>
        public void HackingGameNetBonusGuess(AccountSession session, HackingGameNetBonusGuessMessage msg)
        {
            // Uses the same ownership and still-locked checks as word guesses, but does not drop
            // the game when they fail.
            lock (hackingSync)
            {
                if (session?.ActiveActor == null || !hackingGames.TryGetValue(session, out var active) ||
                    active.characterId != session.ActiveActor.EntityId)
                    return;
                TesObject terminal = world.ObjectManager[active.terminalRefId];
                if (terminal == null || terminal.GetComponent<TESObjectREFRCoreSnapshotComponent>()?.Locked != true ||
                    !active.game.TryBonus(msg.BonusIndex, Random.Shared, out int removedIndex, out bool resetGuesses))
                    return;
                // A reset-guesses bonus gets its own reply. Otherwise the index of the removed dud
                // is sent, cast to a byte.
                if (resetGuesses)
                    world.QueueService.Queue(session, MessageTransformer.New<HackingGameNetResetGuessesResultMessage>());
                else
                    world.QueueService.Queue(session, MessageTransformer.New<HackingGameNetRemoveDudResultMessage>(item => item.Index = (byte)removedIndex));
            }
        }
    }
}
