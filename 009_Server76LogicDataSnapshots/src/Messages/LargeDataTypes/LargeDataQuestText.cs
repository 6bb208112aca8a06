/*
 * Wraps a single TESQuestInstanceEvent: reading and writing both delegate to that model. The
 * parameterless constructor leaves Data null, so Data must be set before writing.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Models;

namespace Server76.Logic.Data.Snapshots.Messages.LargeDataTypes
{
    public class LargeDataQuestText : LargeDataStreamBase
    {
        public TESQuestInstanceEvent Data { get; set; }
        public LargeDataQuestText(BitStream reader) : base()
        {
            Data = new TESQuestInstanceEvent(reader);
        }
        public LargeDataQuestText() : base()
        {
        }

        public override void WriteBytes(BitStream bs)
        {
            Data.WriteBytes(bs);
        }
    }
}
