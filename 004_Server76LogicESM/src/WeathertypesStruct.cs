/*
 * Serializable entry holding a weather id, an int chance and a global id.
 */
using System;

namespace Server76.Logic.ESM
{
    [Serializable]
    public class WeathertypesStruct()
    {
        public uint Weather { get; set; }

        public int Chance { get; set; }

        public uint Global { get; set; }
    }
}
