/*
 * Attribute placed on enum members that carries a description, a numeric form ID, an editor ID and
 * an index, which the enum extension methods read back through reflection.
 */
using System;

namespace Server76.Logic.Common.Attributes
{
    public class EnumDescription : Attribute
    {
        public string Description { get; set; }
        public uint ID { get; set; }
        public string Name { get; set; }
        public int Index { get; set; }

        public EnumDescription(string description, uint formID, string editorID, int index = 0)
        {
            Description = description;
            ID = formID;
            Name = editorID;
            Index = index;
        }
    }
}
