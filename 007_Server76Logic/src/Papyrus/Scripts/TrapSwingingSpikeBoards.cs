/*
 * Swinging spike boards: PollsOnUpdate returns true, and the object-only Run overload applies a
 * damage tick on each call. Activation by a session or an actor hands the trap and this script to
 * TrapDisarmHelper.Disarm instead.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class TrapSwingingSpikeBoards : ScriptBase
    {
        public override bool PollsOnUpdate => true;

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
            // session?.ActiveActor turns a null session into a null actor for the helper rather
            // than throwing here.
            TrapDisarmHelper.Disarm(
                this.worldStateService,
                this,
                session?.ActiveActor,
                tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            // Same tick and same 2000f value as TrapSpikes, but reached through this overload
            // instead of a footprint entry.
            TrapDamageHelper.Tick(
                this.worldStateService,
                this.ESMData,
                tesObject,
                2000f);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            // The actor path and the session path share one disarm routine.
            TrapDisarmHelper.Disarm(this.worldStateService, this, actor, tesObject);
        }

        public override void Dispose()
        {
            
        }

        public TrapSwingingSpikeBoards(
            VMAD esmData,
            WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {

        }
    }
}
