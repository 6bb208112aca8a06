/*
 * Lets server code remove a fermenter reference. DestroySelf can spawn an explosion at the
 * fermenter, and then asks clients to run the script's DestroySelf function. The lifecycle
 * overrides do nothing.
 */
using Server76.Logic.Data.Snapshots;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class QuestsU01A_BrewingFlashFermenterRef : ScriptBase
    {
        public static void DestroySelf(WorldStateService world, TesObject fermenter, uint explosion)
        {
            if (fermenter == null)
                return;
            // An explosion id of 0 skips the explosion, but the client call is still broadcast,
            // with its flag argument set to false.
            if (explosion != 0)
                world.CreateExplosion(fermenter.EntityId, fermenter.LocationId, explosion, fermenter.Position);
            ClientScriptCalls.Broadcast(world, fermenter, "Quests:U01A_Brewing:FlashFermenterRef",
                "DestroySelf", 6000f, ClientScriptCalls.Bool(explosion != 0));
        }

        public override void Init() { }
        public override void Dispose() { }

        public QuestsU01A_BrewingFlashFermenterRef(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }
    }
}
