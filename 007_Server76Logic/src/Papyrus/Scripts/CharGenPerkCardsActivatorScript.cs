/*
 * Runs the character-generation perk cards activator. When the object is activated, it queues a
 * client call that disables the object and sets the same HavePerkCardsAv actor value that the perk
 * board sets after granting cards. It then clears the activation flag and blocks reactivation
 * until a timer re-enables the object. It grants no cards and sends no card data, and its other
 * Run overloads only log or do nothing.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.NetworkHandling;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Collections.Generic;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts
{
    public class CharGenPerkCardsActivatorScript : ScriptBase
    {
        public override void Init()
        {
            Logging.Write(LogLevel.More, "Init called but method is not yet present.");
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
        }

        public override void Run(TesObject tesObject)
        {
            if (tesObject.IsActivated)
            {
                // The client call targets this object's entity id and this script's name.
                worldStateService.QueueService.Queue(
                    tesObject.InteractingActor.Session,
                    MessageTransformer.New<ScriptRMIMsgToClient>(
                        item =>
                        {
                            item.ScriptRMIMsg = new()
                            {
                                m_entityId = tesObject.EntityId,
                                m_functionName = "ClientDisablePerkCards",
                                m_scriptName = "CharGenPerkCardsActivatorScript"
                            };
                        }
                    ),
                    null
                );

                // Only the flag is written here; GrantStartingPerkCards is not called, so
                // HasStartingPerkCards can still be false for this actor.
                tesObject.InteractingActor.SetActorValue(CharGenPerkBoardActivatorScript.HavePerkCardsAv, 1);
                // Clearing the flag keeps a repeated Run from sending the disable call again.
                tesObject.IsActivated = false;

                // CanActivate stays false until the timer callback resets it after 5 timer units.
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
        /// Passes the script data and world service to ScriptBase.
        /// </summary>
        public CharGenPerkCardsActivatorScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {

        }
    }
}
