/*
 * Backs the E01F_Fasnacht_MasterOfCeremoniesScript slot with entry points that leave world state
 * untouched. Init and the three Run overloads each write one NOT_IMPLEMENTED log line the first
 * time they run, then stay silent. Dispose does nothing. The Run messages name the script from the
 * first ESMData script entry, and they also name the caller: the session's account, the object's
 * entity id or the actor's entity id.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Stub for the Papyrus script <c>E01F_Fasnacht_MasterOfCeremoniesScript</c>.
    /// Each entry point logs once that it is not yet implemented.
    /// </summary>
    public class E01F_Fasnacht_MasterOfCeremoniesScript(VMAD esmData, WorldStateService worldStateService)
            : ScriptBase(esmData, worldStateService)
    {
        /// <summary>
        /// Static fields, so the once-only guard is shared by all instances of this class for the
        /// life of the process.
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
                Logging.Write(LogLevel.NOT_IMPLEMENTED, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                // ESMData.Scripts[0] must exist for this message to be built. Username and Id come
                // from the session's AccountInfo.
                Logging.Write(LogLevel.NOT_IMPLEMENTED, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                        ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.NOT_IMPLEMENTED, "Attempted to call {0} for object {1} but method is yet present.",
                        ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.NOT_IMPLEMENTED, "Attempted to call {0} for actor {1} but method is yet present.",
                        ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }

        public override void Dispose() { }
    }
}
