namespace Server76.Logic.Services.ServiceClasses;

using global::Server76.Common;
using global::Server76.Common.Common;
using global::Server76.Logic.Common;
using global::Server76.Logic.Data.Snapshots;
using global::Server76.Logic.Data.Snapshots.Components;
using global::Server76.Logic.Data.Snapshots.Messages;
using global::Server76.Logic.Data.Snapshots.Models;
using global::Server76.Logic.ESM.Signatures;
using global::Server76.Logic.ESM.SubSignatures;
using global::Server76.Logic.NetworkHandling;
using global::Server76.Logic.QuestsContainer;
using global::Server76.Logic.Services;
using global::Server76.Logic.Services.ServiceClasses;
using global::Server76.Logic.World.Classes;
using global::Server76.Logic.World.Managers;
using System.Numerics;


/// <summary>
/// The purpose of World State is to exchange information on what object A needs
/// regarding object B.  Examples here, add that an object is siting or dead
/// setting that an object is disabled
/// effectively the objects themselves are dumber than a door knob.
/// It is on world state and its systems to make the decisions for these
/// objects on how they react to each other and the player.
/// </summary>
public partial class WorldStateService : ServiceBase
{
    private void idNetNetworkDiagnostic(AccountSession session, idNetNetworkDiagnostics msg)
    {
        Logging.Write(LogLevel.Warning, "Client sent idNetNetworkDiagnostics {0}", [msg.ToString()]);

        session.ApplyNetworkDiagnostics(msg);
    }

    private void DialogueNetworkRMPlayStopHolotape(AccountSession session, DialogueNetworkRMPlayStopHolotapeMessage msg)
    {

        Logging.Write(LogLevel.Info, "DialogueNetworkRMPlayStopHolotapeMessage {0}", [msg.ToString()]);

        if (msg.bStart)
        {
            StoryTellers.StartHolotapeContainerQuest(msg.NoteFormID);

            if (session?.ActiveActor != null)
            {
                StoryTellers.NotifyBookRead(session.ActiveActor, msg.NoteFormID);
                _76CharGen_ReclamationDay.OnHolotapePlayed(session.ActiveActor, msg.NoteFormID);
            }


        }

        if (msg.bStart)
        {
            global::Server76.Logic.Papyrus.HolotapeScriptRunner.Play(this, session, msg.NoteFormID);
        }
        else
        {
            global::Server76.Logic.Papyrus.HolotapeScriptRunner.End(this, session, msg.NoteFormID);
        }

        HolotapeSceneModel holotapeData = DataService.GetHolotapeData(msg.NoteFormID);
        if (holotapeData != null)
        {
            foreach (SceneDialogueData dialog in holotapeData.SceneDialogue)
            {
                void queueDialog(uint info)
                {
                    QueueService.Queue(session, MessageTransformer.New<DialogueNetworkRMSayTopicInfoMessage>(item =>
                    {
                        item.TopicInfoFormID = info;
                        item.SpeakerEntityID = session.ActiveActor.EntityId;
                        item.TargetEntityID = session.ActiveActor.EntityId;
                    }));
                }

                TopicToInfoData dialogueData = DataService.GetDialogueData(dialog.DialogueTopicId);
                foreach (uint info in dialogueData.InfoId)
                {
                    Logging.Write(LogLevel.Info, "Playing Dialog {0}", [info.ToString()]);
                    queueDialog(info);
                }
            }

            QueueService.Queue(session, MessageTransformer.New<DialogueNetworkRMAckHolotapeMessage>(item =>
            {
                item.HolotapeTaken = msg.bStart;
            }));
        }
        else
        {
            Logging.Write(LogLevel.Info, "Holotape data not found for {0}", [msg.NoteFormID.ToHex()]);
        }

    }

    private void ProcessPlayerStatus(AccountSession session, PlayerStatusMsg msg)
    {
        bool wasPacifist = session.ActiveActor.GetComponent<PlayerCoreSnapshotComponent>().IsPacifist;
        if (msg.StatusMsgKind == 1)
        {
            session.ActiveActor.UpdateComponent<PlayerCoreSnapshotComponent>(item =>
            {
                item.IsPacifist = msg.Enable;
            });
            Logging.Write(LogLevel.Info, "Player {0}, changed pacifist from {1} to {2}", new[] {
                session.ActiveActor.EntityId.ToHex(),
                wasPacifist.ToString(),
                msg.Enable.ToString()
            }
            );
            RequestPlayerSave(session.ActiveActor, "pacifist mode changed", 2d);
        }

        Logging.Write(LogLevel.Info, "Player {0} requests to update {1} to {2}. Msg output {3}", new[] {
            session.ActiveActor.EntityId.ToHex(),
            msg.StatusMsgKind.ToString(),
            msg.Enable.ToString(),
            msg.ToString()
        }
        );
    }

    private void PlayerStartPickingLock(AccountSession session, PlayerStartPickingLockMsg msg)
    {
        Logging.Write(LogLevel.Info, "Check if locked? {0} ", new[] {
            msg.LockTargetEntityID.ToHex(),
        });
    }
    private void PlayerPickedLock(AccountSession session, PlayerPickedLockMsg msg)
    {
        Logging.Write(LogLevel.Info, "Player picked lock on {0}", new[] {
            msg.LockTargetEntityID.ToHex(),
        });

        WorldSpaceModel data = DataService.QueryByFormID(msg.LockTargetEntityID);
        uint baseForm = data?.referenceFormID ?? ObjectManager[msg.LockTargetEntityID]?.ReferenceFormID ?? 0;
        ObjectManager.TrackObject(msg.LockTargetEntityID, 0, baseForm, signature: WorldSpaceSignature.TESObjectREFR)
            .UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
            {
                item.BaseObjectID = baseForm;
                item.Scale = 1f;
                item.Count = 1;
                item.Disabled = false;
                item.Deleted = false;
                item.DisableFade = false;
                item.Locked = false;
                item.Open = true;
            });

        ChallengeManager?.RecordStat(session.ActiveActor, "Locks Picked", 1,
            ChallengeTarget.Form(baseForm));

        // picking an organiser's lock = opening it; open the inventory so the
        // client syncs the now-readable contents (mirrors PlayerUnlockedWithKey).
        if (baseForm != 0 && DataService.GetSignatureByFormID(baseForm)?.Signature == WorldSpaceSignature.TESObjectCONT)
        {
            Inventories.RequestInventorySync(session, new RequestInventorySyncMsg()
            {
                ContainerEntityId = msg.LockTargetEntityID,
                ForceFullSync = true
            });
        }
    }

    internal bool TryUnlockWithHeldKey(Actor actor, uint targetEntityId, REFR authoredRef)
    {
        uint keyFormId = authoredRef?.Lockdata?.Key ?? 0;
        if (actor == null || targetEntityId == 0 || keyFormId == 0 ||
            (actor.Inventory?.GetItem(keyFormId)?.Count ?? 0) == 0)
        {
            return false;
        }

        TesObject targetObject = ObjectManager[targetEntityId]
            ?? ObjectManager.TrackObject(targetEntityId, 0, authoredRef.Reference, signature: WorldSpaceSignature.TESObjectREFR);
        targetObject?.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
        {
            item.Locked = false;
            item.LockLevel = LockLevel.Unlocked;
        });
        Logging.Write(LogLevel.Info, "Actor {0} unlocked {1} with key {2}",
            actor.EntityId.ToHex(), targetEntityId.ToHex(), keyFormId.ToHex());
        return true;
    }

    private void PlayerUnlockedWithKey(AccountSession session, PlayerUnlockedWithKeyMsg msg)
    {
        Actor actor = session?.ActiveActor;
        uint targetEntityId = msg.LockTargetEntityID;
        TesObject targetObject = ObjectManager[targetEntityId];
        REFR authoredRef = DataService.Get<REFR>(targetEntityId)
            ?? (targetObject != null && targetObject.originalFormID != 0 && targetObject.originalFormID != targetEntityId
                ? DataService.Get<REFR>(targetObject.originalFormID)
                : null);
        if (!TryUnlockWithHeldKey(actor, targetEntityId, authoredRef))
        {
            Logging.Write(LogLevel.Info, "Ignored key unlock of {0} by {1}: no lock key carried",
                targetEntityId.ToHex(), actor?.EntityId.ToHex());
            return;
        }

        uint referenceFormId = authoredRef?.Reference ?? targetObject?.ReferenceFormID ?? 0;
        if (referenceFormId != 0 && DataService.GetSignatureByFormID(referenceFormId)?.Signature == WorldSpaceSignature.TESObjectCONT)
        {
            Inventories.RequestInventorySync(session, new RequestInventorySyncMsg()
            {
                ContainerEntityId = targetEntityId,
                ForceFullSync = true
            });
        }
    }

    private void BreakLockpick(AccountSession session, BreakLockpickMsg msg)
    {
        Inventories.RemoveSome(session.ActiveActor.EntityId, 0x0000000Au, 1);

        Logging.Write(LogLevel.Info, "Player broke lock pick on door {0}, remove lockpick from inventory", new[] {
           msg.LockTargetEntityID.ToHex()
        });
    }

    public HolidayDecorations Holidays { get => holidays ??= new(this); }

    public TesObject GetObject(uint formId)
    {
        return ObjectManager[formId]
            // not tracked yet: materialize it at its authored position.
            ?? CellManager.MaterializeHoldingCellReference(formId);
    }

    /// <summary>
    /// Create a new 3 dimensional vector (X=width,Y=Depth,Z=Height)
    /// </summary>
    /// <param name="x">Width</param>
    /// <param name="y">Height</param>
    /// <param name="z">Depth</param>
    /// <returns>a vector structure</returns>
    public Vector3 GetVector3(float x, float y, float z)
    {
        return new(x, y, z);
    }

    public CellGrid GetCell(int x, int y)
    {
        return new(x, y);
    }

    public void SkyTesting(uint region, WeatherTypes weather, bool dynamic = false, float dynamicX = 0.0f, float dynamicY = 0.0f, uint radius = 0)
    {
        WeatherManager.SetWeather(region, weather, dynamic, dynamicX, dynamicY, radius);
    }

    public void MusicTypeTesting(AccountSession session, uint musictypeid)
    {
        QueueService.Queue(session, MessageTransformer.New<AddMusicTypeOnClient>(item =>
        {
            item.MusicType = musictypeid;
        }));
    }

    /// <summary>
    /// Send to ALL peers, with optional skip
    /// </summary>
    /// <param name="message"></param>
    /// <param name="skipPeers"></param>
    public void QueueAll(BaseGameNetworkMessage message, List<Actor> skipPeers = null)
    {
        foreach (AccountSession peer in ActorManager.GetPeers())
        {
            if (peer != null && !peer.IsDisconnected)
            {
                if (skipPeers?.Contains(peer.ActiveActor) == true)
                {
                    continue;
                }

                if (peer.ActiveActor?.IsAI ?? false)
                {
                    continue;
                }

                QueueService.Queue(peer, message);
            }

        }
    }

    /// <summary>
    /// Deliver <paramref name="message"/> to every peer whose active player is within
    /// <paramref name="radius"/> world units of <paramref name="position"/> (cell-scale
    /// proximity, unlike ZoneClients's zone grid). Returns whether any peer was reached.
    /// </summary>
    public bool QueueAllInRange(System.Numerics.Vector3 position, float radius, BaseGameNetworkMessage message,
        List<Actor> skipPeers = null, uint? requireEntityBase = null)
    {
        bool anyDelivered = false;
        foreach (AccountSession peer in ActorManager.GetPeers())
        {
            if (peer != null && !peer.IsDisconnected)
            {
                if (skipPeers?.Contains(peer.ActiveActor) == true)
                {
                    continue;
                }

                if (peer.ActiveActor?.IsAI ?? false)
                {
                    continue;
                }

                if (requireEntityBase.HasValue && !peer.HasBaseOf(requireEntityBase.Value))
                {
                    continue;
                }

                if (peer.ActiveActor != null &&
                    System.Numerics.Vector3.Distance(position, peer.ActiveActor.Position) <= radius)
                {
                    QueueService.Queue(peer, message);
                    anyDelivered = true;
                }
            }
        }

        return anyDelivered;
    }

    /// <summary>
    /// Hand an active effect over to the effects manager.
    /// </summary>
    public void ActiveEffect(
        // framework artifact for managing active effects
        uint effectid,
        // original spell that caused this effect
        uint sourcespellid,
        // target of the actor value
        uint targetid,
        // original casting entity id
        uint caster,

        // should be the formid to the same mgef used in ActorValueDisplacementEffect
        // this is what we'll use to track the value
        // removing when the active effect expires; 0 when nothing is tracked
        uint displacementSpellID = 0,
        // set this if the model for the caster should have a visual effect
        // used by the client
        uint effectentity = 0xffffffff,

        // used by the client
        // if spell, voice, scroll etc
        CastingSource magicSystemCastingSource = CastingSource.Spell,

        // used by the client
        // not sure of use
        bool hascaster = false,
        // used by the client
        // not sure of use
        bool hasconditions = false,

        // index in idEffects list of the spell
        uint effectitemindex = 0,
        // not sure of use, always true in the
        // client code, doesn't check parsed condition list of
        // records
        bool conditionstrue = false,
        // the duration of the effect
        uint duration = 0,

        // if the spell is configured using magnitude, it will be here
        // never seen it above 1000 in testing so far
        float magnitude = 0.0f,

        // not sure of use, 0 from client tests
        // milliseconds from duration
        uint elapsed = 0,

        // what actorvalue index and must match the displacementSpellID
        // Note january: i decided, as good coders, to ID the spells in
        // the server with the AVIF results, rather than the original SPEL FormID.
        // so why not send the actual ActorValue FormID.
        dynamic AVIFModified = null,
        bool AddToActorValue = false
        )
    {
        EffectsManager.ActiveEffect(effectid, sourcespellid, targetid, caster, displacementSpellID, effectentity, magicSystemCastingSource, hascaster, hasconditions, effectitemindex, conditionstrue, duration, magnitude, elapsed, AVIFModified, AddToActorValue);
    }

    /// <summary>
    /// Effect manager removal method, also removes the value
    /// instantly without delay
    /// </summary>
    /// <param name="actor">the actor with the effect</param>
    /// <param name="effectid">the effect id used to add an effect</param>
    /// <param name="sourcespellid">the entity id this came from</param>
    public void RemoveActiveEffect(Actor actor, uint effectid, uint sourcespellid)
    {
        EffectsManager.RemoveActiveEffect(actor, effectid);
    }

    public void AddInstantEffect(Actor actor, uint caster, uint spell, uint sourceId = 0, CastingSource castingSource = CastingSource.Spell, float magnitude = 0, uint effindex = 0, Action callback = null, uint target = 0)
    {
        EffectsManager.AddInstantEffect(actor, caster, spell, sourceId, castingSource, magnitude, effindex, callback, target);
    }

    private bool TryAuthoredLaserGridAccess(Actor actor, uint gridRef, out bool allowed)
    {
        allowed = false;
        VMAD gridScripts = DataService.Get<REFR>(gridRef)?.Virtualmachineadapter;
        VMAD.ScriptStruct script = gridScripts?.Scripts?.FirstOrDefault(value =>
            string.Equals(value.Scriptname, "LaserGridScript", StringComparison.OrdinalIgnoreCase));
        (uint perk, int minimum)? vaultRequirement = World.Babylon.Vault51Access.LaserGridRequirement(gridScripts);
        if (vaultRequirement != null)
        {
            allowed = actor != null
                && actor.TryGetDisplayValue(vaultRequirement.Value.perk, out float vaultValue)
                && vaultValue >= vaultRequirement.Value.minimum;
            Logging.Write(LogLevel.Info,
                "Laser grid {0:X8}: required AV {1:X8} minimum {2}, allowed {3}",
                gridRef, vaultRequirement.Value.perk, vaultRequirement.Value.minimum, allowed);
            return true;
        }

        VMAD.ScriptStruct baseScript = DataService.Get<ACTI>(DataService.Get<REFR>(gridRef)?.Reference ?? 0)?
            .Virtualmachineadapter?.Scripts?.FirstOrDefault(value =>
                string.Equals(value.Scriptname, "LaserGridScript", StringComparison.OrdinalIgnoreCase));

        var findProperty = (string name) =>
            script?.Properties?.FirstOrDefault(value =>
                string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase)) ??
            baseScript?.Properties?.FirstOrDefault(value =>
                string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase));

        uint property(string name) =>
            script?.Properties?.FirstOrDefault(value =>
                string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.ObjectData?.FormID ??
            baseScript?.Properties?.FirstOrDefault(value =>
                string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.ObjectData?.FormID ??
            0;

        if (actor == null)
        {
            return false;
        }

        uint disableGlobal = property("DisableAccessRestrictions");
        if (disableGlobal != 0)
        {
            GLOB global = DataService.Get<GLOB>(disableGlobal);
            if ((global?.Fltv ?? 0f) != 0f)
            {
                allowed = true;
                return true;
            }
        }

        var checks = new List<(string reward, bool present)>();
        uint quest = property("CompletedQuest");
        if (quest != 0)
        {
            checks.Add(("quest", actor.completedQuestIndexes.Contains(DataService.GetQUSTIndex(quest))));
        }

        uint keyword = property("requiredKeyword");
        if (keyword != 0)
        {
            checks.Add(("keyword", actor.HasKeyword("0x" + keyword.ToString("X8")) ||
                StoryTellers?.ActorHasActiveQuestKeyword(actor, keyword) == true ||
                (actor.Inventory?.GetAllItems() ?? Enumerable.Empty<InventoryItemNetworkData>())
                    .Any(item => DataService.GetRawKeywords(item.ItemFormID)?.Contains(keyword) == true)));
        }

        uint item = property("RequiredItem");
        if (item != 0)
        {
            checks.Add(("item", (actor.Inventory?.GetItemCount(item) ?? 0) != 0));
        }

        uint faction = property("RequiredFaction");
        if (faction != 0)
        {
            checks.Add(("faction", actor.Factions?.Any(value => value.FormID == faction) == true));
        }

        uint actorValue = property("RequiredActorValue");
        if (actorValue != 0)
        {
            int requiredValue = findProperty("RequiredActorValueValue")?.Data?.Int32Data ?? 1;
            checks.Add(("actorvalue", actor.TryGetDisplayValue(actorValue, out float currentValue) && currentValue >= requiredValue));
        }

        uint objectKeyword = property("RequiredObjectKeyword");
        if (objectKeyword != 0)
        {
            TesObject gridObject = ObjectManager.TryGet(gridRef);
            checks.Add(("objectkeyword",
                QuestManager.QuestObjectHasKeyword(gridObject, gridObject?.ReferenceFormID ?? 0, objectKeyword) == true ||
                (gridObject != null && DataService.GetRawKeywords(gridObject.ReferenceFormID).Contains(objectKeyword))));
        }

        if (checks.Count == 0)
        {
            return false;
        }

        bool useOr = findProperty("UseORConditions")?.Data?.BooleanData ?? true;
        allowed = useOr ? checks.Any(check => check.present) : checks.All(check => check.present);
        Logging.Write(LogLevel.Debug, "Laser grid {0:X8}: player {1:X8} {2} ({3}) allow={4}",
            gridRef, actor.EntityId, string.Join(", ", checks.Select(check => $"{check.reward}={check.present}")), useOr ? "any" : "all", allowed);
        return true;
    }

    public void Teleport(Actor actor, Vector3 position, bool withinSameCell = false)
    {
        CellManager.Teleport(actor, position, withinSameCell);
    }

    public void TeleportCell(Actor actor, uint locationId)
    {
        CellManager.TeleportCell(actor, locationId);
    }

    public void TeleportCell(Actor actor, Vector3 position, uint locationId = Appalachia)
    {
        CellManager.TeleportCell(actor, position, locationId);
    }

    public void TeleportCell(Actor actor, uint locationId, Vector3 position, bool withinSameCell = false)
    {
        CellManager.TeleportCell(actor, locationId, position, withinSameCell);
    }

    public void TeleportCell(Actor activeActor, string cellName)
    {
        CellManager.TeleportCell(activeActor, cellName);
    }

    public void MoveWithinCell(Actor actor, Vector3 position, Action callback = default)
    {
        CellManager.MoveWithinCell(actor, position, callback);
    }

    public void SendActivateOK(uint targetObjectEID, Actor actor, ActivationResult evalResult,
        ActivationResult requestResult)
    {
        ActivateManager.SendActivateOK(targetObjectEID, actor, evalResult, requestResult);
    }

    public void TransportToDoor(Actor actor, uint formId)
    {
        ActivateManager.TransportToDoor(actor, formId);
    }
}
