using Server76.Logic.World.Classes;

namespace Server76.Logic.World.Managers
{
    /// <summary>
    /// Interior/exterior parity for trigger affectors: one location-match rule shared by
    /// the trigger processors, so that an actor standing inside a cell-instance cell is
    /// matched by the triggers of that same instance.
    /// </summary>
    internal static class InstanceTriggerScope
    {
        /// <summary>
        /// Instance worldspace ids lie in the range 0xFC000000 - 0xFC7FFFFF.
        /// </summary>
        internal static bool IsInstance(uint location)
        {
            // Both bounds are inclusive.
            return location >= 0xFC000000 && location <= 0xFC7FFFFF;
        }

        /// <summary>
        /// Whether a trigger at the raw location applies to an actor at the raw location:
        /// a trigger inside an instance matches only the same literal instance id; any
        /// other trigger matches when the resolved root locations are equal and known.
        /// </summary>
        internal static bool Matches(uint triggerLocation, uint actorLocation, uint resolvedTriggerLocation, uint resolvedActorLocation)
        {
            // A zero location never matches, even when both are zero.
            if (triggerLocation == 0 || actorLocation == 0)
                return false;

            // Instances compare raw ids, so two instances sharing one root never match each
            // other's triggers.
            if (IsInstance(triggerLocation))
                return triggerLocation == actorLocation;

            // Unresolved roots (0) never match, even against each other.
            return resolvedTriggerLocation != 0 && resolvedTriggerLocation == resolvedActorLocation;
        }
    }
}
