/*
 * Carries text replacement records as a 32-bit record count followed by the records. Each record
 * holds an entity id, a server handle and four lists of 32-bit pairs, then a closing sequence
 * number. The lists are text forms, text values, player text forms and player text values, each
 * preceded by its own 32-bit count. Reading and writing walk these fields in the same order.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using System;
using System.Collections.Generic;

namespace Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;

public class LargeDataTextReplacement : LargeDataStreamBase
{
    /// <summary>
    /// Keeps the count read from the stream. WriteBytes writes Extras.Count instead.
    /// </summary>
    public uint numExtras { get; set; }
    public List<TextReplacementData> Extras { get; set; }

    public LargeDataTextReplacement(BitStream reader)
    {
        numExtras = reader.ReadUInt32();
        Extras = [];
        for (int i = 0; i < numExtras; i++)
            Extras.Add(new TextReplacementData(reader));
    }

    public LargeDataTextReplacement()
    {
        Extras = [];
    }

    public override void WriteBytes(BitStream bs)
    {
        bs.WriteUInt32((uint)Extras.Count);
        foreach (var item in Extras)
            item.WriteBytes(bs);
    }

    public class TextReplacementData : ObjectToStringBase
    {
        public uint EntityID { get; set; }
        public uint ServerHandle { get; set; }
        /// <summary>
        /// TextFormSize and the other count properties keep what was read. WriteBytes writes the
        /// list counts instead, so these properties are not consulted when writing.
        /// </summary>
        public uint TextFormSize { get; set; }
        public List<Tuple<uint, uint>> TextForms { get; set; }

        public uint TextValueSize { get; set; }
        public List<Tuple<uint, uint>> TextValues { get; set; }


        public uint PlayerTextFormCount { get; set; }
        public List<Tuple<uint, uint>> PlayerTextForms { get; set; }

        public uint PlayerTextValueCount { get; set; }
        public List<Tuple<uint, uint>> PlayerTextValues { get; set; }
        public uint SequenceNumber { get; set; }


        /// <summary>
        /// Take a record with one text-form pair (7, 8) and three empty lists. The reader consumes
        /// nine 32-bit values: entity id, handle, 1, 7, 8, 0, 0, 0, then the sequence number.
        /// </summary>
        public TextReplacementData(BitStream reader)
        {
            EntityID = reader.ReadUInt32();
            ServerHandle = reader.ReadUInt32();
            TextFormSize = reader.ReadUInt32();

            TextForms = [];
            for (int i = 0; i < TextFormSize; i++)
                TextForms.Add(new(reader.ReadUInt32(), reader.ReadUInt32()));

            TextValueSize = reader.ReadUInt32();
            TextValues = [];
            for (int i = 0; i < TextValueSize; i++)
                TextValues.Add(new(reader.ReadUInt32(), reader.ReadUInt32()));

            PlayerTextFormCount = reader.ReadUInt32();
            PlayerTextForms = [];
            for (int i = 0; i < PlayerTextFormCount; i++)
                PlayerTextForms.Add(new(reader.ReadUInt32(), reader.ReadUInt32()));

            PlayerTextValueCount = reader.ReadUInt32();
            PlayerTextValues = [];
            for (int i = 0; i < PlayerTextValueCount; i++)
                PlayerTextValues.Add(new(reader.ReadUInt32(), reader.ReadUInt32()));

            SequenceNumber = reader.ReadUInt32();
        }

        /// <summary>
        /// All four lists start empty, so WriteBytes can run on a record built in code and writes
        /// zero counts.
        /// </summary>
        public TextReplacementData()
        {
            TextForms = [];
            TextValues = [];
            PlayerTextForms = [];
            PlayerTextValues = [];
        }

        public void WriteBytes(BitStream bs)
        {
            bs.WriteUInt32(EntityID);
            bs.WriteUInt32(ServerHandle);
            bs.WriteUInt32((uint)TextForms.Count);
            foreach (var val in TextForms)
            {
                bs.WriteUInt32(val.Item1);
                bs.WriteUInt32(val.Item2);
            }

            bs.WriteUInt32((uint)TextValues.Count);
            foreach (var val in TextValues)
            {
                bs.WriteUInt32(val.Item1);
                bs.WriteUInt32(val.Item2);
            }

            bs.WriteUInt32((uint)PlayerTextForms.Count);
            foreach (var val in PlayerTextForms)
            {
                bs.WriteUInt32(val.Item1);
                bs.WriteUInt32(val.Item2);
            }

            bs.WriteUInt32((uint)PlayerTextValues.Count);
            foreach (var val in PlayerTextValues)
            {
                bs.WriteUInt32(val.Item1);
                bs.WriteUInt32(val.Item2);
            }

            bs.WriteUInt32(SequenceNumber);
        }
    }
}
