/*
 * Reads one ASPC form by looping over its subfields and mapping each signature to a single
 * property, mostly four-byte values read as uint. Unknown signatures are reported against this
 * form's signature and their bytes read past, and Check follows every field. A property whose
 * subfield is absent keeps its default value, such as zero or false.
 */
using System.IO;
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

public class ASPC : ESMProcessor.TESForm
{
  public ObjectboundsStruct Objectbounds { get; set; }

  public OPDSStruct Objectplacementdefaults { get; set; }

  public uint Defaultlayer { get; set; }

  public uint Loopingsound { get; set; }

  public uint Usesoundfromregion { get; set; }

  public uint Envtype { get; set; }

  public bool Isinterior { get; set; }

  public ushort Weatherattenuation { get; set; }

  public byte Boolvalue { get; set; }

  public float Floatvalue { get; set; }

  /// <summary>
  /// Its setter is private, so only Load fills it, from the FNAM subfield read as two bytes.
  /// </summary>
  public ushort FNAM { get; private set; }

  public ASPC()
  {
  }

  public ASPC(string signature, BinaryReader reader, long baseOffset)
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
        case "OBND":
          Objectbounds = item.ReadObjectBounds();
          break;
        case "OPDS":
          Objectplacementdefaults = new OPDSStruct(item.Reader);
          break;
        case "DEFL":
          Defaultlayer = item.Reader.ReadUInt32();
          break;
        case "SNAM":
          Loopingsound = item.Reader.ReadUInt32();
          break;
        case "RDAT":
          Usesoundfromregion = item.Reader.ReadUInt32();
          break;
        case "BNAM":
          Envtype = item.Reader.ReadUInt32();
          break;
        case "XTRI":
          // Any nonzero byte counts as true, so 1 and 2 both give true; only 0 gives false.
          Isinterior = item.Reader.ReadByte() > 0;
          break;
        case "WNAM":
          Weatherattenuation = item.Reader.ReadUInt16();
          break;
        case "BEVA":
          // Kept as the raw byte, unlike XTRI, which is turned into a bool.
          Boolvalue = item.Reader.ReadByte();
          break;
        case "FEVA":
          Floatvalue = item.Reader.ReadSingle();
          break;
        case "FNAM":
          FNAM = item.Reader.ReadUInt16();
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
