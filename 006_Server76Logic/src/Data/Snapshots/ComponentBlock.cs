/*
 * Holds a component's raw and delta bytes with their sequence numbers and header; CreateComponent
 * rebuilds a Component from Bytes and Header alone.
 */
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots
{
    public class ComponentBlock
    {
        public byte[] Bytes { get; set; }
        public byte[] Delta { get; set; }
        public uint DeltaSequence { get; set; }
        public uint BaseSequence { get; set; }
        public ComponentHeader Header { get; set; }

        public Component CreateComponent()
        {
            return ComponentTransformer.LoadComponent(Bytes, Header, false);
        }
    }
}
