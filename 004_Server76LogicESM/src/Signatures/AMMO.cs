/*
 * Turns one ammunition record into typed properties. The TESForm constructor is given the
 * signature, reader and base offset, and Load then walks the subrecords returned by GetFields in
 * order, switching on each four-character signature. Plain values are read directly. Nested blocks
 * are passed to the shared MODL, DEST and KSIZ loaders. Any unknown tag is reported to ESMImporter
 * and its bytes are consumed.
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

public class AMMO : TESForm
{
    /// <summary>
    /// Read-only view that casts the numeric FormFlags to the flag enum shared with other item
    /// records; nothing is stored here, so it always reflects the current FormFlags.
    /// </summary>
    public ALCH_BOOK_SCRL_AMMO_ARMO_INGR_KEYM_MISC_FURN_WEAPFlags AmmoFlags
    {
        get { return (ALCH_BOOK_SCRL_AMMO_ARMO_INGR_KEYM_MISC_FURN_WEAPFlags)FormFlags; }
    }

    public ObjectboundsStruct? Objectbounds { get; set; }

    public OPDSStruct? Objectplacementdefaults { get; set; }

    public uint Previewtransform { get; set; }

    public uint Snaptemplate { get; set; }

    public string? Name { get; set; }

    public uint Pickupsound { get; set; }

    public uint Putdownsound { get; set; }

    public string? Description { get; set; }

    public uint Virtualcurrency { get; set; }

    public ValueWeightStruct? Data { get; set; }

    public AmmoDnamStruct? Dnam { get; set; }

    public string? Shortname { get; set; }

    public string? Casingmodel { get; set; }

    public MODL? Modelinformation { get; set; }

    /// <summary>
    /// Modelgroup, Destructible and Keywordslist start as empty instances, so Load can hand them
    /// subrecords without null checks, and repeated tags reach the same object.
    /// </summary>
    public MODL Modelgroup { get; set; } = new();

    public DEST Destructible { get; set; } = new();

    public KSIZ Keywordslist { get; set; } = new();

    public AMMO() : base() { }

    public AMMO(string signature, BinaryReader reader, long baseOffset)
      : base(signature, reader, baseOffset)
    { }

    public override void Load()
    {
      List<FieldData> fields = GetFields();
      // An index loop is used instead of foreach because Destructible.Load takes i by reference
      // and can move it past the subrecords it consumes.
      for (int i = 0; i < fields.Count; i++)
      {
        var field = fields[i];
        switch (field.Signature)
        {
          case "PHST":
            field.Reader.Skip();
            break;
          case "EDID":
            EditorId = field.Reader.ReadNullTerminatedString();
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
          case "FULL":
            Name = field.ReadDisplayString();
            break;
          case "YNAM":
            Pickupsound = field.Reader.ReadUInt32();
            break;
          case "ZNAM":
            Putdownsound = field.Reader.ReadUInt32();
            break;
          case "DESC":
            Description = field.ReadDisplayString();
            break;
          // KSIZ and KWDA both go to the same keyword loader, which is given the signature, so one
          // object handles both tags.
          case "KSIZ":
            Keywordslist.Load(field.Reader, field.Signature, this);
            break;
          case "KWDA":
            Keywordslist.Load(field.Reader, field.Signature, this);
            break;
          case "VCRY":
            Virtualcurrency = field.Reader.ReadUInt32();
            break;
          case "DATA":
            Data = new ValueWeightStruct
            {
              Value = field.Reader.ReadUInt32(),
              Weight = field.Reader.ReadSingle()
            };
            break;
          // DNAM is laid out as Projectile (4 bytes), Flags (1), three discarded bytes, Damage (4)
          // and Health (4), 16 bytes in all; reading the three bytes keeps Damage at offset 8.
          case "DNAM":
            Dnam = new AmmoDnamStruct
            {
              Projectile = field.Reader.ReadUInt32(),
              Flags = field.Reader.ReadByte()
            };
            field.Reader.ReadBytes(3); // Missing
            Dnam.Damage = field.Reader.ReadSingle();
            Dnam.Health = field.Reader.ReadUInt32();
            break;
          case "ONAM":
            Shortname = field.ReadDisplayString();
            break;
          case "NAM1":
            Casingmodel = field.Reader.ReadNullTerminatedString();
            break;
          // NAM2 replaces Modelinformation with a fresh MODL each time, while the model tags
          // handled in default all load into the one Modelgroup.
          case "NAM2":
            Modelinformation = new MODL();
            Modelinformation.Load(field.Reader, field.Signature, this);
            break;
          // Explicit cases win over tag-set membership, and the MODL set is tested before the DEST
          // set. A tag in neither set is reported and skipped by its declared length, so the next
          // field still starts in the right place.
          default:
            if (MODL.Tags.Contains(field.Signature))
            {
              Modelgroup.Load(field.Reader, field.Signature, this);
              break;
            }
            else if (DEST.Tags.Contains(field.Signature))
            {
              Destructible.Load(field.Reader, field.Signature, this, fields, ref i);
              break;
            }
            ESMImporter.ReportMissingField(field.Signature, Signature);
            field.Reader.ReadBytes(field.Length);
            break;
        }

        // Runs after every field, whichever branch read it.
        field.Check();
      }
    }

    public class AmmoDnamStruct
    {
      /// <summary>
      /// Marked as key through DataAnnotations; Load never assigns it.
      /// </summary>
      [Key]
      public uint FormID { get; set; }

      public uint Projectile { get; set; }

      public byte Flags { get; set; }

      public float Damage { get; set; }

      public uint Health { get; set; }
    }
  }
