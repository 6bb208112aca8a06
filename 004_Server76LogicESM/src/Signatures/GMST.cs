/*
 * Reads a game-setting record whose value type is chosen by the first letter of its editor id.
 * EDID must come before DATA, because DATA looks at EditorId to decide how to read its payload.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.ESM.Signatures;

public class GMST : TESForm
{
    public GMST() : base()
    {
    }

    public GMST(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }

    public string Data { get; set; }

    public bool DataB { get; set; }

    public int DataI { get; set; }

    public float DataF { get; set; }

    public string DataS { get; set; }

    public uint DataU { get; set; }

    public override void Load()
    {
        var fields = GetFields();
        foreach (var field in fields)
        {
            switch (field.Signature)
            {
                case "EDID":
                    this.EditorId = field.Reader.ReadNullTerminatedString();
                    break;
                case "DATA":
                    // Data keeps that first letter. For an editor id starting with "f", Data
                    // becomes "f" and DataF gets a 4-byte float.
                    this.Data = this.EditorId.Substring(0, 1);
                    // "b" reads 32 bits and stores whether they are nonzero, and "s" reads a
                    // display string. Any other first letter reads nothing from DATA.
                    if (this.EditorId.StartsWith("b")) this.DataB = field.Reader.ReadUInt32() != 0;
                    else if (this.EditorId.StartsWith("i")) this.DataI = field.Reader.ReadInt32();
                    else if (this.EditorId.StartsWith("f")) this.DataF = field.Reader.ReadSingle();
                    else if (this.EditorId.StartsWith("s")) this.DataS = field.ReadDisplayString();
                    else if (this.EditorId.StartsWith("u")) this.DataU = field.Reader.ReadUInt32();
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
