/*
 * Reads an AMDL record whose DNAM field carries fixed aim values: cone-of-fire angles and rates,
 * recoil limits and arcs, and stability. Load handles each GetFields entry in order and decodes
 * DNAM into a new SoundDataStruct. It reports and skips unknown signatures and calls
 * fieldData.Check after every field.
 */
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.IO;
using Server76.Common;

namespace Server76.Logic.ESM.Signatures;

public class AMDL : TESForm
{
    /// <summary>
    /// Null until a DNAM field is read; a later DNAM replaces it.
    /// </summary>
    public SoundDataStruct Data { get; set; }             //DNAM
    public AMDL()
    {
        
    }
    public AMDL(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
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
                case "DNAM":
                    // DNAM is read as 15 consecutive 4-byte values, 60 bytes in total, so the read
                    // order must match the stored layout exactly. Milliseconds and
                    // Runawayrecoilshots are unsigned integers, and the rest are floats.
                    Data = new SoundDataStruct();
                    Data.Coneoffireminangle = fieldData.Reader.ReadSingle();
                    Data.Coneoffiremaxangle = fieldData.Reader.ReadSingle();
                    Data.Coneoffireincreasepershot = fieldData.Reader.ReadSingle();
                    Data.Coneoffiredecreasepersec = fieldData.Reader.ReadSingle();
                    Data.Milliseconds = fieldData.Reader.ReadUInt32();
                    Data.Coneoffiresneakmult = fieldData.Reader.ReadSingle();
                    Data.Recoildiminishspringforce = fieldData.Reader.ReadSingle();
                    Data.Recoildiminishsightsmult = fieldData.Reader.ReadSingle();
                    Data.Recoilmaxpershot = fieldData.Reader.ReadSingle();
                    Data.Recoilminpershot = fieldData.Reader.ReadSingle();
                    Data.Runawayrecoilshots = fieldData.Reader.ReadUInt32();
                    Data.Recoilarc = fieldData.Reader.ReadSingle();
                    Data.Recoilarcrotate = fieldData.Reader.ReadSingle();
                    Data.Coneoffireironsightsmult = fieldData.Reader.ReadSingle();
                    Data.Basestability = fieldData.Reader.ReadSingle();
                    break;
                default:
                    // Unknown signatures are reported against this record type and their Length
                    // bytes consumed.
                    ESMImporter.ReportMissingField(fieldData.Signature, Signature);
                    fieldData.Reader.ReadBytes(fieldData.Length);
                    break;
            }
            fieldData.Check();
        }
    }
}

/// <summary>
/// Plain holder for the DNAM values in read order; FormID is only marked as the data-annotation key
/// and is not set by Load.
/// </summary>
public class SoundDataStruct
{
    [Key]
    public uint FormID { get; set; }
    public float Coneoffireminangle { get; set; }
    public float Coneoffiremaxangle { get; set; }
    public float Coneoffireincreasepershot { get; set; }
    public float Coneoffiredecreasepersec { get; set; }
    public uint Milliseconds { get; set; }
    public float Coneoffiresneakmult { get; set; }
    public float Recoildiminishspringforce { get; set; }
    public float Recoildiminishsightsmult { get; set; }
    public float Recoilmaxpershot { get; set; }
    public float Recoilminpershot { get; set; }
    public uint Runawayrecoilshots { get; set; }
    public float Recoilarc { get; set; }
    public float Recoilarcrotate { get; set; }
    public float Coneoffireironsightsmult { get; set; }
    public float Basestability { get; set; }
}
