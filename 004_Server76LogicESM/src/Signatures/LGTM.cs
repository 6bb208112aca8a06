/*
 * Parses a lighting template record and keeps only its editor ID and the WGDR reference. DATA and
 * DALC payloads are read past without being stored, and any other signature is reported and
 * skipped. Check runs after each subfield.
 */
using System.ComponentModel.DataAnnotations;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Common;
using Server76.Logic.Services.ServiceClasses;
using System.Runtime.CompilerServices;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// LIGHTING_TEMPLATE
/// Fallout 76 LGTM
/// </summary>
public class LGTM : TESForm
{
    public LGTM ()
    {
    }

    public LGTM (string signature, BinaryReader reader, long baseOffset) : base (signature, reader, baseOffset)
    {
    }

    public uint Godrays { get; set; }

    public override void Load ()
    {
        // Subfields are handled in the order GetFields returns them.
        foreach (var subfield in GetFields ()) {
            switch (subfield.Signature) {
                case "EDID":
                    {
                        EditorId = subfield.Reader.ReadNullTerminatedString ();
                        break;
                    }
                case "DATA":
                    {
                        // Reads the full payload so the reader moves past it. None of it is kept.
                        subfield.Reader.ReadBytes (subfield.Length);
                        break;
                    }
                case "DALC":
                    {
                        // DALC is consumed the same way and is not stored.
                        subfield.Reader.ReadBytes (subfield.Length);
                        break;
                    }
                case "WGDR":
                    {
                        // WGDR is one 4-byte ID.
                        Godrays = subfield.Reader.ReadUInt32 ();
                        break;
                    }
                default:
                    {
                        ESMImporter.ReportMissingField (subfield.Signature, Signature);
                        subfield.Reader.ReadBytes (subfield.Length);
                        break;
                    }
            }
            subfield.Check ();
        }
    }

    public class AmbientcolorStruct
    {
        [Key]
        public uint FormID { get; set; }

        public byte Red { get; set; }

        public byte Green { get; set; }

        public byte Blue { get; set; }

        public byte Alpha { get; set; }
    }
}
