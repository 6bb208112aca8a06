/*
 * Serializable pairing of an unsigned integer value with a float weight.
 */
using System;

namespace Server76.Logic.ESM
{
    [Serializable]
    public class ValueWeightStruct()
    {
        public uint Value { get; set; }

        public float Weight { get; set; }
    }
}
