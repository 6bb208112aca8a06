/*
 * Writes a warning the first time each script entry point of this class runs, and otherwise has no
 * effect. Init and the three Run overloads each guard their warning with their own static flag,
 * shared across all instances. Dispose and the constructor add nothing to the base class.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Fallout 76 entity script implementation for ApplyFXToLocalPlayer.
    /// Original script: rest_scripts/scripts/systemscripts/hardcoremode/applyfxtolocalplayer.psc
    /// </summary>
    public class ApplyFXToLocalPlayer : ScriptBase
    {
        /// <summary>
        /// Class-wide flag: after any instance logs from Init, Init on every instance stays silent.
        /// </summary>
        private static bool _stubLoggedInit;
        /// <summary>
        /// Separate flags for the three Run overloads mean each overload logs its own first call.
        /// </summary>
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;
        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                // The flag is set ahead of the write, so every later call fails the check and
                // returns.
                _stubLoggedInit = true;
                Logging.Write(LogLevel.WARNING, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                // The name logged is that of the first entry in ESMData.Scripts. The peer appears
                // as its account username followed by its account id.
                Logging.Write(LogLevel.WARNING, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }
        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                // The object's entity id is written in hexadecimal.
                Logging.Write(LogLevel.WARNING, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
            }
        }
        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                // Only the actor's entity id is logged, in hexadecimal; the object argument is not
                // used.
                Logging.Write(LogLevel.WARNING, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
            }
        }
        public override void Dispose()
        {
        }

        public ApplyFXToLocalPlayer(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
