/*
 * Carries a batch of radio stations to add: a first-update bit, a 16-bit count, then that many
 * RadioStation records. Each record is read and written as a float frequency, a transmitter form
 * id, a message id and a status bit.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.AddRadioStationMessage)]
    public class AddRadioStationMessage : BaseGameNetworkMessage
    {
        public bool FirstUpdate { get; set; }
        public ushort StationFrequencyCount { get; set; }
        public List<RadioStation> AddedStationFrequencies { get; set; } = [];

        public AddRadioStationMessage(BitStream reader) : base(reader)
        {
            FirstUpdate = reader.ReadBit();
            // The count read here drives the loop. A count of zero leaves the list empty, and the
            // property initializer means the list exists before any Add.
            StationFrequencyCount = reader.ReadUInt16();
            for (int i = 0; i < StationFrequencyCount; i++)
            {
                AddedStationFrequencies.Add(new RadioStation(reader));
            }
        }
        public AddRadioStationMessage() : base()
        {
        }

        public override byte[] GetBytes()
        {
            BitStream bs = CreateStream();
            bs.WriteBit(FirstUpdate);
            // The written count comes from the list rather than from StationFrequencyCount, so
            // building a message only requires filling the list; above 65535 stations the ushort
            // cast would no longer match the records written.
            bs.WriteUInt16((ushort)AddedStationFrequencies.Count);

            foreach (RadioStation s in AddedStationFrequencies)
            {
                s.WriteBytes(bs);
            }
            return bs.GetBytes();
        }

        public class RadioStation : ObjectToStringBase
        {
            public float StationFreq { get; set; }
            public uint TransmitterFormID { get; set; }
            public uint StationMessageID { get; set; }
            public bool Stat { get; set; }
            public RadioStation(BitStream reader)
            {
                StationFreq = reader.ReadFloat();
                TransmitterFormID = reader.ReadUInt32();
                StationMessageID = reader.ReadUInt32();
                Stat = reader.ReadBit();
            }

            public RadioStation() { }
            public void WriteBytes(BitStream writer)
            {
                writer.WriteFloat(StationFreq);
                writer.WriteUInt32(TransmitterFormID);
                writer.WriteUInt32(StationMessageID);
                writer.WriteBit(Stat);
            }
        }
    }
}
