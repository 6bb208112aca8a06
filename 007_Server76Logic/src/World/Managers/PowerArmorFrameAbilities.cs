
/*
 * Groups an enchantment value, an item list and per-key float deltas.
 */
namespace Server76.Logic.World.Managers;

internal sealed class PowerArmorFrameAbilities {
    public uint Enchantment;
    public List<int> Items = new List<int>();
    public Dictionary<uint, float> AvDeltas = new Dictionary<uint, float>();
}
