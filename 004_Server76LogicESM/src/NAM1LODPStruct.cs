/*
 * Serializable holder for one boolean flag, which defaults to true.
 */
using System;

namespace Server76.Logic.ESM
{
    [Serializable]
    public class NAM1LODPStruct()
    {
        public bool HasLODP { get; set; } = true;
    }
}
