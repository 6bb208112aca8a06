/*
 * Serializable data holder with two unsigned integer fields and one float, set and read through
 * plain properties.
 */
using System;

namespace Server76.Logic.ESM
{
    [Serializable]
    public class ActorCurveStruct()
    {
        public uint Actorvalue { get; set; }

        public float Value { get; set; }

        public uint Curvetable { get; set; }
    }
}
