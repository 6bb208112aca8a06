/*
 * Reads one record of this form type holding a display name, a description and a keyword list.
 * Load visits each field once with foreach, sends KSIZ and KWDA to the same KSIZ helper, and
 * reports and consumes any other signature. It calls field.Check() after every field.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.ESM.Signatures;

public class CSEN : TESForm
{
    public string Name { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// Constructed eagerly so both keyword signatures load into the same instance, whichever
    /// arrives first.
    /// </summary>
    public KSIZ Keywordslist { get; set; } = new KSIZ();


    public CSEN() { }

    public CSEN(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

    public override void Load()
    {
        foreach (FieldData field in GetFields())
        {
            switch (field.Signature)
            {
                case "EDID":
                    EditorId = field.Reader.ReadNullTerminatedString();
                    break;
                case "FULL":
                    Name = field.ReadDisplayString();
                    break;
                case "DESC":
                    Description = field.ReadDisplayString();
                    break;
                case "KSIZ":
                    Keywordslist.Load(field.Reader, field.Signature, this);
                    break;
                case "KWDA":
                    Keywordslist.Load(field.Reader, field.Signature, this);
                    break;
                default:
                    // Reporting alone does not advance the reader, so the payload is read off
                    // before field.Check() runs.
                    ESMImporter.ReportMissingField(field.Signature, Signature);
                    field.Reader.ReadBytes(field.Length);
                    break;
            }
            field.Check();
        }
    }
}
