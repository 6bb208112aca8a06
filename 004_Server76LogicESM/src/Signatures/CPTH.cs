/*
 * Decodes one CPTH record. Load walks the GetFields list by index so that
 * CTDA.TryParseOneCondition can advance past the fields of one condition. All other fields are
 * read directly or reported and skipped, and each field is then passed to Check.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

public class CPTH : TESForm
{
    public List<uint> Relatedcamerapaths { get; set; }
    public byte Camerazoomflags { get; set; }
    public uint Camerashots { get; set; }
    /// <summary>
    /// Conditions is non-null even with no CTDA, while Relatedcamerapaths stays null until an ANAM
    /// field appears.
    /// </summary>
    public List<CTDA.ConditionsStruct> Conditions { get; set; } = new();


    public CPTH() { }

    public CPTH(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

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
                case "CTDA":
                    if (CTDA.TryParseOneCondition(fields, ref i, out CTDA.ConditionsStruct c))
                        Conditions.Add(c);
                    break;
                case "ANAM":
                    Relatedcamerapaths = new List<uint>();
                    // Related paths are 4-byte IDs read to the field's end, so an 8-byte ANAM
                    // gives 2. A later ANAM replaces the list.
                    long anamEnd = field.Reader.BaseStream.Position + field.Length;
                    while (field.Reader.BaseStream.Position < anamEnd)
                    {
                        Relatedcamerapaths.Add(field.Reader.ReadUInt32());
                    }
                    break;
                case "DATA":
                    // DATA is read as a single byte of zoom flags.
                    Camerazoomflags = field.Reader.ReadByte();
                    break;
                case "SNAM":
                    Camerashots = field.Reader.ReadUInt32();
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
