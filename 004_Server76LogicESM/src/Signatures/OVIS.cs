/*
 * Reads an OVIS record, keeping only its editor ID. Every field from GetFields other than EDID is
 * reported through ESMImporter.ReportMissingField, and its bytes are read past.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

/// <summary>OVIS record; only its editor ID is read, other fields are reported.</summary>
public class OVIS : TESForm
{
    public OVIS() : base()
    {
    }

    public OVIS(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }

    public override void Load()
    {
        foreach (var field in GetFields())
        {
            if (field.Signature == "EDID")
            {
                EditorId = field.Reader.ReadNullTerminatedString();
                // The continue skips the report below, so EDID is never listed as a missing field.
                continue;
            }
            ESMImporter.ReportMissingField(field.Signature, Signature);
            field.Reader.ReadBytes(field.Length);
        }
    }
}
