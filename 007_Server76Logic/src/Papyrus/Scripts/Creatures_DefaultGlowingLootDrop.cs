/*
 * On death, grants one roll of the GlowingLootList leveled list at the actor's combat level, for a
 * dead actor that is not session-bound.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class Creatures_DefaultGlowingLootDrop : ScriptBase
    {
        public override void OnActorDeath(Actor actor, TesObject host)
        {
            if (actor == null || actor.IsSessionBound || !actor.IsDead || actor.GlowingLootGranted)
                return;

            var lootList = worldStateService.DataService.Get<ESM.Signatures.LVLI>(GetObjectProperty("GlowingLootList"));
            if (lootList == null)
                return;

            // The flag is set only after the list is found, so a missing list lets a later call
            // try again, while a granted roll blocks every repeat.
            actor.GlowingLootGranted = true;
            worldStateService.Inventories.ProcessLeveledItemList(
                lootList, actor.EntityId, actor.CombatLevel, false, 1f, actor, false, 0);
        }
        public override void Dispose() { }

        public Creatures_DefaultGlowingLootDrop(VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }
    }
}
