namespace Server76.Logic.Papyrus.Enums
{
    /// <summary>
    /// The property id of an OMOD property on an NPC_ target, as oModProperty.property carries it
    /// (ESMDataService.GetOModData copies the raw id). Keywords is 0 as in OMOD.ActorProperties.
    /// FormType marks a property whose first value is a form the mod puts into the inventory
    /// (OMODConstructor.GetForcedInventory); its number is a stand-in that has not been checked
    /// against game data.
    /// </summary>
    public enum ActorProperty : ushort
    {
        Keywords = 0,
        FormType = 1,
    }
}
