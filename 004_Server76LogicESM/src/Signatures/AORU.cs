/*
 * Reads a record holding a single radius and delay block: Load walks the subrecords once, takes
 * EDID and AOR2, and reports and skips the rest.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

public class AORU : TESForm
{
    public RadiusDataStruct? Data { get; set; }

    public AORU() : base() { }

    public AORU(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

    public override void Load()
    {
      // foreach is enough here, since no loader needs to move the loop index.
      foreach (var field in GetFields())
      {
        switch (field.Signature)
        {
          case "EDID":
            EditorId = field.Reader.ReadNullTerminatedString();
            break;
          // AOR2 is three floats (12 bytes), two flag bytes where any nonzero value is true, then
          // two discarded bytes, 16 bytes in all.
          case "AOR2":
            Data = new RadiusDataStruct
            {
              Radius = field.Reader.ReadSingle(),
              Mindelay = field.Reader.ReadSingle(),
              Maxdelay = field.Reader.ReadSingle(),
              Requireslos = field.Reader.ReadByte() > 0,
              Combattarget = field.Reader.ReadByte() > 0
            };
            field.Reader.ReadBytes(2); // unknown
            break;
          default:
            ESMImporter.ReportMissingField(field.Signature, Signature);
            field.Reader.ReadBytes(field.Length);
            break;
        }
        field.Check();
      }
    }

    public class RadiusDataStruct
    {
      [Key]
      public uint FormID { get; set; }

      public float Radius { get; set; }

      public float Mindelay { get; set; }

      public float Maxdelay { get; set; }

      public bool Requireslos { get; set; }

      public bool Combattarget { get; set; }
    }
  }
