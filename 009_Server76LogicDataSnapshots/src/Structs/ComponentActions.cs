using System.Linq;

namespace Server76.Logic.Data.Snapshots.Structs
{
    /// <summary>
    /// UpdateFromDefault is 0, so a default field of this type means an update, not InvalidAction.
    /// </summary>
    public enum ComponentActions : int
    {
        UpdateFromDefault = 0,      // Apply component from snapshot then override with modified fields in buffer
        UpdateFromPrevious = 1,     // Apply component from previous snapshot then override with modified fields in buffer
        DeleteComponent = 2,        // Remove specified component
        DeleteEntity = 3,           // Remove entity
        /// <summary>
        /// One above the last real action, at 4.
        /// </summary>
        InvalidAction = 4
    }
}
