/*
 * Parses an ALCH record into typed properties, including its effect list. Load walks the GetFields
 * list by index because DEST, the CTDA handler and EFID handling take the list and index by
 * reference and may consume following fields. Case order decides who owns a CTDA field: the DEST
 * case takes a condition only when DEST.OwnsCondition accepts it, and every other CTDA goes to
 * Effects. ENIT's layout depends on FormVersion, and fieldData.Check runs after every field.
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
using static Server76.Logic.ESM.ESMProcessor.FieldReadExtensions;
using Server76.Common.Common;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Alchemy Item record in ESM 
/// </summary>
public class ALCH : TESForm
{
    /// <summary>
    /// Recomputed from the base FormFlags on each read; no separate storage.
    /// </summary>
    public ALCH_BOOK_SCRL_AMMO_ARMO_INGR_KEYM_MISC_FURN_WEAPFlags AlchFlags => (ALCH_BOOK_SCRL_AMMO_ARMO_INGR_KEYM_MISC_FURN_WEAPFlags)FormFlags;
    public ObjectboundsStruct Objectbounds { get; set; }        //OBND
    public OPDSStruct? Objectplacementdefaults { get; set; }    //OPDS
    public KSIZ Keywordslist { get; set; } = new KSIZ();        //KSIZ
    public MODL Modelgroup { get; set; } = new MODL();          //MODL
    public uint Previewtransform { get; set; }                  //PTRN
    public uint Snaptemplate { get; set; }                      //SNTP
    public ATXFLAG Atxflags { get; set; }                       //XALG
    public string? Name { get; set; }                           //FULL
    public DEST Destructible { get; set; } = new DEST();        //DEST
    public string? Inventoryimage { get; set; }                 //ICON
    public string? Messageicon { get; set; }                    //MICO
    public uint Pickupsound { get; set; }                       //YNAM
    public uint Putdownsound { get; set; }                      //ZNAM
    public uint Equipmenttype { get; set; }                     //ETYP
    public uint Craftingsound { get; set; }                     //CUSD
    public string? Description { get; set; }                    //DESC
    public float Weight { get; set; }                           //DATA
    /// <summary>
    /// Stays null until an ENIT field is read.
    /// </summary>
    public AlchEffectdataStruct Effectdata { get; set; }        //ENIT
    public string? Addictionname { get; set; }                  //DNAM
    public uint Maxitemid { get; set; }                         //MIID
    /// <summary>
    /// Receives EFID-group fields and the CTDA conditions not claimed by DEST.
    /// </summary>
    public EFID Effects { get; set; } = new EFID();             //EFID

    public ALCH()
    {
        
    }
    public ALCH(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }
    public override void Load()
    {
        // Indexed list so handlers can look ahead and advance past the fields they consume.
        var list = GetFields();
        for (var index = 0; index < list.Count; index++)
        {
            var fieldData = list[index];
            switch (fieldData.Signature)
            {
                case "EDID":
                    EditorId = fieldData.Reader.ReadNullTerminatedString();
                    break;
                case "OBND":
                    Objectbounds = fieldData.ReadObjectBounds();
                    break;
                case "OPDS":
                    Objectplacementdefaults = new OPDSStruct(fieldData.Reader);
                    break;
                case "PTRN":
                    Previewtransform = fieldData.Reader.ReadUInt32();
                    break;
                case "SNTP":
                    Snaptemplate = fieldData.Reader.ReadUInt32();
                    break;
                case "XALG":
                    Atxflags = (ATXFLAG)fieldData.Reader.ReadULong(fieldData.Length);
                    break;
                case "FULL":
                    Name = fieldData.ReadDisplayString();
                    break;
                // KSIZ and KWDA share one KSIZ object, which is told the signature of each.
                case "KSIZ":
                    Keywordslist.Load(fieldData.Reader, fieldData.Signature, this);
                    break;
                case "KWDA":
                    Keywordslist.Load(fieldData.Reader, fieldData.Signature, this);
                    break;
                // Guarded cases are tested in order, so MODL.Tags and DEST.Tags take precedence
                // over the constant cases placed after them, including CTDA.
                case { } when MODL.Tags.Contains(fieldData.Signature):
                    Modelgroup.Load(fieldData.Reader, fieldData.Signature, this);
                    break;
                // A CTDA only reaches DEST when OwnsCondition confirms it at this index; otherwise
                // the CTDA case below receives it.
                case { } when DEST.Tags.Contains(fieldData.Signature) && (fieldData.Signature != "CTDA" || DEST.OwnsCondition(list, index)):
                    Destructible.Load(fieldData.Reader, fieldData.Signature, this, list, ref index);
                    break;
                case "ICON":
                    Inventoryimage = fieldData.Reader.ReadNullTerminatedString();
                    break;
                case "MICO":
                    Messageicon = fieldData.Reader.ReadNullTerminatedString();
                    break;
                case "YNAM":
                    Pickupsound = fieldData.Reader.ReadUInt32();
                    break;
                case "ZNAM":
                    Putdownsound = fieldData.Reader.ReadUInt32();
                    break;
                case "ETYP":
                    Equipmenttype = fieldData.Reader.ReadUInt32();
                    break;
                case "CUSD":
                    Craftingsound = fieldData.Reader.ReadUInt32();
                    break;
                case "DESC":
                    Description = fieldData.ReadDisplayString();
                    break;
                case "DATA":
                    // DATA holds a single 4-byte float weight.
                    Weight = fieldData.Reader.ReadSingle();
                    break;
                case "ENIT":
                    // ENIT is 20 bytes before form version 171, 24 from 171 with Health, and 28
                    // from 176 with Spoiled; for version 172 the reader stops after Health and
                    // Spoiled stays 0.
                    Effectdata = new AlchEffectdataStruct();
                    Effectdata.Value = fieldData.Reader.ReadInt32();
                    Effectdata.Flags = (ENITFlags)(int)fieldData.Reader.ReadUInt32();
                    Effectdata.Addiction = fieldData.Reader.ReadUInt32();
                    Effectdata.Addictionchance = fieldData.Reader.ReadSingle();
                    Effectdata.Consumesound = fieldData.Reader.ReadUInt32();
                    if (FormVersion >= 171)
                        Effectdata.Health = fieldData.Reader.ReadUInt32();
                    if (FormVersion >= 176)
                        Effectdata.Spoiled = fieldData.Reader.ReadUInt32();
                    break;
                case "DNAM":
                    Addictionname = fieldData.ReadDisplayString();
                    break;
                case "CTDA":
                    // Conditions not owned by DEST are passed to Effects; TryAddCondition receives
                    // index by reference and may advance it.
                    Effects.TryAddCondition(list, ref index);
                    break;
                case { } when EFID.Tags.Contains(fieldData.Signature):
                    // index is passed by reference, so an effect group can consume the fields that
                    // follow it.
                    Effects.Load(fieldData.Reader, fieldData.Signature, this, list, ref index);
                    break;
                case "MIID":
                    Maxitemid = fieldData.Reader.ReadUInt32();
                    break;
                default:
                    // Unknown signatures are reported against this record type and their bytes
                    // read through.
                    ESMImporter.ReportMissingField(fieldData.Signature, Signature);
                    fieldData.Reader.ReadBytes(fieldData.Length);
                    break;
            }
            fieldData.Check();
        }
    }
    /// <summary>
    /// ENIT payload; Health and Spoiled are only filled for newer form versions and otherwise stay
    /// 0.
    /// </summary>
    public class AlchEffectdataStruct
    {
        [Key]
        public uint FormID { get; set; }
        public int Value { get; set; }
        public ENITFlags Flags { get; set; }
        public uint Addiction { get; set; }
        public float Addictionchance { get; set; }
        public uint Consumesound { get; set; }
        public uint Health { get; set; }
        public uint Spoiled { get; set; }
    }
}
