/*
 * Stock puts one or two pieces of the form named by the "SFS09_Habitat_Venison" property into a
 * radstag's inventory, then calls Questssfs09RadstagsClientScript.Glow on that radstag. The other
 * overrides do nothing.
 */
using Server76.Common;
using Server76.Logic;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class Questssfs09RadstagsScript : ScriptBase
    {
        /// <summary>
        /// This value is read from the script property on every access. A value of 0 makes Stock
        /// return without effect.
        /// </summary>
        public uint Venison { get { return this.GetObjectProperty("SFS09_Habitat_Venison"); } }
        public void Stock(Actor radstag, float secondChance)
        {
            if (radstag == null || Venison == 0) return;
            // One item is guaranteed, plus a second when the random draw falls below secondChance
            // scaled by 10000. For example, secondChance 0.25 gives a threshold of 2500, so a draw
            // of 1800 yields n = 2 and a draw of 6000 yields n = 1.
            var n = 1 + (MersenneRandom.Random(0, 10000) < secondChance * 10000f ? 1 : 0);
            this.worldStateService.Inventories.AddItem(radstag.EntityId, Venison, n);
            // Glow runs only after the items have been added, and the third argument is always
            // true.
            Questssfs09RadstagsClientScript.Glow(this.worldStateService, radstag.EntityId, true);
        }
        public override void Init() { }
        public override void Run(AccountSession session, TesObject tesObject) { }
        public override void Run(TesObject tesObject) { }
        public override void Run(Actor actor, TesObject tesObject) { }
        public override void Dispose() { }
        public Questssfs09RadstagsScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
