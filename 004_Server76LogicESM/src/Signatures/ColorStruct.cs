/*
 * Holds one color as four byte channels, read in red, green, blue, alpha order.
 */
using System;

namespace Server76.Logic.ESM.Signatures
{
    [Serializable]
    public class ColorStruct
    {
        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        public byte Alpha { get; set; }
    }
}
