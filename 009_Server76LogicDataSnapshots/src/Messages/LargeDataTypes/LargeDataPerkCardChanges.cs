/*
 * Wraps one PerkCardNetworkData as a large-data payload, with reading and writing both delegated
 * to it. A message built with the parameterless constructor needs Data assigned before WriteBytes.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Utilities;

namespace Server76.Logic.Data.Snapshots.Messages.LargeDataTypes
{
    public class LargeDataPerkCardChanges : LargeDataStreamBase
    {
        public PerkCardNetworkData Data { get; set; }
        public LargeDataPerkCardChanges(BitStream reader) : base() 
        { 
            Data = new PerkCardNetworkData(reader);
        }
        public LargeDataPerkCardChanges() : base()
        {
        }

        public override void WriteBytes(BitStream bs)
        {
            Data.WriteBytes(bs);
        }
    }
}
