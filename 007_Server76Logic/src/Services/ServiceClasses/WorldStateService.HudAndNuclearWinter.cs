/*
 * Sends HUD, announcement, sound and workshop-receipt messages to players, and spawns, stocks and
 * removes NPC actors for the world. Each message is built by MessageTransformer.New with a
 * delegate that fills its fields. It is then queued either for one session through
 * QueueService.Queue or for everyone through QueueAll. Message indexes pass through
 * IsClientMessageIndex, and raw uint ids also pass through TryResolveMessageIndex, before they are
 * sent. Spawned actors take ids from PoolService and are built by CreateSpawn; DespawnActor later
 * hands those ids back after a timed grace period. Leveled item lists are rolled recursively into
 * actor inventories.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Threading.Channels;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.AI.Logic;
using Server76.Logic.Common;
using Server76.Logic.Common.Attributes;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Services.ServiceClasses
{
    public partial class WorldStateService : ServiceBase
    {
        public void HUDItemUpdate(AccountSession session, uint item, uint count, bool added, bool playsound,
            bool showmessage)
        {
            // The session itself is not null-checked here, so callers must pass a live session;
            // without an active actor nothing is logged or queued.
            if (session.ActiveActor == null)
                return;
            Logging.Write(LogLevel.DEBUG, "Displaying item add to {0} for {1}, count {2}",
                session.ActiveActor.EntityId.ToHex(), item.ToString(), count);
            // The message goes only to this session's queue; the delegate copies the five
            // arguments into the message unchanged.
            QueueService.Queue(session, MessageTransformer.New<HUDItemUpdateEventMsg>(delegate(HUDItemUpdateEventMsg msgItem)
            {
                msgItem.FormID = item;
                msgItem.Count = count;
                msgItem.Added = added;
                msgItem.PlaySound = playsound;
                msgItem.ShowMessage = showmessage;
            }));
        }

        public void HUDShowHitIndicator(AccountSession session, uint targetid, uint healthdamage)
        {
            // A session with no active actor is skipped, so hit indicators are never queued for a
            // player who is not in the world.
            if (session.ActiveActor == null)
                return;
            Logging.Write(LogLevel.DEBUG, "Show HUD - Player {0} hit {1} for {2} damage",
                session.ActiveActor.EntityId.ToHex(), targetid.ToString(), healthdamage);
            QueueService.Queue(session, MessageTransformer.New<HUDShowHitIndicatorMsg>(delegate(HUDShowHitIndicatorMsg msgItem)
            {
                msgItem.TargetID = targetid;
                msgItem.HealthDamage = healthdamage;
            }));
        }

        /// <summary>
        /// True when the value is a defined message index within the range the client accepts.
        /// </summary>
        private static bool IsClientMessageIndex(MessagesForms message) =>
            (uint)message > 0u && (uint)message <= (uint)FormIndexFloats.MessageFormIndex &&
            Enum.IsDefined(message);

        /// <summary>
        /// Resolves a value to a client message index: it is used as-is when it already is one, otherwise it is
        /// treated as a MESG form id. Returns false (and logs an error) when it is neither, since sending it
        /// would disconnect the client.
        /// </summary>
        private bool TryResolveMessageIndex(uint value, string sender, out MessagesForms message)
        {
            // The raw value is first read as an index. For example, 5 is accepted as index 5 when
            // it lies in 1..MessageFormIndex and names a defined member, even if 5 is also some
            // form id.
            message = (MessagesForms)value;
            if (IsClientMessageIndex(message))
            {
                // Log when the index is also the form id of a different message, so callers can pass a typed value.
                if (value > 1u && value.TryFromFormID(out MessagesForms asFormId) && asFormId != message)
                    Logging.Write(LogLevel.INFO,
                        "{0}: {1} is both message index {2} and the form id of {3}; sending index {2}. Pass a typed MessagesForms / GetMESGIndex(form) to be unambiguous.",
                        sender, value, message, asFormId);
                // The index reading wins over the form id reading; the INFO log above only flags
                // the ambiguity and does not change the result.
                return true;
            }
            // Fallback: the value is mapped from a MESG form id to its enum member, and that
            // member must still pass the same range and defined check.
            if (value.TryFromFormID(out message) && IsClientMessageIndex(message))
                return true;
            Logging.Write(LogLevel.ERROR, "{0}: {1} (0x{1:X}) is neither a client message index (1..{2}) nor a known MESG form id; not sending (would disconnect the client).",
                sender, value, (uint)FormIndexFloats.MessageFormIndex);
            // The out value is reset so that a failed lookup never carries a half-resolved index
            // back to the caller.
            message = default;
            return false;
        }

        public void ShowHUDMessage(AccountSession session, uint messageid)
        {
            // Unlike the other per-session senders, this one tolerates a null session as well as a
            // missing actor.
            if (session?.ActiveActor == null)
                return;
            // An unresolvable id is dropped here; the helper has already logged the error, so
            // nothing more is reported.
            if (!TryResolveMessageIndex(messageid, nameof(ShowHUDMessage), out MessagesForms message))
                return;
            Logging.Write(LogLevel.DEBUG, "Displaying HUD msg to {0} for {1}",
                session.ActiveActor.EntityId.ToHex(), message.GetDescription());
            QueueService.Queue(session, MessageTransformer.New<ShowHUDMessageMsg>(delegate(ShowHUDMessageMsg msgItem)
            {
                msgItem.MessageFormID = message;
            }));
        }

        public void ShowHUDMessageAll(MessagesForms messageid)
        {
            // The argument is already typed, so there is no form id fallback; only the range and
            // defined check applies.
            if (!IsClientMessageIndex(messageid))
            {
                Logging.Write(LogLevel.ERROR, "{0}: message index {1} is not valid for the client; not sending.", nameof(ShowHUDMessageAll), (uint)messageid);
                return;
            }
            Logging.Write(LogLevel.DEBUG, "Displaying HUD msg {0} to all players.", messageid.ToString());
            // QueueAll is used instead of a per-session Queue, so no single actor is needed and
            // none is checked.
            QueueAll(MessageTransformer.New<ShowHUDMessageMsg>(delegate(ShowHUDMessageMsg msgItem)
            {
                msgItem.MessageFormID = messageid;
            }));
        }

        /// <summary>
        /// A sound descriptor index of 0 is the default when the caller gives no sound.
        /// </summary>
        public void ShowQPAnnounce(MessagesForms msgid, SoundDescriptors sounddescindex = 0u)
        {
            // An out-of-range announcement is refused before it is queued to anyone.
            if (!IsClientMessageIndex(msgid))
            {
                Logging.Write(LogLevel.ERROR, "{0}: message index {1} is not valid for the client; not sending.", nameof(ShowQPAnnounce), (uint)msgid);
                return;
            }
            QueueAll(MessageTransformer.New<QuickplayAnnounceMsg>(delegate(QuickplayAnnounceMsg msgItem)
            {
                msgItem.MessageFormID = msgid;
                msgItem.SoundDescriptorIndex = sounddescindex;
            }));
        }

        public void ShowQPAnnounceOne(AccountSession session, MessagesForms msgid,
            SoundDescriptors sounddescindex = 0u)
        {
            // Only the message index is validated; the session and its actor are not checked
            // before queuing.
            if (!IsClientMessageIndex(msgid))
            {
                Logging.Write(LogLevel.ERROR, "{0}: message index {1} is not valid for the client; not sending.", nameof(ShowQPAnnounceOne), (uint)msgid);
                return;
            }
            QueueService.Queue(session, MessageTransformer.New<QuickplayAnnounceMsg>(delegate(QuickplayAnnounceMsg msgItem)
            {
                msgItem.MessageFormID = msgid;
                msgItem.SoundDescriptorIndex = sounddescindex;
            }));
        }

        public void NotifyPlayerAddiction(AccountSession session, uint alchemyItemId)
        {
            // Without an active actor the addiction notice is neither logged nor queued.
            if (session.ActiveActor == null)
                return;
            Logging.Write(LogLevel.DEBUG, "Displaying HUD msg to {0}. Player addicted to {1}",
                session.ActiveActor.EntityId.ToHex(), alchemyItemId.ToString());
            QueueService.Queue(session, MessageTransformer.New<NotifyPlayerAddictionMsg>(delegate(NotifyPlayerAddictionMsg msgItem)
            {
                msgItem.AlchemyItemId = alchemyItemId;
            }));
        }

        /// <summary>
        /// Sets the VATS looking flag on the actor's behavior component.
        /// </summary>
        public void RequestVATSOpen(AccountSession session, RequestVATSOpen msg)
        {
            // This path only ever sets the VATS flag to true.
            if (session.ActiveActor == null) return;
            // The change is made through UpdateComponent on the behaviour component instead of a
            // direct field write.
            session.ActiveActor.UpdateComponent<RemoteServerActorBehaviorComponent>((RemoteServerActorBehaviorComponent item)
                => item.BehaviorComponent.LookingAction_InVATS = true);
        }

        public void TestSoundMsg(AccountSession session, SoundDescriptors soundId)
        {
            // session.ActiveActor is read without a null check, so the session must already have
            // an actor for the sound source id.
            QueueService.Queue(session, MessageTransformer.New<PlaySoundMsg>(delegate(PlaySoundMsg item)
            {
                item.FormID = soundId;
                item.SourceEntityID = session.ActiveActor.EntityId;
            }));
        }

        public Actor SpawnActorNear(Actor player, NPCs item = 0u)
        {
            // An NPC value of 0 means nothing to spawn, and the method returns null.
            if (item != 0)
            {
                Logging.Write(LogLevel.DEBUG, "Spawning NPC {0} near actor {1}", item.GetDescription(),
                    player?.EntityId.ToHex());
                // player is dereferenced here, so although the log line tolerates null, the method
                // needs a non-null player once an NPC is given.
                Vector3 position = player.Position;
                uint freeID = PoolService.GetFreeID(PoolTypes.NPC);
                // X and Y are each shifted by a random amount from MersenneRandom.Random(-30, 30)
                // and Z is kept. For example, a player at (100, 200, 5) could get an NPC at (117,
                // 188, 5).
                return CreateSpawn(freeID, 1923035u, false,
                    position + new Vector3(MersenneRandom.Random(-30, 30), MersenneRandom.Random(-30, 30), 0f),
                    item.ToString(), item, player, (RaceList)16, true, NPCs.MQ0402_SBSlagglerTrans, Appalachia,
                    default(Vector3), 0u, false, false, false, false, false, 0u, 0u, 0u, 0u, 0u, 150f, false,
                    false, false, 1f, 5, 50, 0);
            }

            // Reached only when item is 0.
            return null;
        }

        public void DiscoveredRegion(AccountSession session, uint locationformid)
        {
            // ActiveActor is dereferenced for logging, so the session must have an actor.
            Logging.Write(LogLevel.DEBUG, "Player {0} discovered region", session.ActiveActor.EntityId.ToHex());
            QueueService.Queue(session, MessageTransformer.New<DiscoveredRegionMsg>(delegate(DiscoveredRegionMsg item)
            {
                item.LocationFormID = locationformid;
            }));
        }

        public void ServerSendEmoteUIEvent(Actor sendingactor, uint emoteformid, byte emotemod, bool ignoreduration = true)
        {
            Logging.Write(LogLevel.DEBUG, "Informing Players that Player {0} is running emote {1} - emote animation",
                sendingactor.EntityId.ToHex(), emoteformid.ToString());
            // The emote is shown by rewriting the sender's behaviour component; the network action
            // fields are filled together so they describe one action.
            sendingactor.UpdateComponent<RemoteServerActorBehaviorComponent>((RemoteServerActorBehaviorComponent item) =>
            {
                item.BehaviorComponent.NetAction_ActionId = 0x0052409Eu;   // Emote.
                item.BehaviorComponent.NetAction_IdleFormID = emoteformid;
                item.BehaviorComponent.InEmoteState = true;
                item.BehaviorComponent.NetAction_SequenceId = 1;
                // The action is stamped with the service's current Timestamp.
                item.BehaviorComponent.NetAction_ActionTimeStamp = Timestamp;
                item.BehaviorComponent.NetAction_AnimEventId = 1023u;
            });
        }

        public int GetSpawnLevelForLocation(uint locationId)
        {
            // level stays 0 until a peer with a known player level is found.
            int level = 0;
            foreach (AccountSession peer in ActorManager.GetPeers())
            {
                // First pass: the highest level among peers standing in the requested location.
                if (peer.ActiveActor != null && peer.ActiveActor.LocationId == locationId)
                    level = Math.Max(level, peer.PlayerSession?.Level ?? 0);
            }

            // Second pass runs only when nobody at the location had a level, and takes the highest
            // level of any peer. For example, with nobody at the location and peers at levels 5
            // and 8 elsewhere, the result is 8.
            if (level == 0)
            {
                foreach (AccountSession peer in ActorManager.GetPeers())
                    level = Math.Max(level, peer.PlayerSession?.Level ?? 0);
            }

            // With no peers or no known levels the result falls back to 1, so callers never get 0.
            return (level != 0) ? level : 1;
        }

        private void ProcessLeveledItemList(LeveledItemListModel lvli, Actor actor)
        {
            LVLFFLags flags = (LVLFFLags)lvli.Flags;
            // With this flag every entry gets its own roll; without it, exactly one entry is
            // picked and rolled below.
            if (flags.HasFlag(LVLFFLags.CALCULATE_FOR_EACH_ITEM_IN_COUNT))
            {
                foreach (WS_LVLI entry in lvli.LVLIData)
                {
                    // An entry yields something only when the roll is strictly greater than its
                    // ChanceNone. With ChanceNone 25, a roll of 40 passes and a roll of 20 or 25
                    // fails.
                    int roll = MersenneRandom.Random(0, 100);
                    if (roll > entry.LVOV_ChanceNone)
                    {
                        Logging.Write(LogLevel.DEBUG,
                            "Container {0} roll resulted in {1}, Chance {2} for LVLI item {3}", actor.EntityId.ToHex(),
                            roll, (int)entry.LVOV_ChanceNone, entry.LVLO_ReferenceId.ToString());

                        // A reference that resolves to another leveled list is expanded
                        // recursively; anything else is treated as a plain item.
                        LeveledItemListModel nestedList = DataService.GetLeveledItemInfo(entry.LVLO_ReferenceId);
                        if (nestedList != null)
                        {
                            // Recursion is skipped when the nested list holds this same entry; the
                            // check looks only at the nested list's own entries.
                            if (!nestedList.LVLIData.Contains(entry))
                                ProcessLeveledItemList(nestedList, actor);
                            else
                                Logging.Write(LogLevel.DEBUG,
                                    "Container {0} contains a LVLI reference {1} that references itself, skipping.",
                                    actor.EntityId.ToHex(), entry.LVLO_ReferenceId.ToString());
                        }
                        else
                        {
                            // A stored quantity of 0 is replaced by the number of entries in the
                            // current list. For example, a 4-entry list with quantity 0 adds 4 of
                            // the item.
                            int quantity = (int)entry.LVIV_Quantity;
                            if (quantity == 0)
                                quantity = lvli.LVLIData.Count;
                            Inventories.AddItem(actor.EntityId, entry.LVLO_ReferenceId, quantity);
                        }
                    }
                    else
                    {
                        Logging.Write(LogLevel.DEBUG,
                            "Container {0} roll {2}, chance {3} resulted in no item for LVLI item {1}",
                            actor.EntityId.ToHex(), entry.LVLO_ReferenceId.ToString(), roll,
                            (int)entry.LVOV_ChanceNone);
                    }
                }

                // Returning here keeps the single-pick path below from also running for flagged
                // lists.
                return;
            }

            // One entry is chosen at random by index into LVLIData, then given its own ChanceNone
            // roll.
            int pick = MersenneRandom.Random(0, lvli.LVLIData.Count());
            int pickRoll = MersenneRandom.Random(0, 100);
            if (pickRoll > lvli.LVLIData[pick].LVOV_ChanceNone)
            {
                LeveledItemListModel pickedList =
                    DataService.GetLeveledItemInfo(lvli.LVLIData[pick].LVLO_ReferenceId);
                // A picked entry that is itself a list is expanded instead of being added as an
                // item.
                if (pickedList != null)
                {
                    ProcessLeveledItemList(pickedList, actor);
                    return;
                }

                // The same zero-quantity rule as the per-entry path applies to the picked item.
                int pickQuantity = (int)lvli.LVLIData[pick].LVIV_Quantity;
                if (pickQuantity == 0)
                    pickQuantity = lvli.LVLIData.Count;
                Inventories.AddItem(actor.EntityId, lvli.LVLIData[pick].LVLO_ReferenceId, pickQuantity);
            }
            else
            {
                Logging.Write(LogLevel.DEBUG,
                    "Container {0} roll {2}, chance {3} resulted in no item for LVLI item {1}", actor.EntityId.ToHex(),
                    lvli.LVLIData[pick].LVLO_ReferenceId.ToString(), pickRoll, (int)lvli.LVLIData[pick].LVOV_ChanceNone);
            }
        }

        public void ExitNuclearWinter(AccountSession session, RequestQuickplayExitMsg msg)
        {
            // Only players in Babylon who are still connected are handled; any other request is
            // ignored.
            if (session?.ActiveActor?.IsInBabylon != true || session.IsDisconnected)
                return;
            Logging.Write(LogLevel.DEBUG, "Player {0} requested to exit Nuclear Winter.", session.ActiveActor.EntityId.ToHex());
            // The connection-closed message is sent before Disconnect so that the client receives
            // it while the session is still open.
            session.SendConnectionClosed(11, 3);
            session.Disconnect(false, "logout");
        }

        public uint PetrifiedScorchedLoot()
        {
            // One of six fixed form ids is returned at random, based on the list's size.
            List<uint> list = new List<uint> { 3658393u, 3658385u, 3658387u, 3658386u, 3658389u, 4683171u };
            return list[MersenneRandom.Random(0, list.Count)];
        }

        public bool IsBabylonDefenseItem(uint itemId)
        {
            // Three ids count as defence items: the decoy kit, the literal id that is also
            // CreateTurret's default form, and the turret kit.
            if (new List<uint>
                {
                    AIBabylon.DecoyKitProduct,
                    3991238u,
                    AIBabylon.TurretKitProduct
                }
                .Contains(itemId))
            {
                return true;
            }

            return false;
        }

        public void CreateDecoyDummy(Vector3 position, float rotation, AccountSession session)
        {
            // The decoy is named after the player's display name, is rotated only about Z, and
            // gets no owner actor.
            Actor actor = CreateSpawn(PoolService.GetFreeID(PoolTypes.NPC), 1923035u, false, position,
                session.AccountInfo.DisplayName, NPCs.NWE_L_TurretDummy, null, (RaceList)64, true,
                NPCs.NWE_L_TurretDummy, Appalachia, new Vector3(0f, 0f, rotation), 0u, false, false, false, false,
                false, 0u, 0u, 0u, 0u, 0u, 150f, false, false, false, 1f, 5, 50, 0);
            // Every item the player has equipped gets one copy in the decoy's inventory;
            // unequipped items are left out.
            foreach (InventoryItemNetworkData allItem in session.ActiveActor.Inventory.GetAllItems())
            {
                if (allItem.IsEquipped)
                    Inventories.AddItem(actor.EntityId, allItem.ItemFormID, 1, -2, true, ItemTransferReason.RESET_ITEM_HAVOK_POS, true, false, null, true, true);
            }

            // The receipt reports a successful single build of the decoy kit, which is one of the
            // ids IsBabylonDefenseItem accepts.
            QueueService.Queue(session, MessageTransformer.New<WorkshopNetworkReceiptMessage>(delegate(WorkshopNetworkReceiptMessage item)
            {
                item.BuildCount = 1u;
                item.ItemFormID = AIBabylon.DecoyKitProduct;
                item.RequestType = 1;
                item.Status = true;
                item.Operation = 100;
                item.ErrorCode = 0;
                item.ComponentCount = 1u;
                // The list is created with capacity 1 and then given length 1 through
                // CollectionsMarshal.SetCount, so the span below has exactly one slot to write.
                List<WorkshopNetworkReceiptMessage.WorkshopComponent> list = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>(1);
                System.Runtime.InteropServices.CollectionsMarshal.SetCount(list, 1);
                // The single component is written in place through the span; its count of one
                // matches ComponentCount set above.
                System.Runtime.InteropServices.CollectionsMarshal.AsSpan(list)[0] = new WorkshopNetworkReceiptMessage.WorkshopComponent
                {
                    AvailableCount = 10,
                    RequiredCount = 10,
                    ComponentID = AIBabylon.DecoyKitProduct,
                    AvailableCountAtWorkshop = 99
                };
                item.Components = list;
            }));
        }

        public void CreateTurret(Vector3 position, float rotation, AccountSession session, uint turretForm = 3991238u)
        {
            // A turret form of 2859120 selects base object 978; any other form, including the
            // default, selects 1443.
            NPCs baseObject = (NPCs)((turretForm == 2859120) ? 978u : 1443u);
            Actor actor = CreateSpawn(PoolService.GetFreeID(PoolTypes.NPC), 2792787u, false, position,
                session.AccountInfo.DisplayName, baseObject, null, (RaceList)38, true, NPCs.NWE_L_TurretLaserDummy,
                Appalachia, new Vector3(0f, 0f, rotation), 0u, false, false, false, false, false, 0u, 0u, 0u,
                0u, 0u, 150f, false, false, false, 1f, 5, 50, 0);
            // The owner is set only when a spawn actor came back, but the receipt below is queued
            // either way.
            actor?.SetOwner(session.ActiveActor);
            QueueService.Queue(session, MessageTransformer.New<WorkshopNetworkReceiptMessage>(delegate(WorkshopNetworkReceiptMessage item)
            {
                item.BuildCount = 1u;
                // The receipt echoes turretForm as both the built item and its only component.
                item.ItemFormID = turretForm;
                item.RequestType = 1;
                item.Status = true;
                item.Operation = 100;
                item.ErrorCode = 0;
                item.ComponentCount = 1u;
                List<WorkshopNetworkReceiptMessage.WorkshopComponent> list = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>(1);
                System.Runtime.InteropServices.CollectionsMarshal.SetCount(list, 1);
                System.Runtime.InteropServices.CollectionsMarshal.AsSpan(list)[0] = new WorkshopNetworkReceiptMessage.WorkshopComponent
                {
                    AvailableCount = 10,
                    RequiredCount = 10,
                    ComponentID = turretForm,
                    AvailableCountAtWorkshop = 99
                };
                item.Components = list;
            }));
        }

        public void NWTerminalLoot(AccountSession session, uint terminalIndex, uint menuItem)
        {
            // session.ActiveActor is used unchecked, so the session must have an actor.
            Actor actor = session.ActiveActor;
            // Only menu entries 3 and 4 do anything; other values fall through without effect.
            switch (menuItem)
            {
            case 3u:
                Inventories.AddItem(actor.EntityId, 5365787u, 1);
                break;
            case 4u:
                // The active effect is applied with the player's own entity id as both source and
                // target.
                ActiveEffect(4113655u, 4113654u, actor.EntityId, actor.EntityId);
                break;
            }
        }

        public void SetWorldID(int worldId)
        {
            WorldID = worldId;
        }

        public void DeleteEntityFromPeerBase(uint entityId)
        {
            foreach (AccountSession peer in ActorManager.GetPeers())
            {
                // A peer without a processor or SendFromPrev yields null here.
                FromPreviousProcessor sendFromPrev = peer.Processor?.SendFromPrev;
                // A delete is queued when the peer has no processor state, or when that state
                // already knows the entity or has it pending, so peers that were never sent it are
                // skipped.
                if (sendFromPrev == null || sendFromPrev.HasEntity(entityId) ||
                    sendFromPrev.HasPendingEntity(entityId))
                {
                    QueueService.Queue(peer, new DeleteEntityComponent(entityId), null, false);
                }
            }
        }

        public void DespawnActor(Actor actor)
        {
            // Session-bound, already deleted and dead actors are left alone, so player actors and
            // corpses are never removed here.
            if (actor == null || actor.IsSessionBound || actor.Deleted || actor.IsDead)
                return;
            // AI is disabled and the actor is marked deleted and disabled at once; the actual
            // removal waits for the grace timer.
            actor.AI?.SetDisabled();
            actor.Delete();
            actor.Disabled = true;
            // After ActorDespawnGraceSeconds the callback removes the actor from every place that
            // tracks it.
            TimerService.CreateTimer(ActorDespawnGraceSeconds, delegate(uint id)
            {
                // Peers are told to delete the entity before it leaves ActorManager, the inventory
                // container is dropped, and the id is released.
                DeleteEntityFromPeerBase(actor.EntityId);
                ActorManager.RemoveActor(actor.EntityId, out _);
                Inventories.RemoveContainer(actor.EntityId);
                // The id came from the entity or the NPC pool; each pool ignores ids outside its range.
                PoolService.MarkAvailable(PoolTypes.ENTITY, actor.EntityId);
                PoolService.MarkAvailable(PoolTypes.NPC, actor.EntityId);
                Logging.Write(LogLevel.DEBUG, "Despawned actor {0} after cell unload", actor.EntityId.ToHex());
            }, false, false, false, 0);
        }

        public static EnumDescription GetDisplayAttributesFrom(Enum enumValue, Type enumType)
        {
            // The member is found by the value's name through reflection. First throws when
            // ToString gives no member name, such as an undefined value, and the result is null
            // when the member has no EnumDescription.
            return enumType.GetMember(enumValue.ToString()).First().GetCustomAttribute<EnumDescription>();
        }

        public CurveTable FetchCurveTable(uint curveFormID)
        {
            // Curve tables are resolved by DataService; this method only forwards the form id.
            return DataService.ResolveCurveTable(curveFormID);
        }
    }
}
