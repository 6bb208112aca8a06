/*
 * Reads an outfit record. Load walks the fields from GetFields, keeps EDID as the editor ID and
 * INAM as a list of 32-bit form IDs, and reports any other field through
 * ESMImporter.ReportMissingField before reading past its bytes.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

/// <summary>Outfit record: the items (INAM, a FormID list) an actor wears.</summary>
public class OTFT : TESForm
{
    public OTFT() : base()
    {
    }

    public OTFT(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }

    public List<uint> Items { get; set; } = new();

    public override void Load()
    {
        foreach (var field in GetFields())
        {
            switch (field.Signature)
            {
                case "EDID":
                    EditorId = field.Reader.ReadNullTerminatedString();
                    break;
                case "INAM":
                    // Length / 4 rounds down, so a 12-byte INAM adds three IDs. Items is appended
                    // to and never cleared, so the IDs of several INAM fields add up.
                    for (int i = 0; i < field.Length / 4; i++) Items.Add(field.Reader.ReadUInt32());
                    break;
                default:
                    ESMImporter.ReportMissingField(field.Signature, Signature);
                    field.Reader.ReadBytes(field.Length);
                    break;
            }
        }
    }
}
