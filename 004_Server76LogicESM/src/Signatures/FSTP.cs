/*
 * Loads a footstep form from three known subrecords: the editor id, a 4-byte DATA value stored as
 * Impactdataset, and a null-terminated ANAM tag. Any other signature is reported to ESMImporter
 * and its bytes skipped, and field.Check() runs after each subrecord.
 */
using System.IO;
using System.Numerics;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Common;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Footstep
/// </summary>
public class FSTP : TESForm
{
    /// <summary>
    /// Impactdataset
    /// </summary>
    public uint Impactdataset { get; set; }
    
    /// <summary>
    /// Tag
    /// </summary>
    public string Tag { get; set; }
    public FSTP()
    {
    }

    public FSTP(string signature, BinaryReader reader, long baseOffset)
        : base(signature, reader, baseOffset)
    {
    }

        public override void Load()
        {
            foreach (var field in GetFields())
            {
                switch (field.Signature)
                {
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    // A repeated DATA or ANAM overwrites the earlier value.
                    case "DATA":
                        Impactdataset = field.Reader.ReadUInt32();
                        break;
                    case "ANAM":
                        Tag = field.Reader.ReadNullTerminatedString();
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
