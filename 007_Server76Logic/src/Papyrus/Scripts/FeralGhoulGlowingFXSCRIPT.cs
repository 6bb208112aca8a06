/*
 * Starts the glowing effect by broadcasting a script remote call to every client. Only the actor
 * overload of Run sends anything. Init and the session and object overloads just write debug log
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts {
    public class FeralGhoulGlowingFXSCRIPT : ScriptBase {
        public override void Init() {
            Logging.Write(Server76.Logic.Common.LogLevel.Debug, "Init called but method is not yet present.");
        }

        /// <summary>
        /// The actor is dereferenced without a null check, so callers must pass a non-null actor.
        /// </summary>
        public override void Run(Actor actor, TesObject tesObject) {
            Logging.Write(Server76.Logic.Common.LogLevel.Info, "FeralGhoulGlowingFXSCRIPT - Starting effect on actor {0}", new object[1] {
                actor.EntityId.ToHex()
            });
            // QueueAll sends to all clients, not just the actor's session. Each parameter is a
            // tuple whose first item is a type tag byte. The actor's entity id is sent twice with
            // tag 1, followed by two zeros with tag 4.
            this.worldStateService.QueueAll(MessageTransformer.New<ScriptRMIMsgToClient>(item => item.ScriptRMIMsg = new ScriptRMIMsg() {
                m_entityId = actor.EntityId,
                m_functionName = "OnEffectStart",
                m_scriptName = "FeralGhoulGlowingFXSCRIPT",
                paramValues =
                    new List<Tuple<byte, object>>() {
                        new Tuple<byte, object>( 1, actor.EntityId),
                        new Tuple<byte, object>( 1, actor.EntityId),
                        new Tuple<byte, object>( 4, 0),
                        new Tuple<byte, object>( 4, 0)
                    }
            }), null);
        }

        /// <summary>
        /// Reads ESMData.Scripts[0] and session.AccountInfo, so it needs a non-null session and at
        /// least one script entry.
        /// </summary>
        public override void Run(AccountSession session, TesObject tesObject) {
            Logging.Write(Server76.Logic.Common.LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", new object[3] {
                this.ESMData.Scripts[0].Scriptname.ToString(),
                session.AccountInfo.Username,
                session.AccountInfo.Id.ToString()
            });
        }

        /// <summary>
        /// Also indexes ESMData.Scripts[0], so it needs at least one script entry and a non-null
        /// object.
        /// </summary>
        public override void Run(TesObject tesObject) {
            Logging.Write(Server76.Logic.Common.LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", new object[2] {
                this.ESMData.Scripts[0].Scriptname.ToString(),
                tesObject.EntityId.ToHex()
            });
        }

        public override void Dispose() {
        }

        public FeralGhoulGlowingFXSCRIPT(VMAD esmData, WorldStateService worldStateService): base(esmData, worldStateService) {
        }
    }
}
