namespace Server76.Logic.Data.Snapshots.Structs
{
    /// <summary>
    /// Quick (equip) index of an added item. DEFAULT is -2, the index InventorySystem.AddItem uses
    /// when none is given.
    /// </summary>
    public enum EquipIndex : sbyte
    {
        DEFAULT = -2,
    }
}
