/*
 * Only the session-based Run does work: it sets actor value 5251147 to 1 on the session's active
 * actor. Init and the other two Run overloads write a log line on every call.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts
{
    public class CharGenPipBoyPickupScript : ScriptBase
    {
        public override void Init()
        {
            Logging.Write(LogLevel.More, "Init called but method is not yet present.");
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            // Uses session.ActiveActor, so a session with no active actor has nothing to update;
            // the third argument is false.
            session.ActiveActor.SetActorValue(5251147, 1, false);
        }

        public override void Run(TesObject tesObject)
        {
            // Logs on every call, with no once-only flag.
            Logging.Write(
                LogLevel.More,
                "Attempted to call {0} for object {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(),
                tesObject.EntityId.ToHex()
            );
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Logging.Write(
                Common.LogLevel.More,
                "Attempted to call {0} for actor {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(),
                actor.EntityId.ToHex()
            );
        }

        public override void Dispose()
        {
           
        }

        public CharGenPipBoyPickupScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {

        }
    }
}
