/*
 * Reads one ASTM form, keeping only its editor ID from EDID and its Description from DESC through
 * ReadDisplayString. Every other subfield is reported as missing and its Length bytes are read
 * past. Check is called after each field.
 */
using System.IO;
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

public class ASTM : ESMProcessor.TESForm
{
  public string Description { get; set; }

  public ASTM()
  {
  }

  public ASTM(string signature, BinaryReader reader, long baseOffset)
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
        case "DESC":
          Description = item.ReadDisplayString();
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
