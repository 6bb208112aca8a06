using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>The Papyrus-visible slice of vault object keyword state.</summary>
public interface IVaultActiveObjectKeywords
{
    /// <summary>
    /// Activity is asked per object, so the same keyword can answer differently for two objects.
    /// </summary>
    bool IsObjectKeywordActive(uint keyword, TesObject obj);
}
