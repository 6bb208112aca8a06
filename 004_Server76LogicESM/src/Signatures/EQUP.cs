/*
 * Loads a form holding a list of parent slot references, a flags word and an actor value
 * reference. Each subrecord field is read according to its signature, and unknown fields are
 * skipped after being reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures
{
    public class EQUP : ESMProcessor.TESForm 
    {
        /// <summary>
        /// Stays null unless a PNAM field is present.
        /// </summary>
        public List<uint> Slotparents { get; set; }
        public uint Flags { get; set; }
        public uint Conditionactorvalue { get; set; }

        public EQUP() { }

        public EQUP(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

        public override void Load()
        {
            var fields = GetFields();
            foreach (var currentField in fields) {
                switch (currentField.Signature) {
                    case "EDID":
                        EditorId = currentField.Reader.ReadNullTerminatedString();
                        break;
                    case "PNAM":
                        // Each PNAM replaces the list and then reads 32-bit values until the
                        // stream reaches the field's end; a 12-byte field yields three entries,
                        // and an empty field yields an empty list.
                        Slotparents = new List<uint>();
                        var end = currentField.Reader.BaseStream.Position + currentField.Length;
                        while (currentField.Reader.BaseStream.Position < end)
                            Slotparents.Add(currentField.Reader.ReadUInt32());
                        break;
                    case "DATA":
                        Flags = currentField.Reader.ReadUInt32();
                        break;
                    case "ANAM":
                        Conditionactorvalue = currentField.Reader.ReadUInt32();
                        break;
                    default:
                        ESMImporter.ReportMissingField(currentField.Signature, Signature);
                        currentField.Reader.ReadBytes(currentField.Length);
                        break;
                }
                currentField.Check();
            }
        }
    }
}
