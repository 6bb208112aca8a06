/*
 * Plain data holders for a UI event: a message index, attached object ids, a list of choices, and
 * a callback taking an actor and an int.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.World.Classes;

namespace Server76.Logic.World.Structs
{
    public class ActiveUIEvents
    {
        public uint MessageIndex { get; set; }

        /// <summary>
        /// No initializer, so this and Choices stay null until a caller assigns them.
        /// </summary>
        public List<uint> AttachedObjects { get; set; }

        public List<UIChoices> Choices { get; set; }

        public Action<Actor, int> OnChoice { get; set;}
    }

    public class UIChoices
    {
        public uint ChoiceIndex { get; set; }
        public uint ChoiceRefr { get; set; }
        public uint ChoiceRefrBaseObj { get; set; }
    }
}
