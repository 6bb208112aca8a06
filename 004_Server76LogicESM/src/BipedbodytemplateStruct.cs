/*
 * Serializable holder for a single unsigned integer value.
 */
using System;

namespace Server76.Logic.ESM
{
    [Serializable]
    public class BipedbodytemplateStruct()
    {
        public uint Firstpersonflags { get; set; }
    }
}
