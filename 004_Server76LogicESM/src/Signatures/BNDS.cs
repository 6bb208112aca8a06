/*
 * Reads one BNDS form. EDID, OBND and TNAM each fill a single property, and DNAM is unpacked into
 * a new TileDataStruct of tile counts, a default colour and wind values. The default case comes
 * first in the switch, which in C# does not change how cases match. Unrecognised subfields are
 * reported and skipped, and Check runs after each one.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Numerics;
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

public class BNDS : ESMProcessor.TESForm
{
  public TileDataStruct Data { get; set; }

  public uint Texture { get; set; }

  public ObjectboundsStruct Objectbounds { get; set; }

  public BNDS()
  {
  }

  public BNDS(string signature, BinaryReader reader, long baseOffset)
    : base(signature, reader, baseOffset)
  {
  }

  public override void Load()
  {
    foreach (var item in GetFields())
    {
      switch (item.Signature)
      {
        default:
          ESMImporter.ReportMissingField(item.Signature, Signature);
          item.Reader.ReadBytes(item.Length);
          break;
        case "EDID":
          EditorId = item.Reader.ReadNullTerminatedString(0);
          break;
        case "OBND":
          Objectbounds = item.ReadObjectBounds();
          break;
        case "DNAM":
          Data = new TileDataStruct();
          Data.Defaulttilecount = item.Reader.ReadSingle();
          Data.Defaultslicecount = item.Reader.ReadSingle();
          Data.Defaulttilecountrelativetolength = item.Reader.ReadSingle();
          Data.Defaultcolor = new ColorStruct();
          // Each colour channel is stored as a float, scaled by 255 and truncated to a byte: 1.0
          // gives 255, while 0.5 gives 127.5, which the cast turns into 127.
          Data.Defaultcolor.Red = (byte)(item.Reader.ReadSingle() * 255f);
          Data.Defaultcolor.Green = (byte)(item.Reader.ReadSingle() * 255f);
          Data.Defaultcolor.Blue = (byte)(item.Reader.ReadSingle() * 255f);
          Data.Windsensibility = item.Reader.ReadSingle();
          // The last float is read only when the stream position is not equal to the field Length
          // after the first seven floats; otherwise Windflexibility stays 0.
          if (item.Reader.BaseStream.Position != item.Length)
          {
            Data.Windflexibility = item.Reader.ReadSingle();
          }

          break;
        case "TNAM":
          Texture = item.Reader.ReadUInt32();
          break;
      }

      item.Check();
    }
  }

  public class TileDataStruct
  {
    /// <summary>
    /// The Key attribute marks FormID as the identifier for data-annotation consumers; Load here
    /// never sets it.
    /// </summary>
    [Key]
    public uint FormID { get; set; }

    public float Defaulttilecount { get; set; }

    public float Defaultslicecount { get; set; }

    public float Defaulttilecountrelativetolength { get; set; }

    public ColorStruct Defaultcolor { get; set; }

    public float Windsensibility { get; set; }

    public float Windflexibility { get; set; }

    public TileDataStruct()
    {
    }
  }
}
