/*
 * Reads one ASTP form. Four null-terminated strings from MPRT, FPRT, MCHT and FCHT fill the male
 * and female parent and child titles, and DATA gives a four-byte Flags value. Unrecognised
 * signatures are reported and skipped by reading their Length bytes, then Check runs for each
 * field.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

public class ASTP : ESMProcessor.TESForm
{
  public string Maleparenttitle { get; set; }

  public string Femaleparenttitle { get; set; }

  public string Malechildtitle { get; set; }

  public string Femalechildtitle { get; set; }

  /// <summary>
  /// Read from DATA as four bytes; it stays 0 when the form has no DATA subfield, just as the title
  /// strings stay null without their subfields.
  /// </summary>
  public uint Flags { get; set; }

  public ASTP()
  {
  }

  public ASTP(string signature, BinaryReader reader, long baseOffset)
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
        case "MPRT":
          Maleparenttitle = item.Reader.ReadNullTerminatedString(0);
          break;
        case "FPRT":
          Femaleparenttitle = item.Reader.ReadNullTerminatedString(0);
          break;
        case "MCHT":
          Malechildtitle = item.Reader.ReadNullTerminatedString(0);
          break;
        case "FCHT":
          Femalechildtitle = item.Reader.ReadNullTerminatedString(0);
          break;
        case "DATA":
          Flags = item.Reader.ReadUInt32();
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
