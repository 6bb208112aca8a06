/*
 * Serializable set of six floats: a position on three axes plus width, depth and height.
 */
using System;

namespace Server76.Logic.ESM
{
    [Serializable]
    public class ObjectboundsStruct()
    {
        public float PositionX { get; set; }

        public float PositionY { get; set; }

        public float PositionZ { get; set; }

        public float Width { get; set; }

        public float Depth { get; set; }

        public float Height { get; set; }
    }
}
