/*
 * Init and each Run overload log a Stub-level message once and return. The guard flags are static,
 * so the once-only limit applies across all instances for the life of the process, and nothing
 * resets them.
 */
namespace Server76.Logic.Papyrus.Scripts
{
    using global::Server76.Common;
    using global::Server76.Logic.Common;
    using global::Server76.Logic.ESM.SubSignatures;
    using global::Server76.Logic.NetworkHandling;
    using global::Server76.Logic.Services.ServiceClasses;
    using global::Server76.Logic.World.Classes;

    public class lc006_poseidonplantquestscript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
    {
        /// <summary>
        /// Each flag belongs to one method; none is ever cleared, including by Dispose.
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
                Logging.Write(LogLevel.Stub, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                // The arguments are the first VMAD script name, the account username and the
                // account Id as text. The session and its AccountInfo must be non-null on the
                // first call.
                Logging.Write(LogLevel.Stub, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Stub, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                // Uses only actor.EntityId; the tesObject argument plays no part.
                Logging.Write(LogLevel.Stub, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
            }
        }

        public override void Dispose()
        {
        }
    }
}
