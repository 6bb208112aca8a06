/*
 * Reads an AECH record's editor ID and its KNAM value into Soundeffects. DNAM is read through and
 * discarded, and any other signature is reported and skipped.
 */
using Server76.Common.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;
using System;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.IO;
using Server76.Common;

namespace Server76.Logic.ESM.Signatures;

public class AECH : TESForm
{
    /// <summary>
    /// Created up front so KNAM can be written directly; Type stays 0 when KNAM is absent.
    /// </summary>
    public SoundeffectsStruct Soundeffects { get; set; } = new SoundeffectsStruct();
    
    public AECH()
    {
        
    }
    public AECH(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }
    public override void Load()
    {
        foreach (var fieldData in GetFields())
        {
            switch (fieldData.Signature)
            {
                case "EDID":
                    EditorId = fieldData.Reader.ReadNullTerminatedString();
                    break;
                case "KNAM":
                    Soundeffects.Type = fieldData.Reader.ReadUInt32();
                    break;
                case "DNAM":
                    // The DNAM bytes are consumed without being stored.
                    fieldData.Reader.ReadBytes(fieldData.Length);
                    break;
                default:
                    ESMImporter.ReportMissingField(fieldData.Signature, Signature);
                    fieldData.Reader.ReadBytes(fieldData.Length);
                    break;
            }
        }
    }
    /// <summary>
    /// Holds the KNAM value; FormID is marked as the data-annotation key and is not set by Load.
    /// </summary>
    public class SoundeffectsStruct
    {
        [Key]
        public uint FormID { get; set; }
        public uint Type { get; set; }  //KNAM
    }
}
