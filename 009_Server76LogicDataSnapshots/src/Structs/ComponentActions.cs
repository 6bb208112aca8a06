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
        InvalidAction = 4,
        /// <summary>
        /// The names other code uses. Every caller of a component's (action, entity, resource)
        /// constructor creates the component, as ComponentTransformer.GetComponent does with
        /// UpdateFromDefault; Delete removes one component and keeps its id.
        /// </summary>
        CreateComponent = UpdateFromDefault,
        EntityCreated = UpdateFromDefault,
        Add = UpdateFromDefault,
        UPDATE = UpdateFromDefault,
        Disable = UpdateFromDefault,
        optionUpdateLocal = UpdateFromDefault,
        Delete = DeleteComponent
    }
}
