using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts
{
    public class TrapTrigPlate : ScriptBase
    {
        public override void Init()
        {
            Logging.Write(
                LogLevel.TODO,
                "Init called but method is not yet present.");
        }

        public override void Run(
            AccountSession session,
            TesObject tesObject)
        {
            // Reads ESMData.Scripts[0] and session.AccountInfo with no checks, so it expects a
            // non-null session and at least one attached script.
            Logging.Write(
                LogLevel.TODO,
                "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                this.ESMData.Scripts[0].Scriptname.ToString(),
                session.AccountInfo.Username,
                session.AccountInfo.Id.ToString());
        }

        public override TrapVolume ContactVolume => TrapVolume.Footprint;

        public override void OnTriggerEnter(Actor actor, TesObject tesObject)
        {
            // Only tesObject and 3000d are passed; the entering actor takes no part in what fires.
            TrapDamageHelper.FireLinked(this.worldStateService, tesObject, 3000d);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            // Dereferences actor.EntityId directly, so a null actor is not tolerated here.
            Logging.Write(
                LogLevel.TODO,
                "Attempted to call {0} for actor {1} but method is yet present.",
                this.ESMData.Scripts[0].Scriptname.ToString(),
                actor.EntityId.ToHex());
        }

        public override void Dispose()
        {
            
        }

        public TrapTrigPlate(
            VMAD esmData,
            WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {

        }
    }
}
