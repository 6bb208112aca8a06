/*
 * Reads one AUVF form, keeping only the EDID editor ID. Every other subfield is reported as
 * missing against this form's signature and its Length bytes are read past, and Check runs after
 * each field either way.
 */
using System.IO;
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

public class AUVF : ESMProcessor.TESForm
{
  public AUVF()
  {
  }

  public AUVF(string signature, BinaryReader reader, long baseOffset)
    : base(signature, reader, baseOffset)
  {
  }

  public override void Load()
  {
    foreach (var item in GetFields())
    {
      if (item.Signature == "EDID")
      {
        EditorId = item.Reader.ReadNullTerminatedString(0);
      }
      else
      {
        ESMImporter.ReportMissingField(item.Signature, Signature);
        item.Reader.ReadBytes(item.Length);
      }

      item.Check();
    }
  }
}
