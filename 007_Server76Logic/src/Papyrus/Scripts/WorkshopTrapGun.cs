/*
 * Turns the trap into a polled script whose object-only Run forwards each call to
 * TrapDamageHelper.Tick with a fixed set of constants. The peer and actor Run overloads and Init
 * write an Unimplemented entry on every call, since no once-only flags are kept here. Construction
 * just passes the data to ScriptBase.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using ESMData = Server76.Logic.ESM.SubSignatures.VMAD;

namespace Server76.Logic.Papyrus.Scripts
{
    public class WorkshopTrapGun : ScriptBase
    {
        /// <summary>
        /// Marks this script as one that asks to be polled on updates.
        /// </summary>
        public override bool PollsOnUpdate => true;

        public override void Init()
        {
            // Unlike the other workshop scripts, there is no flag, so this logs each time it is
            // called.
            Logging.Write(LogLevel.Unimplemented, "Init called but method is not yet present.");
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            Logging.Write(
                LogLevel.Unimplemented,
                "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                ESMData.Scripts[0].Scriptname.ToString(),
                session.AccountInfo.Username,
                session.AccountInfo.Id.ToString()
            );
        }

        public override void Run(TesObject tesObject)
        {
            // All tuning is passed as literal arguments, so changing trap behaviour means editing
            // these values here.
            TrapDamageHelper.Tick(worldStateService, ESMData, tesObject, 1000d, int.MaxValue, false, 0f, 1200f, false, 0f);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Logging.Write(
                LogLevel.Unimplemented,
                "Attempted to call {0} for actor {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(),
                actor.EntityId.ToHex()
            );
        }

        public override void Dispose()
        {
        }

        /// <summary>
        /// Holds no state of its own beyond what ScriptBase keeps.
        /// </summary>
        public WorkshopTrapGun(ESMData esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }
    }
}
