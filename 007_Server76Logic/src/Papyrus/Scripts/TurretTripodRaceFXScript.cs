using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts
{
    public class TurretTripodRaceFXScript : ScriptBase
    {
        /// <summary>TurretTripodRaceFXScript.psc — object-effect stub.</summary>
        private static bool _stubLoggedInit;

        /// <summary>TurretTripodRaceFXScript.psc — object-effect stub.</summary>
        private static bool _stubLoggedRun;

        /// <summary>TurretTripodRaceFXScript.psc — object-effect stub.</summary>
        private static bool _stubLoggedRun2;

        /// <summary>TurretTripodRaceFXScript.psc — object-effect stub.</summary>
        private static bool _stubLoggedRun3;

        /// <summary>
        /// Later Init calls return immediately.
        /// </summary>
        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;

                Logging.Write(
                    LogLevel.TODO,
                    "Init called but method is not yet present.");
            }
        }

        public override void Run(
            AccountSession session,
            TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;

                // Logged for the first session only; it dereferences session.AccountInfo and
                // ESMData.Scripts[0], so both are expected to be present.
                Logging.Write(
                    LogLevel.TODO,
                    "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                    this.ESMData.Scripts[0].Scriptname.ToString(),
                    session.AccountInfo.Username,
                    session.AccountInfo.Id.ToString());
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;

                // The object overload has its own flag and logs the entity id once, regardless of
                // the other overloads.
                Logging.Write(
                    LogLevel.TODO,
                    "Attempted to call {0} for object {1} but method is yet present.",
                    this.ESMData.Scripts[0].Scriptname.ToString(),
                    tesObject.EntityId.ToHex());
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;

                // The actor overload dereferences actor.EntityId only on its first, logged call.
                Logging.Write(
                    LogLevel.TODO,
                    "Attempted to call {0} for actor {1} but method is yet present.",
                    this.ESMData.Scripts[0].Scriptname.ToString(),
                    actor.EntityId.ToHex());
            }
        }

        public override void Dispose()
        {
            
        }

        public TurretTripodRaceFXScript(
            VMAD esmData,
            WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {

        }
    }
}
