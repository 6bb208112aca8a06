namespace Server76.Logic.Papyrus.Enums;

/// <summary>
/// The property id of an object mod (OMOD) property, as the server keeps it per mod. The ids are
/// the 16-bit values stored in the record.
/// </summary>
public enum ActorProperty : uint
{
    /// <summary>
    /// The property whose value is an item the mod grants. Its stored id is not known: this value
    /// lies outside the 16-bit id range, so no stored property matches it.
    /// </summary>
    FormType = 0x10000
}
