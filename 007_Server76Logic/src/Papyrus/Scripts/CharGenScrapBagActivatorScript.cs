/*
 * Runs the character-generation scrap bag activator. On activation it queues a client call that
 * disables the scrap bag. It then reads the leveled item list named by the
 * LL_76Chargen_Scrap_Start property of CharGenQuestScript on the char gen stage router quest and
 * adds every entry of that list to the interacting actor's inventory. Unlike the perk scripts, it
 * leaves IsActivated and CanActivate untouched. Its other Run overloads only log.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System;
using System.Collections.Generic;
using System.Linq;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts
{
    public class CharGenScrapBagActivatorScript : ScriptBase
    {
        public override void Init()
        {
            Logging.Write(LogLevel.More, "Init called but method is not yet present.");
        }

        /// <summary>
        /// Only logs, naming the first script in the record's script data and the session's
        /// username and account id.
        /// </summary>
        public override void Run(AccountSession session, TesObject tesObject)
        {
            Logging.Write(
                LogLevel.More,
                "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                ESMData.Scripts[0].Scriptname.ToString(),
                session.AccountInfo.Username,
                session.AccountInfo.Id.ToString()
            );
        }

        public override void Run(TesObject tesObject)
        {
            // Acts only while the object is flagged as activated.
            if (tesObject.IsActivated)
            {
                worldStateService.QueueService.Queue(
                    tesObject.InteractingActor.Session,
                    MessageTransformer.New<ScriptRMIMsgToClient>(
                        item =>
                        {
                            item.ScriptRMIMsg = new ScriptRMIMsg
                            {
                                m_entityId = tesObject.EntityId,
                                m_functionName = "ClientDisableScrapBag",
                                m_scriptName = "CharGenScrapBagActivatorScript"
                            };
                        }
                    )
                );

                // Resolves the form id of the leveled list through the same quest and script
                // lookup the perk board uses, matching the property by name.
                uint hsArmorListData = worldStateService.DataService.Get<QUST>(QuestsContainer.CharGenStageRouter.QuestId).Virtualmachineadapter.Scripts.Where(item => item.Scriptname == "CharGenQuestScript").FirstOrDefault()
                     .Properties.Where(item => item.Propertyname == "LL_76Chargen_Scrap_Start").FirstOrDefault().Data.ObjectData.FormID;

                var hsArmorList = worldStateService.DataService.Get<LVLI>(hsArmorListData);

                // Entries are added exactly as stored: each entry's base reference and count go
                // straight to AddItem, with no level or chance roll here. A list with entries of
                // count 3 and 5 makes two calls that add 3 and 5 items.
                foreach (var item in hsArmorList.Leveleditemlistentries)
                {
                    worldStateService.Inventories.AddItem(tesObject.InteractingActor.EntityId, item.Basedata.Reference, item.Basedata.Count, -2, true, Data.Snapshots.Structs.ItemTransferReason.Personal);
                }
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
        /// Passes the script data and world service to ScriptBase.
        /// </summary>
        public CharGenScrapBagActivatorScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {

        }
    }
}
