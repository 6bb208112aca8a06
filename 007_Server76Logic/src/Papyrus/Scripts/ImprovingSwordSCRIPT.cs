/*
 * Counts kills in a game global. On each actor death it reads the global named by pImprovingSword,
 * adds one, and queues the resulting update through QueueAll. The Run overloads and Dispose do
 * nothing.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.Papyrus.Scripts
{
    public class ImprovingSwordSCRIPT : ScriptBase
    {
        public override void OnActorDeath(Actor deadActor, TesObject tesObject)
        {
            uint img = GetObjectProperty("pImprovingSword");
            if (img == 0|| worldStateService.DataService.Get<GLOB>(img) == null)
                return;
            // The global must exist in the data and map to a nonzero index into
            // FormIndexLists.Globals. Because idx is unsigned, the <= 0 test rejects only 0.
            uint idx = worldStateService.DataService.GetGLOBIndex(img);
            if (idx <= 0)
                return;
            FormIndexLists.Globals g = (FormIndexLists.Globals)idx;
            // Example: a stored value of 4 becomes 5, and that new value is what gets queued.
            float next = worldStateService.GlobalValues.GetValue(g) + 1f;
            worldStateService.QueueAll(worldStateService.GlobalValues.UpdateValueByFormId(img, next));
        }

        public override void Run(AccountSession session, TesObject tesObject) { }
        public override void Run(TesObject tesObject) { }
        public override void Run(Actor actor, TesObject tesObject) { }
        public override void Dispose() { }

        public ImprovingSwordSCRIPT(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
