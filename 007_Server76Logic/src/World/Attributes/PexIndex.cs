/*
 * Attribute that tags a method with an integer index, stored in Index.
 */
using System;

namespace Server76.Logic.World.Attributes
{
    [AttributeUsage(AttributeTargets.Method)]
    public class PexIndex : System.Attribute
    {
        public int Index { get; set; }
        public PexIndex(int id)
        {
            Index = id;
        }
    }

}
