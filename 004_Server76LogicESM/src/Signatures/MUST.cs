/*
 * Reads a music track record's subfields into typed properties: track type, duration, fade-out,
 * file paths, loop data, cue points, conditions and track form lists. Load walks the list from
 * GetFields by index rather than with foreach. This lets the CTDA case pass the index by ref to
 * CTDA.TryParseOneCondition, which may move it past the fields it consumes. FNAM and SNAM hold
 * variable-length arrays that are read until the field's byte length is used up. Any unrecognised
 * subfield is reported and its bytes consumed, and Check is called after every field.
 */
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Numerics;


namespace Server76.Logic.ESM.Signatures
{
    public class MUST : TESForm
    {
        public int Tracktype { get; set; }
        public float Duration { get; set; }
        public float Fadeout { get; set; }
        public string Trackfile { get; set; }
        public string Finalefile { get; set; }
        public LoopdataStruct Loopdata { get; set; }
        /// <summary>
        /// Null until an FNAM field is seen; a second FNAM would replace the list rather than
        /// extend it.
        /// </summary>
        public List<float> Cuepoints { get; set; }
        public uint Conditioncount { get; set; }
        public List<uint> Tracks { get; set; }
        /// <summary>
        /// Created eagerly so CTDA entries can be appended without a null check; stays empty when
        /// the record has no CTDA fields.
        /// </summary>
        public List<CTDA.ConditionsStruct> Conditions { get; set; } = new();

        public MUST() { }

        public MUST(string signature, BinaryReader reader, long baseOffset)
            : base(signature, reader, baseOffset) { }

        public override void Load()
        {
            List<FieldData> fields = GetFields();
            for (int i = 0; i < fields.Count; i++)
            {
                FieldData field = fields[i];
                switch (field.Signature)
                {
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    case "CNAM":
                        Tracktype = field.Reader.ReadInt32();
                        break;
                    case "FLTV":
                        Duration = field.Reader.ReadSingle();
                        break;
                    case "DNAM":
                        Fadeout = field.Reader.ReadSingle();
                        break;
                    case "ANAM":
                        Trackfile = field.Reader.ReadNullTerminatedString();
                        break;
                    case "BNAM":
                        Finalefile = field.Reader.ReadNullTerminatedString();
                        break;
                    case "LNAM":
                        Loopdata = new LoopdataStruct();
                        Loopdata.Loopbegins = field.Reader.ReadSingle();
                        Loopdata.Loopends = field.Reader.ReadSingle();
                        Loopdata.Loopcount = field.Reader.ReadUInt32();
                        break;
                    case "FNAM":
                        Cuepoints = new List<float>();
                        // The end is the stream position before reading plus the field length, so
                        // a 12-byte FNAM yields three 4-byte cue points.
                        long cuepointsEnd = field.Reader.BaseStream.Position + field.Length;
                        while (field.Reader.BaseStream.Position < cuepointsEnd)
                            Cuepoints.Add(field.Reader.ReadSingle());
                        break;
                    case "CITC":
                        Conditioncount = field.Reader.ReadUInt32();
                        break;
                    case "CTDA":
                        // Only successful parses are kept; a failed CTDA adds nothing but still
                        // falls through to Check.
                        if (CTDA.TryParseOneCondition(fields, ref i, out var condition))
                            Conditions.Add(condition);
                        break;
                    case "SNAM":
                        Tracks = new List<uint>();
                        // Uses the same end-bound scheme as FNAM, with 4-byte uints, so an 8-byte
                        // SNAM gives two track entries.
                        long tracksEnd = field.Reader.BaseStream.Position + field.Length;
                        while (field.Reader.BaseStream.Position < tracksEnd)
                            Tracks.Add(field.Reader.ReadUInt32());
                        break;
                    default:
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                }

                field.Check();
            }
        }

        /// <summary>
        /// Holds LNAM's three values in read order (begin, end, count); the [Key] FormID is never
        /// set by Load.
        /// </summary>
        public class LoopdataStruct
        {
            [Key]
            public uint FormID { get; set; }
            public float Loopbegins { get; set; }
            public float Loopends { get; set; }
            public uint Loopcount { get; set; }
        }
    }
}
