/*
 * Holds a placeholder script. Init and each Run overload write their "not yet present" log line
 * once per process and then return. The flags are static, so they are shared by every instance of
 * this class, and the first call from any object uses up that entry point's message.
 */
using Server76.Common;
using static Server76.Common.Extensions;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;


namespace Server76.Logic.Papyrus.Scripts
{
    // Creatures/MSiloHandScannerLoadScript.pex, 17
    public class MSiloHandScannerLoadScript : ScriptBase
    {
        /// <summary>
        /// One flag per entry point; once set it stays set, so later calls log nothing.
        /// </summary>
        static bool _stubLoggedInit;
        static bool _stubLoggedRun;
        static bool _stubLoggedRun2;
        static bool _stubLoggedRun3;

        public override void Init()
        {
            if (false == _stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Always, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (false == _stubLoggedRun)
            {
                _stubLoggedRun = true;
                // The message names the first script in ESMData and the session's account name and
                // ID.
                Logging.Write(LogLevel.Always, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", [ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString()]);
            }

        }
        public override void Run(TesObject tesObject)
        {
            if (false == _stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                // The message names the first script and the target's entity ID in hex.
                Logging.Write(LogLevel.Always, "Attempted to call {0} for object {1} but method is yet present.", [ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId)]);
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (false == _stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                // The message names the first script and the actor's entity ID in hex.
                Logging.Write(LogLevel.Always, "Attempted to call {0} for actor {1} but method is yet present.", [ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId)]);
            }
        }

        public override void Dispose() { }

        public MSiloHandScannerLoadScript(
            VMAD esmData,
            WorldStateService worldStateService)
            : base(esmData, worldStateService) { }
    }
}
