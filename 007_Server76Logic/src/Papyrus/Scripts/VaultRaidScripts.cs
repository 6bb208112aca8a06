/*
 * Handles vault raid activators and triggers on the server. VaultRaidScriptBase sends its three
 * Run overloads to Dispatch, which uses up the object's IsActivated flag and calls OnActivated
 * once per activation. Its helpers let subclasses call client scripts, play sounds, resolve linked
 * or authored references, chain activations, schedule delayed work and read or write the object's
 * synced script state. VaultSystemExploitCheckTriggerScript reacts to a player entering its
 * footprint. When the vault event quest runs and the player fails the trigger's mission stage
 * conditions, it teleports them to an exit marker in the vault's exterior location, at most once
 * per 10 seconds per actor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Subclasses supply ScriptName and override OnActivated. ScriptName keys the first-time latch
    /// and names the client script used by CallClient.
    /// </summary>
    public abstract class VaultRaidScriptBase : ScriptBase
    {
        /// <summary>
        /// Distance passed to the range queries for client script broadcasts and sounds.
        /// </summary>
        protected const float PresentationRange = 8000f;
        protected abstract string ScriptName { get; }
        /// <summary>
        /// Shared by every subclass and instance. The key pairs script name with entity id, so
        /// different scripts on the same object latch separately. Entries are overwritten and never
        /// removed here.
        /// </summary>
        private static readonly ConcurrentDictionary<(string Script, uint FormId), DateTime> fired = new ConcurrentDictionary<(string Script, uint FormId), DateTime>();

        protected VaultRaidScriptBase(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            // Prefers the session's active actor and falls back to the actor recorded on the
            // object. Either may be null, so OnActivated must cope with a null actor.
            Actor actor = session?.ActiveActor ?? tesObject?.InteractingActor;
            Dispatch(actor, tesObject);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Dispatch(actor ?? tesObject?.InteractingActor, tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            Dispatch(tesObject?.InteractingActor, tesObject);
        }

        private void Dispatch(Actor actor, TesObject source)
        {
            // Acts only on an object flagged as activated and a script with VMAD data. Any other
            // call returns without effect.
            if (source == null || !source.IsActivated || ESMData == null)
                return;

            // Clearing the flag before OnActivated uses up the activation, so a duplicate Run for
            // the same activation does nothing. SetState and ActivateAuthored can set the flag
            // again.
            source.IsActivated = false;
            OnActivated(actor, source);
        }

        protected virtual void OnActivated(Actor actor, TesObject source)
        {
        }

        /// <summary>First-activation latch per script and object; re-arms after <paramref name="rearmSeconds"/>.</summary>
        protected bool FirstTime(TesObject source, double rearmSeconds = 600)
        {
            // The script name is part of the key, so each subclass keeps its own latch for the
            // same object.
            var key = (ScriptName, source.EntityId);
            DateTime now = DateTime.UtcNow;
            // With the default 600 seconds, a call at t=0 returns true and a call at t=300 returns
            // false. A call at t=600 or later returns true and restarts the window.
            if (fired.TryGetValue(key, out DateTime last) && (now - last).TotalSeconds < rearmSeconds)
                return false;

            // Only an accepted call stores the time, so rejected calls do not extend the window.
            fired[key] = now;
            return true;
        }

        /// <summary>Runs the client script function on the peers in range of the entity.</summary>
        protected void CallClient(TesObject entity, string function, params Tuple<byte, object>[] args)
        {
            // Reaches every peer within PresentationRange of the entity.
            ClientScriptCalls.Broadcast(worldStateService, entity, ScriptName, function, PresentationRange, args);
        }

        protected void CallClient(Actor player, TesObject entity, string function, params Tuple<byte, object>[] args)
        {
            // Targets one player. A null entity sends entity id 0.
            ClientScriptCalls.Send(worldStateService, player, entity?.EntityId ?? 0u, ScriptName, function, args);
        }

        protected void PlaySound(TesObject at, string property)
        {
            // The named property's value is used as the sound form id.
            PlaySoundForm(at, GetObjectProperty(property));
        }

        protected void PlaySoundForm(TesObject at, uint sound)
        {
            // The form id is written as eight upper-case hex digits after SNDR_ and parsed as a
            // SoundDescriptors member name, so 0x1234 becomes SNDR_00001234. A null position, form
            // 0 or a name with no such member returns silently.
            if (at == null || sound == 0 || !Enum.TryParse($"SNDR_{sound:X8}", out FormIDRemapper.FormIndexLists.SoundDescriptors descriptor))
                return;

            worldStateService.QueueAllInRange(at.Position, PresentationRange, MessageTransformer.New<PlaySoundMsg>(item =>
            {
                item.FormID = descriptor;
                item.SourceEntityID = at.EntityId;
            }), null, at.EntityId);
        }

        protected uint Linked(TesObject source, uint keyword)
        {
            return ClientScriptCalls.LinkedRef(worldStateService, source, keyword);
        }

        protected uint LinkedByProperty(TesObject source, string keywordProperty)
        {
            uint keyword = GetObjectProperty(keywordProperty);
            // A keyword property of 0 gives 0 without a lookup. ActivateAuthored treats 0 as
            // nothing to activate.
            return keyword == 0 ? 0u : Linked(source, keyword);
        }

        protected TesObject Resolve(TesObject source, uint authoredRef)
        {
            return source == null ? null : ClientScriptCalls.Resolve(worldStateService, source, authoredRef);
        }

        protected void SetEnabled(TesObject source, uint authoredRef, bool enabled)
        {
            ClientScriptCalls.SetEnabled(worldStateService, source, authoredRef, enabled);
        }

        protected void SetPropertyEnabled(TesObject source, string property, bool enabled)
        {
            SetEnabled(source, GetObjectProperty(property), enabled);
        }

        protected void ActivateAuthored(Actor actor, TesObject source, uint authoredRef)
        {
            // Also covers the 0 that LinkedByProperty returns for a missing keyword.
            if (authoredRef == 0 || source == null)
                return;

            TesObject linked = Resolve(source, authoredRef);
            // Without the actor's session, it borrows the first connected peer whose active actor
            // is in the source's location, so the activation still uses the normal activator path.
            AccountSession session = actor?.Session ?? worldStateService.ActorManager.GetPeers().FirstOrDefault(peer => peer?.ActiveActor?.LocationId == source.LocationId);
            if (session != null)
            {
                // If the reference did not resolve to a live object, the authored id itself is
                // sent as the target.
                worldStateService.StateActivators.ActivateRef(session, new RequestActivateRefMsg
                {
                    forceActivation = true,
                    choiceIndex = 0xFF,
                    targetObjectEID = linked?.EntityId ?? authoredRef
                }, source.EntityId);
            }
            else if (linked != null && actor != null)
            {
                // With no session at all, the target's scripts run directly. IsActivated and
                // InteractingActor are set first so a VaultRaidScriptBase script on the target
                // passes Dispatch's check and sees this actor.
                linked.IsActivated = true;
                linked.InteractingActor = actor;
                linked.InitVirtualMachine();
                linked.VirtualMachine?.RunScripts(actor);
            }
        }

        protected void ActivateLinked(Actor actor, TesObject source, uint keyword)
        {
            ActivateAuthored(actor, source, Linked(source, keyword));
        }

        protected void ActivateLinkedByProperty(Actor actor, TesObject source, string keywordProperty)
        {
            ActivateAuthored(actor, source, LinkedByProperty(source, keywordProperty));
        }

        protected void After(double seconds, Action action)
        {
            // The delay is at least 0.05 seconds, so After(0, …) still runs on a timer. Any
            // exception from the action is logged with the script name and swallowed, so it does
            // not leave the timer callback.
            worldStateService.TimerService.CreateTimer(Math.Max(0.05, seconds), _ =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Logging.Write(LogLevel.Information, "{0} timer: {1}", ScriptName, ex.Message);
                }
            });
        }

        /// <summary>The animation's duration on the object, or the fallback when it is unknown.</summary>
        protected double AnimSeconds(TesObject obj, string sequence, double fallback)
        {
            // Uses the fallback when the object or sequence is missing, no ESM is loaded, the
            // lookup fails, or the duration is zero or negative.
            return obj != null && !string.IsNullOrEmpty(sequence)
                && worldStateService.ESM?.TryGetObjectAnimationDuration(obj, sequence, out float seconds) == true && seconds > 0
                    ? seconds : fallback;
        }

        protected bool IsObjectKeywordActive(uint keyword, TesObject obj)
        {
            // True if any running event quest that implements IVaultActiveObjectKeywords reports
            // the keyword active for this object.
            return worldStateService.QuestManager.ActiveEventQuests.Values.Any(quest => quest.IsRunning && quest is IVaultActiveObjectKeywords raid && raid.IsObjectKeywordActive(keyword, obj));
        }

        protected uint? GetState(TesObject source)
        {
            var states = worldStateService.ObjectManager[source.EntityId]?.GetComponent<ScriptObjectSnapshotComponent>()?.CurrentSyncedStates;
            // Returns only the first synced state. The result is null when the object is
            // untracked, has no script component, or its state list is empty.
            return states?.Count > 0 ? states[0] : null;
        }

        protected void SetState(TesObject source, uint state, bool notifyClient = true)
        {
            // Untracked objects are registered on demand so the state has somewhere to live. If
            // registration yields nothing, the state is dropped.
            var script = worldStateService.ObjectManager[source.EntityId]
                ?? worldStateService.ObjectManager.TrackObject(source.EntityId, source.ResourceId, source.ReferenceFormID, false, default, default, 0, source.FormType, 1f, false, false, 0L, true);
            if (script == null)
                return;

            if (!script.HasComponent<ScriptObjectSnapshotComponent>())
                script.EnableComponent<ScriptObjectSnapshotComponent>();

            // Replaces any existing states with this single value, so GetState then returns
            // exactly this state.
            var states = new List<uint> { state };
            script.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
            {
                item.CurrentSyncedStates = states;
                item.CurrentSyncedStatesCount = 1;
            });

            // For locations at or above 0xFC000000 the object is flagged as activated again. A
            // later Run then passes Dispatch's check.
            if (source.LocationId >= 0xFC000000u)
                source.IsActivated = true;

            // The client call goes out half a second later through After, to peers in range.
            if (notifyClient)
                After(0.5, () => CallClient(source, "OnSimpleNetworkStateSet"));
        }

        protected bool HasItem(Actor actor, uint item)
        {
            // Form 0 never counts as held. A null actor or inventory, or an absent item, also
            // gives false.
            return item != 0 && actor?.Inventory?.GetItem(item)?.Count > 0;
        }

        protected void ShowMessage(Actor actor, uint message)
        {
            // Needs a session to queue the message box, and ignores form 0.
            if (actor?.Session == null || message == 0)
                return;

            worldStateService.QueueService.Queue(actor.Session, MessageTransformer.New<RequestDisplayMessageBoxOnClient>(item =>
            {
                item.MessageFormID = message;
            }));
        }
        protected void SetQuestStage(Actor actor, uint questForm, int stage)
        {
            // Quest form 0 and stages of zero or below are ignored.
            if (questForm == 0 || stage <= 0)
                return;

            FormIDRemapper.FormIndexLists.Quests quest = (FormIDRemapper.FormIndexLists.Quests)worldStateService.DataService.GetQUSTIndex(questForm);

            // Only session-bound actors get a per-player story teller lookup. For others nothing
            // happens.
            StoryTeller.StoryTeller teller = actor?.IsSessionBound == true ? worldStateService.StoryTellers.Get(actor.EntityId, quest) : null;
            // Sets the stage only if the quest defines it and the player lacks it, so repeated
            // calls change nothing.
            if (teller != null && teller.DefinesStage((ushort)stage) && !teller.HasStage((ushort)stage))
                teller.SetStage((ushort)stage);
        }

        protected bool IsEventQuestRunning(uint questForm)
        {
            if (questForm == 0)
                return false;

            FormIDRemapper.FormIndexLists.Quests quest = (FormIDRemapper.FormIndexLists.Quests)worldStateService.DataService.GetQUSTIndex(questForm);
            // False when the quest has no active event instance or the instance is not running.
            return worldStateService.QuestManager.ActiveEventQuests.TryGetValue(quest, out EventQuestBase running) && running.IsRunning;
        }

        protected bool IsPlayerQuestActive(Actor actor, uint questForm)
        {
            if (actor == null || questForm == 0)
                return false;

            FormIDRemapper.FormIndexLists.Quests quest = (FormIDRemapper.FormIndexLists.Quests)worldStateService.DataService.GetQUSTIndex(questForm);
            // Reads the per-player story teller's Active flag. A missing teller gives false.
            return worldStateService.StoryTellers.Get(actor.EntityId, quest)?.Active == true;
        }

        public override void Dispose()
        {
        }
    }

    public class VaultRespiteZoneExitToggleButtonScript : VaultToggleButtonScript
    {
        public VaultRespiteZoneExitToggleButtonScript(VMAD data, WorldStateService world) : base(data, world)
        {
        }
    }

    /// <summary>Ejects players from the vault when they do not meet the trigger's mission conditions.</summary>
    public class VaultSystemExploitCheckTriggerScript : VaultRaidScriptBase
    {
        /// <summary>
        /// Last eject time per actor entity id, shared by every trigger of this script. It stops
        /// repeat teleports within 10 seconds.
        /// </summary>
        private static readonly ConcurrentDictionary<uint, DateTime> lastEject = new ConcurrentDictionary<uint, DateTime>();

        /// <summary>Exterior locations for vault quests that author none.</summary>
        private static readonly Dictionary<uint, uint> ExteriorLocations = new Dictionary<uint, uint>
        {
            { 0x0000E79A, 0x003F17CE },
            { 0x0041F803, 0x000B1D42 },
        };

        public override TrapVolume ContactVolume
        {
            get { return TrapVolume.Footprint; }
        }
        protected override string ScriptName => "VaultSystemExploitCheckTriggerScript";

        public VaultSystemExploitCheckTriggerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        public override void OnTriggerEnter(Actor actor, TesObject tesObject)
        {
            // Only players with a session are checked.
            if (actor?.IsSessionBound != true || tesObject == null)
                return;

            uint vaultQuest = GetObjectProperty("VaultQuest");
            uint missionQuest = GetObjectProperty("MissionQuest");
            if (!IsExploit(actor, tesObject, vaultQuest, missionQuest))
                return;

            DateTime now = DateTime.UtcNow;
            // An actor ejected at t=0 who re-enters at t=4 is ignored, while at t=10 or later the
            // check runs again. The time is stored before the exit lookup, so a failed lookup also
            // starts the window.
            if (lastEject.TryGetValue(actor.EntityId, out DateTime last) && (now - last).TotalSeconds < 10)
                return;

            lastEject[actor.EntityId] = now;
            Vector3? exit = ExitPosition(vaultQuest);
            // With no resolvable exit the player stays where they are, and only a debug line is
            // written.
            if (!exit.HasValue)
            {
                Logging.Write(LogLevel.Debug, "VaultSystemExploitCheck {0}: {1} failed the check but no exit marker resolved", TypeHelpers.ToHex(tesObject.EntityId), TypeHelpers.ToHex(actor.EntityId));
                return;
            }

            Logging.Write(LogLevel.Verbose, "VaultSystemExploitCheck {0}: ejecting {1} (mission {2:X8} not active)", TypeHelpers.ToHex(tesObject.EntityId), TypeHelpers.ToHex(actor.EntityId), missionQuest);
            // Moves the player to the marker position in the world named by
            // WorldStateService.Appalachia.
            worldStateService.TeleportCell(actor, exit.Value, WorldStateService.Appalachia);
        }

        /// <summary>True when the vault quest runs and the player does not meet the trigger's mission conditions.</summary>
        private bool IsExploit(Actor actor, TesObject trigger, uint vaultQuest, uint missionQuest)
        {
            // Nothing counts as an exploit while the vault quest is unset or not running.
            if (vaultQuest == 0 || !IsEventQuestRunning(vaultQuest))
                return false;

            if (missionQuest == 0)
            {
                // With no mission property, the player is flagged only when this quest's vault
                // controller exists, has no active mission, and none of its listed missions is
                // running.
                List<uint> missions = VaultMissions(vaultQuest);
                VaultRaidController vault = worldStateService.QuestManager.ActiveEventQuests.Values.OfType<VaultRaidController>().FirstOrDefault(v => v.questFormID == vaultQuest);
                return vault != null && vault.ActiveMission == 0 && !missions.Any(IsEventQuestRunning);
            }

            FormIDRemapper.FormIndexLists.Quests quest = (FormIDRemapper.FormIndexLists.Quests)worldStateService.DataService.GetQUSTIndex(missionQuest);
            if (!worldStateService.QuestManager.ActiveEventQuests.TryGetValue(quest, out EventQuestBase running) || !running.IsRunning)
                return false;

            // For a mission bound to an instance, triggers in another location block are ignored.
            // Masking off the low 14 bits makes 0x12344001 and 0x12347FFF match while 0x12348000
            // does not.
            if (running is VaultMissionBase raid && raid.Instance != 0 && (trigger.LocationId & 0xFFFFC000) != (raid.Instance & 0xFFFFC000))
                return false;

            StoryTeller.StoryTeller teller = worldStateService.StoryTellers.Get(actor.EntityId, quest);
            // Players who are not on this mission are never flagged.
            if (teller == null || !teller.Active)
                return false;

            // V96MissionBase missions skip the required-stage condition.
            int requiredStage = running is V96MissionBase ? 0 : GetIntProperty("RequiredMissionQuestStage");
            int forbiddenStage = GetIntProperty("ForbiddenMissionQuestStage");
            int completedStage = GetIntProperty("CompletedMissionQuestStage");
            // Any one condition flags the player, and a property of zero or below turns its
            // condition off. With required 20, forbidden 0 and completed 50, a player holding only
            // stage 10 is flagged by the first test. One holding 20 and 50 passes the first test
            // and is flagged by the third.
            if (requiredStage > 0 && !teller.HasStage((ushort)requiredStage))
                return true;
            if (forbiddenStage > 0 && teller.HasStage((ushort)forbiddenStage))
                return true;

            return completedStage > 0 && teller.HasStage((ushort)completedStage);
        }

        /// <summary>The mission quests listed in the vault quest's <c>VaultMissions</c> property.</summary>
        private List<uint> VaultMissions(uint vaultQuest)
        {
            ESM.Signatures.QUST vault = worldStateService.DataService.Get<ESM.Signatures.QUST>(vaultQuest);
            // Takes the first property named VaultMissions across all scripts on the quest, and
            // uses its struct array.
            var data = vault?.Virtualmachineadapter?.Scripts?
                .SelectMany(script => script.Properties ?? new List<VMAD.VmadPropertyStruct>())
                .FirstOrDefault(item => item.Propertyname == "VaultMissions")?.Data?.ScriptArray;

            List<uint> result = new List<uint>();
            foreach (VMAD.ScriptpropertiesStruct entry in data ?? new List<VMAD.ScriptpropertiesStruct>())
            {
                foreach (VMAD.VmadPropertyStruct property in entry.Properties ?? new List<VMAD.VmadPropertyStruct>())
                {
                    // Collects each struct's VaultMissionQuest form in array order, skipping form
                    // 0. With no array the list is empty.
                    if (property.Propertyname == "VaultMissionQuest" && property.Data?.ObjectData?.FormID is uint form && form != 0)
                        result.Add(form);
                }
            }

            return result;
        }

        /// <summary>The position of the first <c>VaultExitMarkers</c> marker in the vault's exterior location, or null.</summary>
        private Vector3? ExitPosition(uint vaultQuest)
        {
            ESM.Signatures.QUST vault = worldStateService.DataService.Get<ESM.Signatures.QUST>(vaultQuest);
            // The marker ref type comes from the VaultExitMarkers ref alias and the exterior from
            // the VaultExteriorLocation alias.
            uint marker = vault?.RefAliases?.FirstOrDefault(alias => alias.Name == "VaultExitMarkers")?.AliasLocationRefType ?? 0;
            uint exterior = vault?.LocAliases?.FirstOrDefault(alias => alias.Name == "VaultExteriorLocation")?.SpecificLocation ?? 0;
            // Falls back to the built-in table when the quest names no exterior location.
            if (exterior == 0)
                ExteriorLocations.TryGetValue(vaultQuest, out exterior);

            if (marker == 0 || exterior == 0)
                return null;

            // Returns the first candidate reference with at least three position components,
            // taking candidates in the order GetLocationRefTypeMarkers yields them.
            foreach (uint candidate in worldStateService.DataService.GetLocationRefTypeMarkers(exterior, new[] { marker }))
            {
                ESM.Signatures.REFR reference = worldStateService.DataService.Get<ESM.Signatures.REFR>(candidate);
                if (reference?.Position?.Length >= 3)
                    return new Vector3(reference.Position[0], reference.Position[1], reference.Position[2]);
            }

            return null;
        }
    }

    public class VaultSystemMiscQuestScript : ScriptBase
    {
        /// <summary>
        /// Each flag is set on first use, so its log line is written once per process for all
        /// instances of this class.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init()
        {
            if (!_stubLoggedInit) { _stubLoggedInit = true; Logging.Write(LogLevel.Debug, $"Init called but method is not yet present."); }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun) { _stubLoggedRun = true; Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id.ToString()}) but method is not yet present."); }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for object {TypeHelpers.ToHex(tesObject.EntityId)} but method is yet present."); }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for actor {TypeHelpers.ToHex(actor.EntityId)} but method is yet present."); }
        }

        public override void Dispose()
        {
        }

        public VaultSystemMiscQuestScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }

    }

    public class VaultSystemScript : ScriptBase
    {
        /// <summary>
        /// Each flag is set on first use, so its log line is written once per process for all
        /// instances of this class.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init()
        {
            if (!_stubLoggedInit) { _stubLoggedInit = true; Logging.Write(LogLevel.Debug, $"Init called but method is not yet present."); }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun) { _stubLoggedRun = true; Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id.ToString()}) but method is not yet present."); }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for object {TypeHelpers.ToHex(tesObject.EntityId)} but method is yet present."); }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for actor {TypeHelpers.ToHex(actor.EntityId)} but method is yet present."); }
        }

        public override void Dispose()
        {
        }

        public VaultSystemScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }

    }
}
