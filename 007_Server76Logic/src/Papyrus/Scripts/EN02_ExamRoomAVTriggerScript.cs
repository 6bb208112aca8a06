/*
 * Tracks whether a session-bound actor is inside the exam room's footprint volume. Entering sets
 * the configured actor value to 1, and leaving sets it to 0.
 */
using Server76.Logic.World.Classes;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts
{
    public sealed class EN02_ExamRoomAVTriggerScript : ScriptBase
    {
        public override TrapVolume ContactVolume => TrapVolume.Footprint;

        public override void OnTriggerEnter(Actor actor, TesObject tesObject)
        {
            SetInExamRoom(actor, inside: true);
        }

        public override void OnTriggerLeave(Actor actor, TesObject tesObject)
        {
            SetInExamRoom(actor, inside: false);
        }

        private void SetInExamRoom(Actor actor, bool inside)
        {
            uint valueId = GetObjectProperty("EN02_PlayerInExamRoomValue");
            // Nothing is written when the property resolves to 0 or the actor is not
            // session-bound.
            if (actor?.IsSessionBound == true && valueId != 0)
                actor.SetActorValue(valueId, inside ? 1f : 0f, inside, 0f, 0f, 0f, (short)(inside ? 1 : 0));
        }

        public override void Dispose()
        {
        }

        public EN02_ExamRoomAVTriggerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
