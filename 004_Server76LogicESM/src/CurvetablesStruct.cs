/*
 * Serializable holder for a pair of unsigned integers, a minimum and a maximum.
 */
using System;

namespace Server76.Logic.ESM
{
    [Serializable]
    public class CurvetablesStruct()
    {
        public uint Min { get; set; }

        public uint Max { get; set; }
    }
}
