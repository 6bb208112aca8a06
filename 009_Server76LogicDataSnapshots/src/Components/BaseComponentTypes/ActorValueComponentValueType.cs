/*
 * Byte-sized tags for the four value kinds of an actor value component. The alias members below
 * share these numbers, so Boolean and ActorValueComponentValueType_Bool compare equal.
 */
using System;

namespace Server76.Logic.Data.Snapshots.Components.BaseComponentTypes
{
    public enum ActorValueComponentValueType : byte
    {
        Float   = 0,
        Short   = 1,
        Byte    = 2,
        Boolean = 3,
        /// <summary>
        /// Spellings other code uses for members above.
        /// </summary>
        ActorValueComponentValueType_Bool = Boolean,
        ActorValueComponentValueType_Float = Float,
        ActorValueComponentValueType_Short = Short,
        FloatComponent = Float,
        ShortComponent = Short
    }
}
