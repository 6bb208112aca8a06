/*
 * Walks this record's fields without interpreting any of them. Every signature reaches the default
 * case, which reports it as unhandled for this record type and reads past its payload; the field
 * is then checked.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.ESM.Signatures;

public class GDRY : TESForm
{
    public GDRY() : base()
    {
    }

    public GDRY(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }

    public override void Load()
    {
        var fields = GetFields();
        for (int i = 0; i < fields.Count; i++)
        {
            var field = fields[i];
            switch (field.Signature)
            {
                default:
                    ESMImporter.ReportMissingField(field.Signature, Signature);
                    field.Reader.ReadBytes(field.Length);
                    break;
            }
            field.Check();
        }
    }
}
