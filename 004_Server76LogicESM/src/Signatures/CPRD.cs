/*
 * Reads one record of this form type whose fields are display text, several plain strings and a
 * flag value. Load loops over the fields once with foreach, assigns each known signature's
 * payload, reports and consumes unknown ones, and calls field.Check() after each field.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

public class CPRD : TESForm
{
    public ATXFLAG Atxflags { get; set; }
    public string Description { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Anam through Dnam are filled from the ANAM to DNAM fields as null-terminated strings.
    /// </summary>
    public string Anam { get; set; }
    public string Bnam { get; set; }
    public string Cnam { get; set; }
    public string Dnam { get; set; }
    public string Itemstorefrontimages { get; set; }


    public CPRD() { }

    public CPRD(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

    public override void Load()
    {
        foreach (FieldData field in GetFields())
        {
            switch (field.Signature)
            {
                case "EDID":
                    EditorId = field.Reader.ReadNullTerminatedString();
                    break;
                case "XALG":
                    // XALG is read here as a fixed 8-byte unsigned value, whatever the field
                    // length, and then cast to ATXFLAG.
                    Atxflags = (ATXFLAG)field.Reader.ReadUInt64();
                    break;
                case "DESC":
                    Description = field.ReadDisplayString();
                    break;
                // FULL and DESC go through ReadDisplayString, while every other string field is
                // read as a raw null-terminated string.
                case "FULL":
                    Name = field.ReadDisplayString();
                    break;
                case "ANAM":
                    Anam = field.Reader.ReadNullTerminatedString();
                    break;
                case "BNAM":
                    Bnam = field.Reader.ReadNullTerminatedString();
                    break;
                case "CNAM":
                    Cnam = field.Reader.ReadNullTerminatedString();
                    break;
                case "DNAM":
                    Dnam = field.Reader.ReadNullTerminatedString();
                    break;
                case "ENAM":
                    Itemstorefrontimages = field.Reader.ReadNullTerminatedString();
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
