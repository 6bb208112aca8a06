/*
 * On spawn, plays the meter's animations according to two boolean properties. Init and Dispose do
 * nothing.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    // ElevatorMeterScript plays the meter's StartOn and/or Play01 animation when the
    // object spawns, according to its StartOn and StartMoving properties.
    public class ElevatorMeterScript : ScriptBase
    {
        public ElevatorMeterScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }

        public override void OnObjectSpawn(TesObject tesObject)
        {
            if (tesObject == null)
                return;

            // The two checks are independent. An object with both properties true receives StartOn
            // first and then Play01, each with an empty string and zero values passed unchanged.
            if (GetBooleanProperty("StartOn"))
                worldStateService.QuestManager.AnimateObject(tesObject, "StartOn", "", 0, 0);

            if (GetBooleanProperty("StartMoving"))
                worldStateService.QuestManager.AnimateObject(tesObject, "Play01", "", 0, 0);
        }

        public override void Init()
        {
        }

        public override void Dispose()
        {
        }
    }
}
