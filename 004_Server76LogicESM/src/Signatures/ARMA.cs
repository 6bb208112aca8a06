/*
 * Reads one record's subfields into typed properties: Load walks the fields in order and switches
 * on each signature. Scalar fields overwrite their property, so a repeated signature keeps its
 * last value, while model fields are handed to MODL.Load. Bone data is built across the BSMP,
 * BSMB, BMMP and BSMS fields, with activeBone and activeBoneHasModifiers shared as cursor state,
 * so the order of those fields decides where each value lands. Unknown signatures are reported and
 * their bytes skipped.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

public class ARMA : TESForm
{
    public ATXFLAG Atxflags { get; set; }

    /// <summary>
    /// Starts as an empty instance, but a BOD2 field replaces it with one that sets only
    /// Firstpersonflags.
    /// </summary>
    public BipedbodytemplateStruct? Bipedbodytemplate { get; set; } = new();

    public uint Race { get; set; }

    public ArmorPriorityDataStruct? Data { get; set; }

    public MODL? Maleworldmodel { get; set; } = new();

    public MODL? Femaleworldmodel { get; set; } = new();

    public MODL? Malefirstpersonmodel { get; set; } = new();

    public MODL? Femalefirstpersonmodel { get; set; } = new();

    public uint Maleskintexture { get; set; }

    public uint Femaleskintexture { get; set; }

    public uint Maleskintextureswaplist { get; set; }

    public uint Femaleskintextureswaplist { get; set; }

    public uint Additionalraces { get; set; }

    public uint Footstepsound { get; set; }

    public uint Artobject { get; set; }

    public List<BonedatasStruct>? Bonedatas { get; set; } = new();

    /// <summary>
    /// The entry that bone subfields currently write into. The same reference is held in Bonedatas,
    /// so changes made through it show up in the list.
    /// </summary>
    private BonedatasStruct? activeBone;

    /// <summary>
    /// Set once BMMP has been read for the current bone entry, so later BSMB names go to its modifiers.
    /// </summary>
    private bool activeBoneHasModifiers;

    public ARMA() : base() { }

    public ARMA(string signature, BinaryReader reader, long baseOffset)
      : base(signature, reader, baseOffset)
    { }

    public override void Load()
    {
      foreach (var field in GetFields())
      {
        switch (field.Signature)
        {
          case "EDID":
            EditorId = field.Reader.ReadNullTerminatedString();
            break;
          case "XALG":
            // The field length is passed to ReadULong instead of a fixed-width read.
            Atxflags = (ATXFLAG)field.Reader.ReadULong(field.Length);
            break;
          case "BOD2":
            Bipedbodytemplate = new BipedbodytemplateStruct
            {
              Firstpersonflags = field.Reader.ReadUInt32()
            };
            break;
          case "RNAM":
            Race = field.Reader.ReadUInt32();
            break;
          case "DNAM":
            // DNAM layout consumed here: four priority and slider bytes, two skipped bytes, one
            // sound byte, one skipped byte, then a four-byte float, twelve bytes in all.
            Data = new ArmorPriorityDataStruct
            {
              Malepriority = field.Reader.ReadByte(),
              Femalepriority = field.Reader.ReadByte(),
              Weightslidermale = field.Reader.ReadByte(),
              Weightsliderfemale = field.Reader.ReadByte()
            };
            field.Reader.ReadBytes(2); // missing
            Data.Detectionsoundvalue = field.Reader.ReadByte();
            field.Reader.ReadBytes(1);
            Data.Weaponadjust = field.Reader.ReadSingle();
            break;
          case "MOD2":
            // MOD2 and MOD3 load into the instance made by the property initializer, so a repeated
            // field loads into that same object again.
            Maleworldmodel!.Load(field.Reader, field.Signature, this);
            break;
          case "MOD3":
            Femaleworldmodel!.Load(field.Reader, field.Signature, this);
            break;
          case "MOD4":
            // MOD4 and MOD5 replace the object first, so each occurrence starts from a fresh MODL.
            Malefirstpersonmodel = new MODL();
            Malefirstpersonmodel.Load(field.Reader, field.Signature, this);
            break;
          case "MOD5":
            Femalefirstpersonmodel = new MODL();
            Femalefirstpersonmodel.Load(field.Reader, field.Signature, this);
            break;
          case "NAM0":
            Maleskintexture = field.Reader.ReadUInt32();
            break;
          case "NAM1":
            Femaleskintexture = field.Reader.ReadUInt32();
            break;
          case "NAM2":
            Maleskintextureswaplist = field.Reader.ReadUInt32();
            break;
          case "NAM3":
            Femaleskintextureswaplist = field.Reader.ReadUInt32();
            break;
          case "MODL":
            Additionalraces = field.Reader.ReadUInt32();
            break;
          case "SNDD":
            Footstepsound = field.Reader.ReadUInt32();
            break;
          case "ONAM":
            Artobject = field.Reader.ReadUInt32();
            break;
          case "BSMP":
            // Each BSMP opens a new bone entry and clears the modifier flag, so the BSMB names
            // that follow go to weight scales until a BMMP arrives.
            activeBone = new BonedatasStruct();
            activeBoneHasModifiers = false;
            Bonedatas!.Add(activeBone);
            activeBone.Bonescalegender = field.Reader.ReadInt32();
            break;
          case "BSMB":
            // After BMMP the name belongs to the current entry's bone modifiers, otherwise to its weight scales.
            if (activeBone is null)
            {
              activeBone = new BonedatasStruct();
              activeBoneHasModifiers = false;
              Bonedatas!.Add(activeBone);
            }
            if (activeBoneHasModifiers)
            {
              activeBone.Bonemodifiers.Name = field.Reader.ReadNullTerminatedString();
              break;
            }
            activeBone.Boneweightscales.Name = field.Reader.ReadNullTerminatedString();
            break;
          case "BSMS":
            // The length check alone decides the branch, whatever activeBoneHasModifiers says. For
            // example, a 0xC-byte field is three floats read as Miny, Minz and Maxy.
            if (activeBone is not null && field.Length == 0xC)
            {
              activeBone.Bonemodifiers.Modifiers = new ModifiersStruct
              {
                Miny = field.Reader.ReadSingle(),
                Minz = field.Reader.ReadSingle(),
                Maxy = field.Reader.ReadSingle(),
              };
              break;
            }
            // Any other length is read as nine floats, 36 bytes, in thin, muscular and fat
            // triples. An earlier BSMP or BSMB must have set activeBone.
            activeBone!.Boneweightscales.Weightscalevalues = new WeightscalevaluesStruct
            {
              Thin = [field.Reader.ReadSingle(), field.Reader.ReadSingle(), field.Reader.ReadSingle()],
              Muscular = [field.Reader.ReadSingle(), field.Reader.ReadSingle(), field.Reader.ReadSingle()],
              Fat = [field.Reader.ReadSingle(), field.Reader.ReadSingle(), field.Reader.ReadSingle()],
            };
            break;
          case "BMMP":
            // Switches the current entry into modifier mode for the BSMB names that follow. It
            // needs an entry already opened by BSMP or BSMB.
            activeBone!.Bonemodifiersgender = field.Reader.ReadInt32();
            activeBoneHasModifiers = true;
            break;
          default:
            // The unread bytes are skipped so the reader is positioned at the next field.
            ESMImporter.ReportMissingField(field.Signature, Signature);
            field.Reader.ReadBytes(field.Length);
            break;
        }
        field.Check();
      }
    }

    /// <summary>
    /// Holds the values parsed from DNAM. Load never assigns FormID.
    /// </summary>
    public class ArmorPriorityDataStruct
    {
      [Key]
      public uint FormID { get; set; }

      public byte Malepriority { get; set; }

      public byte Femalepriority { get; set; }

      public byte Weightslidermale { get; set; }

      public byte Weightsliderfemale { get; set; }

      public byte Detectionsoundvalue { get; set; }

      public float Weaponadjust { get; set; }
    }
  }
