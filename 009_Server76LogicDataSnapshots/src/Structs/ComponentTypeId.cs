using System;

namespace Server76.Logic.Data.Snapshots.Structs
{
    /// <summary>
    /// Attribute linking a specific componentId with the b76.Data and b76.Snapshot component type.
    /// </summary>
    public class ComponentTypeId : System.Attribute
    {
        /// <summary>
        /// The componentId.
        /// </summary>
        public uint Value { get; set; }

        /// <summary>
        /// The range ending.
        /// </summary>
        public uint RangeEnd { get; set; }
        /// <summary>
        /// Second component type linked to the same class.
        /// </summary>
        public uint AdditionalComponentId { get; set; }

        /// <summary>
        /// Sets the appropriate variables.
        /// </summary>
        /// <param name="id">The componentId of the component.</param>
        public ComponentTypeId(ComponentType id, ComponentType additionalLinkedComponent)
        {
            Value = (uint)id;
            // This overload covers a single id, so the range ends at the id itself.
            RangeEnd = (uint)id;
            AdditionalComponentId = (uint)additionalLinkedComponent;
        }

        /// <summary>
        /// Sets the appropriate variables.
        /// </summary>
        /// <param name="id">The componentId of the component.</param>
        public ComponentTypeId(ComponentType id, uint rangeEnd = 0)
        {
            Value = (uint)id;
            // With the default, RangeEnd and AdditionalComponentId are both 0, not the id as in
            // the other overload.
            RangeEnd = rangeEnd;
            AdditionalComponentId = rangeEnd;
        }
    }
}
