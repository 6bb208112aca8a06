/*
 * Reads a record that keeps only its editor id and attached script data (VMAD); every other
 * subrecord is reported through ESMImporter.ReportMissingField and then read past by its length,
 * with field.Check run after each one.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.IO;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// QMDL. Unused, unknown purpose.
/// </summary>
public class QMDL : TESForm
{
    /// <summary>
    /// VMAD: Information about attached Papyrus scripts.
    /// </summary>
    public VMAD Virtualmachineadapter { get; set; }

    public QMDL()
    {

    }

    /// <summary>
    /// Hands the header to TESForm; nothing is read until Load.
    /// </summary>
    public QMDL(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }

    public override void Load()
    {
        foreach (var field in GetFields())
        {
            switch (field.Signature)
            {
                case "EDID":
                    {
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    }
                // Virtualmachineadapter has no initializer, so it stays null when no VMAD
                // subrecord is present.
                case "VMAD":
                    {
                        Virtualmachineadapter = field.ReadVMAD();
                        break;
                    }
                default:
                    {
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                    }
            }
            field.Check();
        }
    }
}
