/*
 * Reads a global-value record in one pass: editor id, XALG flags, an FNAM value, a float value and
 * a network flag, each from its own subrecord. Unrecognised fields are reported and their payload
 * skipped.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.ESM.Signatures;

public class GLOB : TESForm
{
    public GLOB() : base()
    {
    }

    public GLOB(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }

    public ATXFLAG Atxflags { get; set; }

    public uint Fnam { get; set; }

    public float Fltv { get; set; }

    public bool Networkmarker { get; set; }

    public override void Load()
    {
        var fields = GetFields();
        // A plain foreach is enough here because no case consumes more than its own field.
        foreach (var field in fields)
        {
            switch (field.Signature)
            {
                case "EDID":
                    EditorId = field.Reader.ReadNullTerminatedString();
                    break;
                case "XALG":
                    // XALG and FNAM pass the field length, so the read width follows the payload
                    // size instead of a fixed four bytes.
                    this.Atxflags = (ATXFLAG)field.Reader.ReadUInt(field.Length);
                    break;
                case "FNAM":
                    this.Fnam = field.Reader.ReadUInt(field.Length);
                    break;
                case "FLTV":
                    this.Fltv = field.Reader.ReadSingle();
                    break;
                case "NTWK":
                    // NTWK means something by being present; its payload, if any, is not read
                    // here.
                    this.Networkmarker = true;
                    break;
                default:
                    ESMImporter.ReportMissingField(field.Signature, Signature);
                    field.Reader.ReadBytes(field.Length);
                    break;
            }
            field.Check();
        }
    }
}
