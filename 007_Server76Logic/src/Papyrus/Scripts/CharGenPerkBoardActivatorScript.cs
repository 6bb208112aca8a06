/*
 * Runs the character-generation perk board activator on the server. On activation it rebuilds the
 * interacting actor's Babylon and standard perk card inventories from form lists named by
 * properties of CharGenQuestScript on the char gen stage router quest. It applies each standard
 * card, queues the standard card list to the client as a large data transfer, sets the
 * HavePerkCardsAv actor value and saves Babylon state. Run(TesObject) then queues client script
 * calls that open the perks menu and disable the board, and it blocks reactivation until a timer
 * fires. CharGenPerkCardsActivatorScript writes the same actor value.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Structs;
using System;
using System.Collections.Generic;
using System.Linq;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts
{
    public class CharGenPerkBoardActivatorScript : ScriptBase
    {
        public override void Init()
        {
            Logging.Write(LogLevel.More, "Init called but method is not yet present.");
        }

        /// <summary>
        /// This overload does nothing; activation is handled by Run(TesObject).
        /// </summary>
        public override void Run(AccountSession session, TesObject tesObject)
        {
        }

        /// <summary>
        /// Actor value set to 1 once starting cards are granted; CharGenPerkCardsActivatorScript
        /// also sets it.
        /// </summary>
        public const uint HavePerkCardsAv = 3958584;
        /// <summary>
        /// Returns true if either inventory holds at least one card; a null actor or a null
        /// dictionary counts as zero, so this returns false instead of throwing.
        /// </summary>
        public static bool HasStartingPerkCards(Actor actor) => (actor?.PerkCardsInventory?.Count ?? 0) > 0 || (actor?.BabylonPerkCardsInventory?.Count ?? 0) > 0;

        public static void GrantStartingPerkCards(WorldStateService world, Actor actor)
        {
            // Returns with nothing changed when the world or the actor's session is missing,
            // because every later step queues to or saves that session.
            if (world == null || actor?.Session == null)
                return;

            // Both starting lists come from object properties of CharGenQuestScript in this
            // quest's script data, which are looked up by property name.
            var qust = world.DataService.Get<QUST>(QuestsContainer.CharGenStageRouter.QuestId);
            var vmad = qust.Virtualmachineadapter;

            var propBabylon = vmad.Scripts.Where(item => item.Scriptname == "CharGenQuestScript").FirstOrDefault()
                .Properties.Where(item => item.Propertyname == "BabylonStartingPerkCardsList").FirstOrDefault();
            uint babylonListId = propBabylon.Data.ObjectData.FormID;
            var babylonList = world.DataService.Get<FLST>(babylonListId);
            if (babylonList != null)
            {
                // Handles start at 1 and rise by one per card, so a three-entry list gives handles
                // 1, 2 and 3; the dictionary is replaced, which drops any Babylon cards the actor
                // held before.
                ushort handle = 1;
                actor.BabylonPerkCardsInventory = new Dictionary<ushort, PerkCard>();
                foreach (var cardId in babylonList.Formids)
                {
                    // Babylon cards are stored as equipped at rank 1 but are not applied through
                    // perkCardHandler and are not part of the packet built below.
                    actor.BabylonPerkCardsInventory.TryAdd(handle++, new PerkCard
                    {
                        PerkCardIndex = world.DataService.GetPCRDIndex(cardId),
                        PerkCardFormID = cardId,
                        Rank = PerkCardRank.Rank1,
                        Foil = false,
                        Shared = false,
                        State = PerkCardState.Equipped
                    });
                }
            }

            var prop = vmad.Scripts.Where(item => item.Scriptname == "CharGenQuestScript").FirstOrDefault()
                .Properties.Where(item => item.Propertyname == "StartingPerkCardsList").FirstOrDefault();
            uint listId = prop.Data.ObjectData.FormID;

            var formList = world.DataService.Get<FLST>(listId);
            if (formList != null)
            {
                // Numbering restarts at 1 here, so standard handles are independent of Babylon
                // handles and can repeat the same values.
                ushort handle = 1;
                actor.PerkCardsInventory = new Dictionary<ushort, PerkCard>();
                foreach (var cardId in formList.Formids)
                {
                    actor.PerkCardsInventory.TryAdd(handle++, new PerkCard()
                    {
                        PerkCardIndex = world.DataService.GetPCRDIndex(cardId),
                        PerkCardFormID = cardId,
                        Rank = PerkCardRank.Rank1,
                        Foil = false,
                        Shared = false,
                        State = PerkCardState.Equipped
                    });

                    // Each standard card's effects are applied at rank 1 as it is added, in list
                    // order.
                    world.perkCardHandler.ApplyPerkCards(actor.Session, cardId, PerkCardRank.Rank1);
                }
            }

            List<PerkCardNetworkData.PerkCardNetworkDataInventoryItem> perkCardList =
                [];

            // Builds the packet from PerkCardsInventory; if the standard list was not found, this
            // sends whatever inventory the actor already had.
            foreach (var card in actor.PerkCardsInventory)
            {
                perkCardList.Add(new PerkCardNetworkData.PerkCardNetworkDataInventoryItem()
                {
                    PerkCardState = (byte)card.Value.State,
                    Foil = false,
                    Handle = card.Key,
                    PerkCardIndex = card.Value.PerkCardIndex,
                    Rank = (byte)card.Value.Rank
                });
            }

            // Always send a change packet, even if the list is empty.
            world.QueueService.Queue(
                actor.Session,
                MessageTransformer.New<StartLargeDataTransferMsg>(
                    item =>
                    {
                        // ClearInventory is false, so the client gets these entries as changes; no
                        // shared card and no opened pack data are sent, and Foil goes out as false
                        // whatever the stored value is.
                        item.TransferType = LargeDataTransferTypes.PerkCards;
                        item.DataStream = new LargeDataPerkCardChanges()
                        {
                            Data = new PerkCardNetworkData()
                            {
                                ClearInventory = false,
                                InventoryCount = (ushort)perkCardList.Count(),
                                InventoryList = perkCardList,
                                SharedPerkCardHandle = 0,
                                OpenedCardPackData = new List<PerkCardNetworkData.BGSPackCardData>(),
                                OpenedCardPackDataChanged = false,
                                OpenedCardPackDataCount = 0
                            }
                        };
                    }
                ));

            // The flag is set only after the packet is queued, so HavePerkCardsAv reads 1 only
            // once granting has run this far.
            actor.SetActorValue(HavePerkCardsAv, 1f);

            // Saves Babylon state for the session after both inventories are rebuilt.
            world.SaveService.SaveBabylonState(actor.Session);
        }

        public override void Run(TesObject tesObject)
        {
            // Acts only while the object is flagged as activated; otherwise the call has no
            // effect.
            if (tesObject.IsActivated)
            {
                // Granting comes first, so the perk card packet is queued ahead of the client call
                // that opens the perks menu.
                GrantStartingPerkCards(worldStateService, tesObject.InteractingActor);

                worldStateService.QueueService.Queue(
                    tesObject.InteractingActor.Session,
                    MessageTransformer.New<ScriptRMIMsgToClient>(
                        item =>
                        {
                            // Both client calls target this object's entity id under the board's
                            // script name: first the perks menu is shown, then the board is
                            // disabled.
                            item.ScriptRMIMsg = new()
                            {
                                m_entityId = tesObject.EntityId,
                                m_functionName = "ClientDisplayPerksMenu",
                                m_scriptName = "CharGenPerkboardActivatorScript"
                            };
                        }
                    )
                );

                worldStateService.QueueService.Queue(
                    tesObject.InteractingActor.Session,
                    MessageTransformer.New<ScriptRMIMsgToClient>(
                        item =>
                        {
                            item.ScriptRMIMsg = new()
                            {
                                m_entityId = tesObject.EntityId,
                                m_functionName = "ClientDisablePerkBoard",
                                m_scriptName = "CharGenPerkboardActivatorScript"
                            };
                        }
                    )
                );

                MessageTransformer.New<AddMusicTypeOnClient>(
                    item =>
                    {
                        item.MusicType = 137;
                    }
                );

                // Clearing the flag stops a repeated Run call from granting and messaging again.
                tesObject.IsActivated = false;

                // Activation stays blocked until the timer callback sets CanActivate back to true
                // after 5 timer units.
                worldStateService.ObjectManager[tesObject.EntityId].CanActivate = false;

                worldStateService.TimerService.CreateTimer(5, (id) =>
                {
                    worldStateService.ObjectManager[tesObject.EntityId].CanActivate = true;
                });
            }
        }

        /// <summary>
        /// Only logs, naming the first script in the record's script data and the actor's entity id
        /// in hex.
        /// </summary>
        public override void Run(Actor actor, TesObject tesObject)
        {
            Logging.Write(
                Common.LogLevel.More,
                "Attempted to call {0} for actor {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(),
                actor.EntityId.ToHex()
            );
        }

        public override void Dispose()
        {
        }

        /// <summary>
        /// Passes the script data and world service to ScriptBase, which exposes them as ESMData
        /// and worldStateService.
        /// </summary>
        public CharGenPerkBoardActivatorScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
