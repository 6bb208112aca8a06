/*
 * Reads an ADDN record into bounds, model, node index, sound and light references, and particle
 * data. Load handles each field from GetFields in order and calls fieldData.Check after each one.
 * When a scalar signature repeats, the later field overwrites the earlier value.
 */
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.IO;
using System.Linq;
using Server76.Common;

namespace Server76.Logic.ESM.Signatures;


/// <summary>
/// Addon Node record in ESM in namespace Server76.Logic.ESM.Signatures
/// </summary>
public class ADDN : TESForm
{
    /// <summary>
    /// Reinterprets the base FormFlags as ADDNFlags on each access, without storing anything.
    /// </summary>
    public ADDNFlags AddnFlags => (ADDNFlags)FormFlags;
    public ObjectboundsStruct Objectbounds { get; set; }    //OBND
    public ATXFLAG Atxflags { get; set; }               //XALG
    public MODL Modelgroup { get; set; } = new MODL();  //MODL
    
    /// <summary>
    /// Filled from either DATA or IKEK; whichever of the two appears later in the record wins.
    /// </summary>
    public int Nodeindex { get; set; }          //DATA//IKEK
    public uint Sound { get; set; }         //SNAM
    public uint Light { get; set; } //LNAM
    public ParticleData Data { get; set; }  //DNAM
    
    public ADDN()
    {
        
    }
    public ADDN(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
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
                // Checked before the constant cases below it, so a signature listed in MODL.Tags
                // goes to Modelgroup.
                case { } when MODL.Tags.Contains(fieldData.Signature):
                    Modelgroup.Load(fieldData.Reader, fieldData.Signature, this);
                    break;
                case "OBND":
                    Objectbounds = fieldData.ReadObjectBounds();
                    break;
                case "XALG":
                    Atxflags = (ATXFLAG)fieldData.Reader.ReadULong(fieldData.Length);
                    break;
                case "DATA":
                    Nodeindex = fieldData.Reader.ReadInt32();
                    break;
                case "IKEK":
                    Nodeindex = fieldData.Reader.ReadInt32();
                    break;
                case "SNAM":
                    Sound = fieldData.Reader.ReadUInt32();
                    break;
                case "LNAM":
                    Light = fieldData.Reader.ReadUInt32();
                    break;
                case "DNAM":
                    // DNAM is read as a signed 16-bit cap followed by 16-bit flags, 4 bytes in
                    // total; a new ParticleData replaces any earlier one.
                    Data = new ParticleData();
                    Data.Maxparticlesystemcap = fieldData.Reader.ReadInt16();
                    Data.Flags = fieldData.Reader.ReadUInt16();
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
    /// <summary>
    /// DNAM payload; Data stays null when the record has no DNAM field.
    /// </summary>
    public class ParticleData
    {
        [Key]
        public uint FormID { get; set; }
        public short Maxparticlesystemcap { get; set; }
        public ushort Flags { get; set; }
    }
}
