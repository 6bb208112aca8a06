/*
 * Reads an armor record, the largest of these forms. Load walks the subrecords in order and writes
 * each into a typed property. How much of the DATA, FNAM and DAMA subrecords is read depends on
 * FormVersion from the base form. Repeated list tags append to collections, and destructible data
 * and object templates are handed to their own loaders. Object templates also change how later
 * FULL tags are handled. Unknown tags are reported to ESMImporter and skipped by length.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;

namespace Server76.Logic.ESM.Signatures;

public class ARMO : TESForm
{
    /// <summary>
    /// Same read-only cast of FormFlags to the shared item flag enum; it holds no state of its own.
    /// </summary>
    public ALCH_BOOK_SCRL_AMMO_ARMO_INGR_KEYM_MISC_FURN_WEAPFlags ArmoFlags
    {
      get { return (ALCH_BOOK_SCRL_AMMO_ARMO_INGR_KEYM_MISC_FURN_WEAPFlags)FormFlags; }
    }

    public VMAD? Virtualmachineadapter { get; set; }

    public OPDSStruct? Objectplacementdefaults { get; set; }

    public uint Previewtransform { get; set; }

    public uint Snaptemplate { get; set; }

    public ATXFLAG Atxflags { get; set; }

    public string? Name { get; set; }

    public uint Objecteffect { get; set; }

    public MODL? Malemodel { get; set; }

    public string? Maleinventoryimage { get; set; }

    public string? Malemessageicon { get; set; }

    public MODL? Femalemodel { get; set; }

    public string? Femaleinventoryimage { get; set; }

    public string? Femalemessageicon { get; set; }

    public BipedbodytemplateStruct? Bipedbodytemplate { get; set; }

    public uint Pickupsound { get; set; }

    public uint Putdownsound { get; set; }

    public uint Equipmenttype { get; set; }

    public uint Blockbashimpactdataset { get; set; }

    public uint Alternateblockmaterial { get; set; }

    public uint Race { get; set; }

    public string? Description { get; set; }

    public uint Instancenaming { get; set; }

    public List<uint>? Eligiblelevels { get; set; }

    public uint Breaksound { get; set; }

    public DEST Destructible { get; set; } = new();

    public KSIZ Keywordslist { get; set; } = new();

    /// <summary>
    /// A single addon index/addon pair; INDX and MODL write into it, so each later pair overwrites
    /// the earlier values.
    /// </summary>
    public ModelsStruct Models { get; set; } = new();

    public ArmordataStruct? Armordata { get; set; }

    public RatingaddondataStruct? Ratingaddondata { get; set; }

    public uint Templatearmor { get; set; }

    public List<uint>? Attachparentslots { get; set; }

    public List<ArmoResistanceStruct>? Resistances { get; set; } = new();

    public uint Damageresist { get; set; }

    public uint Durabilitymin { get; set; }

    public uint Conditiondamagescalefactor { get; set; }

    public uint Durabilitymax { get; set; }

    public uint Backpackposoffset { get; set; }

    public uint Virtualcurrency { get; set; }

    public ObjectboundsStruct? Objectbounds { get; set; }

    /// <summary>
    /// Starts empty, and its count decides below whether a FULL tag becomes Name.
    /// </summary>
    public List<OBTE>? Objecttemplate { get; set; } = new();

    public ARMO() : base()
  {
  }

  public ARMO(string signature, BinaryReader reader, long baseOffset)
    : base(signature, reader, baseOffset)
  {
  }

  public override void Load()
  {
      List<FieldData> fields = GetFields();
      // An index loop is needed because Destructible.Load receives i by reference and can advance
      // it.
      for (int i = 0; i < fields.Count; i++)
      {
        var field = fields[i];
        switch (field.Signature)
        {
          case "EDID":
            EditorId = field.Reader.ReadNullTerminatedString();
            break;
          case "VMAD":
            Virtualmachineadapter = field.ReadVMAD();
            break;
          case "OBND":
            Objectbounds = field.ReadObjectBounds();
            break;
          // These model subrecords are passed over with Skip and not stored.
          case "MO4S":
          case "MO2S":
          case "MO2T":
          case "MO4T":
            field.Reader.Skip();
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
          case "XALG":
            Atxflags = (ATXFLAG)field.Reader.ReadULong(field.Length);
            break;
          // FULL sets Name only while no object template has been loaded. Once one exists, FULL
          // falls to the default branch, where it goes to the object template loader if OBTE.Tags
          // holds it and is otherwise reported and skipped.
          case "FULL" when Objecttemplate!.Count == 0:
            Name = field.ReadDisplayString();
            break;
          case "EITM":
            Objecteffect = field.Reader.ReadUInt32();
            break;

          case "MOD2":
            Malemodel = new MODL();
            Malemodel.Load(field.Reader, field.Signature, this);
            break;
          // One ICON field holds two null-terminated strings, male first and then female; MICO
          // below follows the same pattern.
          case "ICON":
            Maleinventoryimage = field.Reader.ReadNullTerminatedString();
            Femaleinventoryimage = field.Reader.ReadNullTerminatedString();
            break;
          case "MICO":
            Malemessageicon = field.Reader.ReadNullTerminatedString();
            Femalemessageicon = field.Reader.ReadNullTerminatedString();
            break;
          case "MOD4":
            Femalemodel = new MODL();
            Femalemodel.Load(field.Reader, field.Signature, this);
            break;

          case "BOD2":
            Bipedbodytemplate = new BipedbodytemplateStruct
            {
              Firstpersonflags = field.Reader.ReadUInt32(),
            };
            break;

          case "YNAM":
            Pickupsound = field.Reader.ReadUInt32();
            break;
          case "ZNAM":
            Putdownsound = field.Reader.ReadUInt32();
            break;
          case "ETYP":
            Equipmenttype = field.Reader.ReadUInt32();
            break;
          case "BIDS":
            Blockbashimpactdataset = field.Reader.ReadUInt32();
            break;
          case "BAMT":
            Alternateblockmaterial = field.Reader.ReadUInt32();
            break;
          case "RNAM":
            Race = field.Reader.ReadUInt32();
            break;
          // Both keyword tags go to one loader, which is told which signature it is reading.
          case "KSIZ":
            Keywordslist.Load(field.Reader, field.Signature, this);
            break;
          case "KWDA":
            Keywordslist.Load(field.Reader, field.Signature, this);
            break;
          case "DESC":
            Description = field.ReadDisplayString();
            break;
          case "INRD":
            Instancenaming = field.Reader.ReadUInt32();
            break;
          // Each EILV starts a new list and reads uint32 values until the stream reaches the
          // field's end. For example, a 12-byte field gives three levels.
          case "EILV":
            Eligiblelevels = new List<uint>();
            long maxOffset = field.Reader.BaseStream.Position + field.Length;
            while (field.Reader.BaseStream.Position < maxOffset)
            {
              uint eilv = field.Reader.ReadUInt32();
              Eligiblelevels.Add(eilv);
            }
            break;
          case "IBSD":
            Breaksound = field.Reader.ReadUInt32();
            break;

          case "INDX":
            Models.Addonindex = field.Reader.ReadUInt16();
            break;
          case "MODL":
            Models.Armoraddon = field.Reader.ReadUInt32();
            break;

          // Value and Weight take 8 bytes. Health adds 4 more only when FormVersion is at least
          // 109, so a version 108 record ends after Weight.
          case "DATA":
            Armordata = new ArmordataStruct
            {
              Value = field.Reader.ReadInt32(),
              Weight = field.Reader.ReadSingle(),
            };
            if (FormVersion >= 109)
            {
              Armordata.Health = field.Reader.ReadUInt32();
            }
            break;

          // The base layout is two ushorts (4 bytes). FormVersion 99 or later adds a 4-byte
          // stagger rating, and 192 or later adds 4 more bytes that are read and discarded. For
          // example, version 192 reads 12 bytes and version 120 reads 8.
          case "FNAM":
            Ratingaddondata = new RatingaddondataStruct
            {
              Armorrating = field.Reader.ReadUInt16(),
              Baseaddonindex = field.Reader.ReadUInt16(),
            };
            if (FormVersion >= 99)
            {
              Ratingaddondata.Staggerrating = field.Reader.ReadInt32();
            }
            if (FormVersion >= 192)
            {
              field.Reader.ReadBytes(4);
            }
            break;
          // Each DAMA adds one resistance. It holds 8 bytes of damage type and value, plus a
          // 4-byte curve table when FormVersion is at least 152. Before that version, Curvetable
          // stays 0.
          case "DAMA":
            ArmoResistanceStruct ardaStruct = new()
            {
              Damagetype = field.Reader.ReadUInt32(),
              Value = field.Reader.ReadUInt32(),
            };
            if (FormVersion >= 152)
            {
              ardaStruct.Curvetable = field.Reader.ReadUInt32();
            }
            Resistances!.Add(ardaStruct);
            break;

          case "ARMO":
            Templatearmor = field.Reader.ReadUInt32();
            break;
          // Reads uint32 slots until the field's end, as EILV does, and replaces any earlier list.
          case "APPR":
            Attachparentslots = new List<uint>();
            long maxApprOffset = field.Reader.BaseStream.Position + field.Length;
            while (field.Reader.BaseStream.Position < maxApprOffset)
            {
              uint appr = field.Reader.ReadUInt32();
              Attachparentslots.Add(appr);
            }
            break;
          case "CVT0":
            Damageresist = field.Reader.ReadUInt32();
            break;
          case "CVT1":
            Durabilitymin = field.Reader.ReadUInt32();
            break;
          case "CVT2":
            Conditiondamagescalefactor = field.Reader.ReadUInt32();
            break;
          case "CVT3":
            Durabilitymax = field.Reader.ReadUInt32();
            break;
          case "ABPO":
            Backpackposoffset = field.Reader.ReadUInt32();
            break;
          case "VCRY":
            Virtualcurrency = field.Reader.ReadUInt32();
            break;
          // Destructible tags are checked before object-template tags. Each object-template group
          // gets a new OBTE appended to Objecttemplate, so from then on FULL is no longer taken as
          // Name.
          default:
            if (DEST.Tags.Contains(field.Signature))
            {
              Destructible.Load(field.Reader, field.Signature, this, fields, ref i);
            }
            else if (OBTE.Tags.Contains(field.Signature))
            {
              OBTE objectTemplate = new();
              objectTemplate.Load(field.Reader, field.Signature, this);
              Objecttemplate!.Add(objectTemplate);
            }
            else
            {
              ESMImporter.ReportMissingField(field.Signature, Signature);
              field.Reader.ReadBytes(field.Length);
            }
            break;
        }
        field.Check();
      }
    }

    /// <summary>
    /// FormID on these nested classes is marked as key through DataAnnotations but is never set by
    /// Load.
    /// </summary>
    public class ArmoResistanceStruct
    {
      [Key]
      public uint FormID { get; set; }

      public uint Damagetype { get; set; }

      public uint Value { get; set; }

      public uint Curvetable { get; set; }
    }

    public class ModelsStruct
    {
      [Key]
      public uint FormID { get; set; }

      public ushort Addonindex { get; set; }

      public uint Armoraddon { get; set; }
    }

    public class ArmordataStruct
    {
      [Key]
      public uint FormID { get; set; }

      public int Value { get; set; }

      public float Weight { get; set; }

      public uint Health { get; set; }
    }

    public class RatingaddondataStruct
    {
      [Key]
      public uint FormID { get; set; }

      public ushort Armorrating { get; set; }

      public ushort Baseaddonindex { get; set; }

      public int Staggerrating { get; set; }
    }
  }
