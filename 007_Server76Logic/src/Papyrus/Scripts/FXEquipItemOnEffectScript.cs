/*
 * Equips an authored armor item from the target actor's own inventory. Both actor-bearing Run
 * overloads call Equip, which checks the properties, skips targets that carry either of two
 * blocking keywords, and equips only an item already held.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class FXEquipItemOnEffectScript : ScriptBase
    {
        public override void Run(AccountSession? session, TesObject tesObject)
        {
            // A missing session gives a null actor, which Equip rejects.
            Equip(session?.ActiveActor);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Equip(actor);
        }

        private void Equip(Actor target)
        {
            uint armorFormId = GetObjectProperty("ArmorToEquip");
            bool onlyWhenDead = GetBooleanProperty("onlyEquipWhileDead", false);
            // Stops when there is no target, ArmorToEquip is 0, or onlyEquipWhileDead is set and
            // the target is alive.
            if (target == null || armorFormId == 0 || (onlyWhenDead && !target.IsDead))
            {
                return;
            }

            uint armorPower = GetObjectProperty("ArmorTypePower");
            uint synthKeyword = GetObjectProperty("SynthKeyword");
            // A nonzero keyword id is matched as "0x" plus eight uppercase hex digits; for
            // example, 0x1ABCD becomes "0x0001ABCD". Either keyword on the target blocks the
            // equip.
            if ((synthKeyword != 0 && target.HasKeyword("0x" + synthKeyword.ToString("X8")))
             || (armorPower != 0 && target.HasKeyword("0x" + armorPower.ToString("X8"))))
            {
                return;
            }

            // Nothing is added: if the target does not carry the armor, or has no inventory, the
            // call does nothing.
            var instance = target.Inventory?.GetItem(armorFormId);
            if (instance != null)
            {
                worldStateService.Inventories.Equip(target.EntityId, true, instance.SerializeID, false, false);
            }
        }

        /// <summary>
        /// An object-only run has no actor to equip, so it does nothing.
        /// </summary>
        public override void Run(TesObject tesObject)
        {
        }

        public override void Dispose()
        {
        }

        public FXEquipItemOnEffectScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }
    }
}
