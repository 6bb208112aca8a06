/*
 * Placeholder for a script whose behaviour is not implemented on the server. Every entry point
 * writes a Stub log line and returns. Four static flags, one each for Init and the three Run
 * overloads, allow each message once per process no matter how many instances exist. No game state
 * is read or changed beyond what the log messages need.
 */
namespace Server76.Logic.Papyrus.Scripts
{
    using Server76.Common;
    using Server76.Logic;
    using Server76.Logic.Common;
    using Server76.Logic.ESM.SubSignatures;
    using Server76.Logic.NetworkHandling;
    using Server76.Logic.Services.ServiceClasses;
    using Server76.Logic.World.Classes;

    /// <summary>
    /// The core class for the WL005 Death BoxMachineScript.psc script
    /// </summary>
    public class WL005_DeathBoxMachineScript : ScriptBase
    {
        /// <summary>
        /// Being static, this flag is shared by every instance of the class. Only the very first
        /// Init call across all of them logs.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        /// <inheritdoc/>
        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Stub, "Init called but method is not yet present.");
            }
        }

        /// <inheritdoc/>
        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                // Index 0 of ESMData.Scripts supplies the name, so an empty script list would
                // throw here. The username and id come from session.AccountInfo, which must be
                // set.
                Logging.Write(LogLevel.Stub, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", this.ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                // Because of the flag, only the first object ever passed in gets named in the log,
                // and later objects are not reported.
                Logging.Write(LogLevel.Stub, "Attempted to call {0} for object {1} but method is yet present.", this.ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Stub, "Attempted to call {0} for actor {1} but method is yet present.", this.ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }

        /// <inheritdoc/>
        public override void Dispose()
        {
        }

        /// <summary>
        /// Only forwards the ESM data and world state service to the base constructor.
        /// </summary>
        public WL005_DeathBoxMachineScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }
    }
}
