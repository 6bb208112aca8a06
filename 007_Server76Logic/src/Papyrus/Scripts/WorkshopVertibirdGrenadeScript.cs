/*
 * Keeps every entry point of this script to one Unimplemented log write each. The four static
 * flags are shared by all instances, so after the first call of a method anywhere in the process
 * that method does nothing. No state is held, so Dispose is empty and the constructor only calls
 * ScriptBase.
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
    public class WorkshopVertibirdGrenadeScript : ScriptBase
    {
        /// <summary>
        /// Static rather than per instance, so spawning more objects with this script does not
        /// produce more log lines.
        /// </summary>
        static bool _stubLoggedInit, _stubLoggedRun, _stubLoggedRun2, _stubLoggedRun3;

        public override void Init()
        {
            // The flag is set before logging, so the message is attempted at most once even if the
            // write throws.
            if (!_stubLoggedInit) { _stubLoggedInit = true;
            Logging.Write(
                LogLevel.Unimplemented,
                "Init called but method is not yet present."
            );
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            // Needs ESMData.Scripts to have an entry and session.AccountInfo to be non-null, or
            // this first call throws.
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
            // Names the object by its hex entity id.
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

        public WorkshopVertibirdGrenadeScript(ESMData esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }
    }
}
