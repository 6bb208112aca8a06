/*
 * Reads one ATXO form, taking its editor ID from EDID and a four-byte Keywordreference from DATA.
 * Other subfields are reported and their bytes skipped, with Check after each.
 */
using System.IO;
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

public class ATXO : ESMProcessor.TESForm
{
  /// <summary>
  /// Stays 0 if the form carries no DATA subfield.
  /// </summary>
  public uint Keywordreference { get; set; }

  public ATXO()
  {
  }

  public ATXO(string signature, BinaryReader reader, long baseOffset)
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
        case "DATA":
          Keywordreference = item.Reader.ReadUInt32();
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
