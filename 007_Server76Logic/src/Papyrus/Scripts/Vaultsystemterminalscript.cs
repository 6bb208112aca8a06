/*
 * Script entry points that do no work yet. On its first call, each of Init and the three Run
 * overloads logs a warning and then returns, and later calls return silently. Dispose is empty and
 * the constructor only forwards to ScriptBase.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System.Numerics;

namespace Server76.Logic.Papyrus.Scripts
{
    public class Vaultsystemterminalscript : ScriptBase
    {
        /// <summary>
        /// One static flag per entry point, shared by every instance of the class. Once set, that
        /// entry point logs no more warnings.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Warning, "Init called but method is not yet present.");

            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                // Logs the name of the first VMAD script entry together with the account's
                // username and id.
                Logging.Write(LogLevel.Warning, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                    new object[3] { ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString() });
            }
            return;
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Warning, "Attempted to call {0} for object {1} but method is yet present.",
                    new object[2] { ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex() });
            }
            return;
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                // Identifies the caller by the actor's entity id in hex; the object parameter goes
                // unused.
                Logging.Write(LogLevel.Warning, "Attempted to call {0} for actor {1} but method is yet present.",
                     new object[2] { ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex() });
            }

        }

        public override void Dispose()
        {

        }

        /// <summary>
        /// The VMAD data and world state service are passed through to ScriptBase unchanged.
        /// </summary>
        public Vaultsystemterminalscript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {

        }
    }
}
