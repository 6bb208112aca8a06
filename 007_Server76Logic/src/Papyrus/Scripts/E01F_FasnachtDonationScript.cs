/*
 * Base for donation scripts. A subclass names a script property, and Item reads a form id from
 * that property. Donate takes the player's whole stack of that item and reports the amount to the
 * host. The script entry points are empty, so donations happen only through Donate.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public abstract class E01F_FasnachtDonationScript : ScriptBase
{
    protected abstract string ItemProperty { get; }
    public uint Item => GetObjectProperty(ItemProperty);
    public void Donate(IFasnachtHost host, Actor player)
    {
        uint item = Item;
        // A null player, an unset item property or a zero held quantity all return without telling
        // the host.
        if (player == null || item == 0) return;
        uint qty = worldStateService.Inventories.GetQuantity(player.EntityId, item);
        if (qty == 0) return;
        // The entire held quantity is removed. For example, a player holding 7 of the item loses
        // all 7, and host.Donated receives qty 7.
        worldStateService.Inventories.RemoveSome(player.EntityId, item, qty, true);
        Logging.Write(LogLevel.Trace, "{0}: {1} gave {2} x {3}", GetType().Name, player.EntityId.ToHex(), qty, item.ToHex());
        host.Donated(item, qty, player);
    }

    public override void Init()
    {
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
    }

    public override void Run(TesObject tesObject)
    {
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
    }

    public override void Dispose()
    {
    }

    protected E01F_FasnachtDonationScript(VMAD? esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
