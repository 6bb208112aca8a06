/*
 * Reads one AVTR form. EDID gives the editor ID, XALG a flag set, FULL a display name, SWFI a
 * null-terminated string and RENT a four-byte value. Unrecognised subfields are reported and read
 * past, and Check follows every field.
 */
using System.IO;
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

public class AVTR : ESMProcessor.TESForm
{
  public ATXFLAG Atxflags { get; set; }

  public string Name { get; set; }

  public string Swfi { get; set; }

  public uint Rent { get; set; }

  public AVTR()
  {
  }

  public AVTR(string signature, BinaryReader reader, long baseOffset)
    : base(signature, reader, baseOffset)
  {
  }

  public override void Load()
  {
    foreach (var item in GetFields())
    {
      switch (item.Signature)
      {
        case "EDID":
          EditorId = item.Reader.ReadNullTerminatedString(0);
          break;
        case "XALG":
          // ReadULong receives the subfield's own Length, and its result is cast to ATXFLAG.
          Atxflags = (ATXFLAG)item.Reader.ReadULong(item.Length);
          break;
        case "FULL":
          Name = item.ReadDisplayString();
          break;
        case "SWFI":
          Swfi = item.Reader.ReadNullTerminatedString(0);
          break;
        case "RENT":
          Rent = item.Reader.ReadUInt32();
          break;
        default:
          ESMImporter.ReportMissingField(item.Signature, Signature);
          item.Reader.ReadBytes(item.Length);
          break;
      }

      item.Check();
    }
  }
}
