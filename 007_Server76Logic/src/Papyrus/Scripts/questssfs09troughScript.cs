/*
 * Feed moves a habitat's special item from the player's inventory into that habitat's trough. The
 * amount is capped by what the player holds and by what the trough still needs to reach the
 * quest's maximum, and the host is notified of the result. The other overrides are empty.
 */
using System;
using Server76.Common;
using Server76.Logic;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class QuestsSFS09TroughScript : ScriptBase
    {
        /// <summary>
        /// The habitat index is read from the "HabitatIndex" property each time it is used, and
        /// defaults to 0.
        /// </summary>
        public int HabitatIndex { get { return this.GetIntProperty("HabitatIndex", 0); } }

        public int Feed(IParadiseHost host, questssfs09habitatquestscript quest, Actor player)
        {
            // Returns 0 without touching any inventory when there is no player, the host reports
            // feeding closed, or the index falls outside quest.Habitats.
            if (player == null || host.FeedingOpen == false || HabitatIndex < 0 || HabitatIndex >= quest.Habitats.Count) return 0;
            var item = quest.Habitats[HabitatIndex].SpecialItem;
            // This is the trough's remaining room, which is zero or negative once the trough holds
            // the maximum.
            var needed = quest.NumSpecialItemsNeededForMax - host.TroughCount(HabitatIndex);
            var have = (int)worldStateService.Inventories.GetQuantity(player.EntityId, item);
            // For example, with a maximum of 10, a trough holding 7 and a player holding 5, needed
            // is 3 and give is 3.
            var give = Math.Min(have, needed);
            if (item == 0 || give <= 0) return 0;
            // Items are removed from the player before host.Fed is told. The value returned is the
            // count actually moved.
            worldStateService.Inventories.RemoveSome(player.EntityId, item, (uint)give, true);
            host.Fed(HabitatIndex, give, player);
            return give;
        }
        public override void Init() { }
        public override void Run(AccountSession session, TesObject tesObject) { }
        public override void Run(TesObject tesObject) { }
        public override void Run(Actor actor, TesObject tesObject) { }
        public override void Dispose() { }
        public QuestsSFS09TroughScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
