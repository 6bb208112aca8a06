/*
 * Reads one ARTO form. Load walks the subfields from GetFields in order and sends each one to a
 * property by its four-character signature. Keyword and model subfields go to the shared KSIZ and
 * MODL loaders. Any signature it does not recognise is reported and skipped. Check runs on every
 * field after its branch, whichever branch was taken.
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

public class ARTO : ESMProcessor.TESForm
{
  public ObjectboundsStruct Objectbounds { get; set; }

  public uint Previewtransform { get; set; }

  public ATXFLAG Atxflags { get; set; }

  public int Arttype { get; set; }

  /// <summary>
  /// Created up front so Load can pass KSIZ and KWDA fields straight to it without a null test; a
  /// form with neither field keeps an empty instance.
  /// </summary>
  public KSIZ Keywordslist { get; set; } = new KSIZ();

  public MODL Modelgroup { get; set; } = new MODL();

  public ARTO()
  {
  }

  public ARTO(string signature, BinaryReader reader, long baseOffset)
    : base(signature, reader, baseOffset)
  {
  }

  public override void Load()
  {
    foreach (var item in GetFields())
    {
      string signature = item.Signature;
      switch (signature)
      {
        case "EDID":
          EditorId = item.Reader.ReadNullTerminatedString(0);
          break;
        case "OBND":
          Objectbounds = item.ReadObjectBounds();
          break;
        case "PTRN":
          Previewtransform = item.Reader.ReadUInt32();
          break;
        case "XALG":
          Atxflags = (ATXFLAG)item.Reader.ReadULong(item.Length);
          break;
        case "KSIZ":
          Keywordslist.Load(item.Reader, item.Signature, this);
          break;
        case "KWDA":
          Keywordslist.Load(item.Reader, item.Signature, this);
          break;
        default:
          // DNAM is handled in the default branch after the MODL tag test, so it reaches Arttype
          // only while "DNAM" is not one of MODL.Tags.
          if (signature != null && MODL.Tags.Contains(signature))
          {
            Modelgroup.Load(item.Reader, item.Signature, this);
          }
          else if (signature == "DNAM")
          {
            Arttype = item.Reader.ReadInt32();
          }
          else
          {
            ESMImporter.ReportMissingField(item.Signature, Signature);
            item.Reader.ReadBytes(item.Length);
          }

          break;
      }

      item.Check();
    }
  }
}
