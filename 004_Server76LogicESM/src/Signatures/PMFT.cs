using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.Collections.Generic;
using System.IO;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Photo Mode Layouts. No longer seems to be associated with photo mode and may just be another type of holotape layout designed for use in C.A.M.P. terminals.
/// </summary>
public class PMFT : TESForm
{
    /// <summary>
    /// XALG: ATX flags.
    /// </summary>
    public ATXFLAG Atxflags { get; set; }

    /// <summary>
    /// FULL: The name of something (such as NorthRiverStreetName).
    /// This item is a null-terminated STRING (or four bytes of zeros if there is no string).
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// ICON: Path to the mini-icon for this model.
    /// </summary>
    public string Inventoryimage { get; set; }

    /// <summary>
    /// CTDA: ConditionsStruct.
    /// </summary>
    public System.Collections.Generic.List<CTDA.ConditionsStruct> Conditions { get; set; } = new();

    /// <summary>
    /// INAM: FormID of a IMSP.
    /// </summary>
    public uint Imagespace { get; set; }

    /// <summary>
    /// KNAM: FormID of a KYWD.
    /// </summary>
    public uint Keyword { get; set; }

    public PMFT()
    {
    }

    public PMFT(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }

    /// <summary>
    /// Loops by index because the CTDA parser can advance fieldIndex past the related fields it
    /// consumes.
    /// </summary>
    public override void Load()
    {
        var fields = GetFields();
        for (int fieldIndex = 0; fieldIndex < fields.Count; fieldIndex++)
        {
            var field = fields[fieldIndex];
            switch (field.Signature)
            {
                case "EDID":
                    {
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    }
                case "XALG":
                    {
                        // The read width follows the field length, so XALG fields of different
                        // sizes decode the same way.
                        Atxflags = (ATXFLAG)field.Reader.ReadULong(field.Length);
                        break;
                    }
                case "FULL":
                    {
                        Name = field.ReadDisplayString();
                        break;
                    }
                case "ICON":
                    {
                        Inventoryimage = field.Reader.ReadNullTerminatedString();
                        break;
                    }
                case "CTDA":
                    {
                        // A condition that fails to parse is dropped. The loop continues from
                        // whatever index the parser left.
                        if (CTDA.TryParseOneCondition(fields, ref fieldIndex, out var c))
                        {
                            Conditions.Add(c);
                        }
                        break;
                    }
                case "INAM":
                    {
                        Imagespace = field.Reader.ReadUInt32();
                        break;
                    }
                case "KNAM":
                    {
                        Keyword = field.Reader.ReadUInt32();
                        break;
                    }
                default:
                    {
                        // Unknown fields are reported, and their bytes are consumed so the field
                        // check still passes.
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                    }
            }
            field.Check();
        }
    }
}
