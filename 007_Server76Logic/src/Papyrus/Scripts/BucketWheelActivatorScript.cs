/*
 * Activation goes through Default2StateActivator. Session activations are forwarded, with the
 * session's active actor, to the actor overload, which calls the base implementation. Init and the
 * object-only overload each write one warning the first time they are called and otherwise do
 * nothing.
 */
namespace Server76.Logic.Papyrus.Scripts
{
    using Server76.Logic.Common;
    using Server76.Logic.ESM.SubSignatures;
    using Server76.Logic.NetworkHandling;
    using Server76.Logic.Services.ServiceClasses;
    using Server76.Logic.World.Classes;

    using Server76.Common;

    using static Server76.Common.TypeHelpers;

    public class BucketWheelActivatorScript : Default2StateActivator
    {
        public override void Init()
        {
            if (!_stubLoggedInit) { _stubLoggedInit = true; Logging.Write(LogLevel.Warning, "Init called but method is not yet present."); }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            // ActiveActor is null when the session is null, and it is passed on unchanged.
            Run(session?.ActiveActor, tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(LogLevel.Warning, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId)); }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            base.Run(actor, tesObject);
        }
        public override void Dispose()
        {
        }

        public BucketWheelActivatorScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        /// <summary>
        /// These flags are static, so every instance of this class shares them.
        /// </summary>
        static bool _stubLoggedInit;
        static bool _stubLoggedRun2;
        static bool _stubLoggedRun3;
    }
}
