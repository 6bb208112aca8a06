/*
 * Parses a flora record into a FLOR form. Load walks the subrecords from GetFields by index and
 * dispatches on their signature. Simple ids and numbers go straight into properties. Model,
 * destructible and keyword subrecords go to the preallocated MODL, DEST and KSIZ helpers, which
 * gather data across several subrecords. DEST.Load receives the field list and the index by
 * reference, so it can move the loop forward. Every unknown signature is reported to ESMImporter
 * and skipped, and field.Check() runs after each subrecord.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Common;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Flora
/// </summary>
public class FLOR : TESForm
{
    /// <summary>
    /// Virtualmachineadapter
    /// </summary>
    public VMAD Virtualmachineadapter { get; set; }
    
    /// <summary>
    /// Objectbounds
    /// </summary>
    public ObjectboundsStruct Objectbounds { get; set; }
    
    /// <summary>
    /// Objectplacementdefaults
    /// </summary>
    public OPDSStruct Objectplacementdefaults { get; set; }
    
    /// <summary>
    /// Previewtransform
    /// </summary>
    public uint Previewtransform { get; set; }
    
    /// <summary>
    /// Snaptemplate
    /// </summary>
    public uint Snaptemplate { get; set; }
    
    /// <summary>
    /// Defaultlayer
    /// </summary>
    public uint Defaultlayer { get; set; }
    
    /// <summary>
    /// Atxflags
    /// </summary>
    public ATXFLAG Atxflags { get; set; }
    
    /// <summary>
    /// Name
    /// </summary>
    public string Name { get; set; }
    
    /// <summary>
    /// Modelgroup
    /// </summary>
    public MODL Modelgroup { get; set; } = new MODL();
    
    /// <summary>
    /// Destructible
    /// </summary>
    public DEST Destructible { get; set; } = new DEST();
    
    /// <summary>
    /// Keywordslist
    /// </summary>
    public KSIZ Keywordslist { get; set; } = new KSIZ();
    
    /// <summary>
    /// Properties
    /// </summary>
    public List<ActorCurveStruct> Properties { get; set; }
    
    /// <summary>
    /// NAM1LODP
    /// </summary>
    public NAM1LODPStruct NAM1LODP { get; set; }
    
    /// <summary>
    /// Markercolor
    /// </summary>
    public ColorStruct Markercolor { get; set; }
    
    /// <summary>
    /// Quest
    /// </summary>
    public uint Quest { get; set; }
    
    /// <summary>
    /// Activatetextoverride
    /// </summary>
    public string Activatetextoverride { get; set; }
    
    /// <summary>
    /// Flags
    /// </summary>
    public ushort Flags { get; set; }
    
    /// <summary>
    /// Ingredient
    /// </summary>
    public uint Ingredient { get; set; }
    
    /// <summary>
    /// Harvestsound
    /// </summary>
    public uint Harvestsound { get; set; }
    
    /// <summary>
    /// Ingredientproduction
    /// </summary>
    public IngredientproductionStruct Ingredientproduction { get; set; }
    
    /// <summary>
    /// Floraflags
    /// </summary>
    public uint Floraflags { get; set; }
    
    /// <summary>
    /// Maxharvest
    /// </summary>
    public float Maxharvest { get; set; }
    
    /// <summary>
    /// Minharvest
    /// </summary>
    public float Minharvest { get; set; }
    
    /// <summary>
    /// Maxharvestglobal
    /// </summary>
    public uint Maxharvestglobal { get; set; }
    
    /// <summary>
    /// Minharvestglobal
    /// </summary>
    public uint Minharvestglobal { get; set; }
    /// <summary>
    /// IngredientproductionStruct
    /// </summary>
    /// <remarks>
    /// Size: 4
    /// </remarks>
    public class IngredientproductionStruct
    {
        /// <summary>
        /// Entity key, which Load leaves unset. The 4-byte size is one byte per season, read from
        /// PFPC in Spring, Summer, Fall, Winter order.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        public uint FormID { get; set; }
        /// <summary>
        /// Spring
        /// </summary>
         public byte Spring { get; set; }
        
        /// <summary>
        /// Summer
        /// </summary>
         public byte Summer { get; set; }
        
        /// <summary>
        /// Fall
        /// </summary>
         public byte Fall { get; set; }
        
        /// <summary>
        /// Winter
        /// </summary>
         public byte Winter { get; set; }
    }
    /// <summary>
    /// Modelgroup, Destructible and Keywordslist start allocated, while Properties and the
    /// struct-valued members stay null until their subrecords are read.
    /// </summary>
    public FLOR()
    {
    }

    /// <summary>
    /// Passes the signature, reader and base offset to TESForm; parsing waits for Load.
    /// </summary>
    public FLOR(string signature, BinaryReader reader, long baseOffset)
        : base(signature, reader, baseOffset)
    {
    }

        /// <summary>
        /// Fills the form from its subrecords, each read through field.Reader before field.Check().
        /// A repeated single-valued subrecord overwrites the earlier value.
        /// </summary>
        public override void Load()
        {
            var fields = GetFields();

            // An index loop because the DEST branch passes i by ref and can advance it past the
            // subrecords it consumes.
            for (var i = 0; i < fields.Count; i++)
            {
                var field = fields[i];
                switch (field.Signature)
                {
                    // CITC and PAHD are passed over with Reader.Skip() and are neither stored nor
                    // reported as missing.
                    case "CITC":
                    case "PAHD":
                        field.Reader.Skip();
                        break;
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    case "VMAD":
                        Virtualmachineadapter = field.ReadVMAD();
                        break;
                    case "OBND":
                        Objectbounds = field.ReadObjectBounds();
                        break;
                    case "OPDS":
                        Objectplacementdefaults = new OPDSStruct(field.Reader);
                        break;
                    case "PTRN":
                        Previewtransform = field.Reader.ReadUInt32();
                        break;
                    case "SNTP":
                        Snaptemplate = field.Reader.ReadUInt32();
                        break;
                    case "DEFL":
                        Defaultlayer = field.Reader.ReadUInt32();
                        break;
                    // The XALG value is read with the field length passed to ReadULong, then cast
                    // to ATXFLAG.
                    case "XALG":
                        Atxflags = (ATXFLAG)field.Reader.ReadULong(field.Length);
                        break;
                    case "FULL":
                        Name = field.ReadDisplayString();
                        break;
                    // KSIZ and KWDA both go to the same Keywordslist, with the signature passed
                    // along, so one helper object receives both subrecords and can tell them
                    // apart.
                    case "KSIZ":
                        Keywordslist.Load(field.Reader, field.Signature, this);
                        break;
                    case "KWDA":
                        Keywordslist.Load(field.Reader, field.Signature, this);
                        break;
                    // Guarded cases are tested in textual order with the constant labels, so a
                    // signature in MODL.Tags or DEST.Tags is taken here before any constant case
                    // further down.
                    case var _ when MODL.Tags.Contains(field.Signature):
                        Modelgroup.Load(field.Reader, field.Signature, this);
                        break;
                    // Receives the field list and i by ref, so any subrecords DEST.Load consumes
                    // by advancing i are not visited again by this loop.
                    case var _ when DEST.Tags.Contains(field.Signature):
                        Destructible.Load(field.Reader, field.Signature, this, fields, ref i);
                        break;
                    // Each PRPS replaces Properties with a new list, then reads 12-byte triples
                    // until the end position computed from Length. The triples are an actor value
                    // id, a float value and a curve table id. Example: a Length of 24 yields two
                    // entries.
                    case "PRPS":
                        Properties = new List<ActorCurveStruct>();
                        var propertiesEnd = field.Reader.BaseStream.Position + field.Length;
                        while (field.Reader.BaseStream.Position < propertiesEnd)
                        {
                            var resultActorCurveStruct = new ActorCurveStruct();
                            resultActorCurveStruct.Actorvalue = field.Reader.ReadUInt32();
                            resultActorCurveStruct.Value = field.Reader.ReadSingle();
                            resultActorCurveStruct.Curvetable = field.Reader.ReadUInt32();
                            Properties.Add(resultActorCurveStruct);
                        }
                        break;
                    case "NAM1":
                        NAM1LODP = new NAM1LODPStruct();
                        field.Reader.ReadBytes(field.Length);
                        break;
                    case "PNAM":
                        Markercolor = field.ReadColor();
                        break;
                    case "QSTI":
                        Quest = field.Reader.ReadUInt32();
                        break;
                    // ATTX and RNAM both set Activatetextoverride, so whichever appears later in
                    // the record wins.
                    case "ATTX":
                        Activatetextoverride = field.ReadDisplayString();
                        break;
                    case "RNAM":
                        Activatetextoverride = field.ReadDisplayString();
                        break;
                    case "FNAM":
                        Flags = field.Reader.ReadUInt16();
                        break;
                    case "PFIG":
                        Ingredient = field.Reader.ReadUInt32();
                        break;
                    case "SNAM":
                        Harvestsound = field.Reader.ReadUInt32();
                        break;
                    case "PFPC":
                        Ingredientproduction = new IngredientproductionStruct();
                        Ingredientproduction.Spring = field.Reader.ReadByte();
                        Ingredientproduction.Summer = field.Reader.ReadByte();
                        Ingredientproduction.Fall = field.Reader.ReadByte();
                        Ingredientproduction.Winter = field.Reader.ReadByte();
                        break;
                    case "FLFG":
                        Floraflags = field.Reader.ReadUInt32();
                        break;
                    // FMAH and FMIH are floats, and FMAG and FMIG are 4-byte values; each one
                    // simply overwrites its property.
                    case "FMAH":
                        Maxharvest = field.Reader.ReadSingle();
                        break;
                    case "FMIH":
                        Minharvest = field.Reader.ReadSingle();
                        break;
                    case "FMAG":
                        Maxharvestglobal = field.Reader.ReadUInt32();
                        break;
                    case "FMIG":
                        Minharvestglobal = field.Reader.ReadUInt32();
                        break;
                    // Every unknown signature is reported, even one with zero length, and then its
                    // bytes are skipped.
                    default:
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                }
                // Runs on the subrecord captured at the top of this step, even when DEST.Load has
                // moved i.
                field.Check();
            }
        }


}
