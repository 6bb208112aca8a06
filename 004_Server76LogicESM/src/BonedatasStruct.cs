/*
 * Serializable nested data: two int fields plus one weight-scale object and one modifier object.
 * The nested objects start as new instances, while the three float arrays start null.
 */
using System;

namespace Server76.Logic.ESM
{
    [Serializable]
    public class BonedatasStruct()
    {
        public int Bonescalegender { get; set; }

        public int Bonemodifiersgender { get; set; }

        public BoneweightscalesStruct Boneweightscales { get; set; } = new();

        public BonemodifiersStruct Bonemodifiers { get; set; } = new();

    }

    [Serializable]
    public class BoneweightscalesStruct()
    {
        public string Name { get; set; }

        public WeightscalevaluesStruct Weightscalevalues { get; set; } = new();

    }
    [Serializable]
    public class WeightscalevaluesStruct()
    {
        public float [] Thin { get; set; }

        public float[] Muscular { get; set; }

        public float[] Fat { get; set; }
    }
}
