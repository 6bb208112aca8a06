/*
 * Breaks a walkway when an actor enters its footprint by handing the object to
 * TrapDamageHelper.BreakOnContact; Init and both activation-style Run overloads only write a
 * warning.
 */
using Server76.Logic.World.Classes;
using Server76.Logic.Common;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Breakable walkway: breaks on footprint contact; other entry points only log that they are not yet present.
    /// </summary>
    public class TrapBreakableWalkway : ScriptBase
    {
        /// <summary>
        /// Logs on every call, with no once-only flag.
        /// </summary>
        public override void Init() => Logging.Write(LogLevel.Warn, "Init called but method is not yet present.");
        /// <summary>
        /// Reads the session account's username and id for the message, next to the first VMAD
        /// script name.
        /// </summary>
        public override void Run(AccountSession session, TesObject tesObject) => Logging.Write(LogLevel.Warn, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());

        public override TrapVolume ContactVolume => TrapVolume.Footprint;

        /// <summary>
        /// The entering actor is not used; only the walkway object is passed on.
        /// </summary>
        public override void OnTriggerEnter(Actor actor, TesObject tesObject)
            => TrapDamageHelper.BreakOnContact(worldStateService, tesObject);
        /// <summary>
        /// Logs the actor's entity id in hex.
        /// </summary>
        public override void Run(Actor actor, TesObject tesObject) => Logging.Write(LogLevel.Warn, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());

        public override void Dispose() {}

        public TrapBreakableWalkway(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService) : base(esmData, worldStateService) {}
    }
}
