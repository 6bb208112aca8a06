/*
 * Makes every entry point of this vendor script only log that it is unimplemented. Static flags,
 * one per method and shared across all instances, let each message be written once per process;
 * after that the methods return at once. Dispose releases nothing, and the constructor forwards
 * its arguments to ScriptBase.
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
    public class WorkshopVendorParentScript : ScriptBase
    {
        /// <summary>
        /// Shared by all instances and never cleared, so the first call of each method in the whole
        /// process is the only one that logs.
        /// </summary>
        static bool _stubLoggedInit, _stubLoggedRun, _stubLoggedRun2, _stubLoggedRun3;

        public override void Init()
        {
            // Setting the flag before writing means a failed write is not retried.
            if (!_stubLoggedInit) { _stubLoggedInit = true;
            Logging.Write(
                LogLevel.Unimplemented,
                "Init called but method is not yet present."
            );
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            // A null session or empty VMAD Scripts list throws here, but only on the first call,
            // since the flag is already set.
            if (!_stubLoggedRun) { _stubLoggedRun = true;
            Logging.Write(
                LogLevel.Unimplemented,
                "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                ESMData.Scripts[0].Scriptname.ToString(),
                session.AccountInfo.Username,
                session.AccountInfo.Id.ToString()
            );
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2) { _stubLoggedRun2 = true;
            Logging.Write(
                LogLevel.Unimplemented,
                "Attempted to call {0} for object {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(),
                tesObject.EntityId.ToHex()
            );
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            // Logs the actor's entity id in hex; the TesObject argument is not read.
            if (!_stubLoggedRun3) { _stubLoggedRun3 = true;
            Logging.Write(
                LogLevel.Unimplemented,
                "Attempted to call {0} for actor {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(),
                actor.EntityId.ToHex()
            );
            }
        }

        public override void Dispose()
        {
        }

        public WorkshopVendorParentScript(ESMData esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }
    }
}
