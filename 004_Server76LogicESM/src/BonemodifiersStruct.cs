/*
 * Serializable pairing of a name with an object of four floats. Modifiers is a new instance on
 * construction, so it is non-null until something assigns over it.
 */
using System;

namespace Server76.Logic.ESM
{
    [Serializable]
    public class ModifiersStruct()
    {
        public float Miny { get; set; }

        public float Minz { get; set; }

        public float Maxy { get; set; }

        public float Maxz { get; set; }
    }

    [Serializable]
    public class BonemodifiersStruct()
    {
        public string Name { get; set; }
        
        public ModifiersStruct Modifiers { get; set; } = new();
    }
}
