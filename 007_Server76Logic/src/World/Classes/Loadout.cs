/*
 * Pairs a loadout index with an entitlement ID.
 */
namespace Server76.Logic.World.Classes;

public class Loadout
{
    public uint LoadoutIndex { get; set; }
    public uint EntitlementID { get; set; }
}
