/*
 * Fills one actor-value record's properties from its subfields. Load walks the fields from
 * GetFields, picks a branch by each field's four-character signature, reads the value from that
 * field's own reader, and then calls Check on the field. Unknown signatures are reported to
 * ESMImporter and their payload is read and discarded.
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

public class AVIF : ESMProcessor.TESForm
{
  public string Durl { get; set; }

  public string Name { get; set; }

  public string Description { get; set; }

  public string Abbreviation { get; set; }

  public float Defaultvalue { get; set; }

  public float Minvalue { get; set; }

  public float Maxvalue { get; set; }

  public ESMActorValueFlags Flags { get; set; }

  public ESMActorValueType Type { get; set; }

  public ESMActorValueNetworkingFlags NetworkFlags { get; set; }

  public uint Actorvaluekeyword { get; set; }

  public uint Associatedlist { get; set; }

  public AVIF()
  {
  }

  /// <summary>
  /// The body is empty, so this constructor does only what the base constructor does; the
  /// properties stay unset until Load runs.
  /// </summary>
  public AVIF(string signature, BinaryReader reader, long baseOffset)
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
        case "DURL":
          Durl = item.Reader.ReadNullTerminatedString(0);
          break;
        case "FULL":
          Name = item.ReadDisplayString();
          break;
        case "DESC":
          // A DESC shorter than four bytes cannot hold the uint lookup id, so its bytes are read
          // and dropped and Description keeps any earlier value.
          if (item.Length >= 4)
          {
            Description = StringHelper.GetString(item.Reader.ReadUInt32(), "en");
          }
          else
          {
            item.Reader.ReadBytes(item.Length);
          }

          break;
        case "ANAM":
          Abbreviation = item.ReadDisplayString();
          break;
        case "NAM0":
          Defaultvalue = item.Reader.ReadSingle();
          break;
        case "NAM5":
          Minvalue = item.Reader.ReadSingle();
          break;
        case "NAM6":
          Maxvalue = item.Reader.ReadSingle();
          break;
        case "AVFL":
          // The raw uint is cast with no range check, so bit values the enum does not name are
          // kept as they are.
          Flags = (ESMActorValueFlags)item.Reader.ReadUInt32();
          break;
        case "NAM1":
          Type = (ESMActorValueType)item.Reader.ReadUInt32();
          break;
        case "NAM2":
          NetworkFlags = (ESMActorValueNetworkingFlags)item.Reader.ReadUInt32();
          break;
        case "NAM3":
          Actorvaluekeyword = item.Reader.ReadUInt32();
          break;
        case "NAM4":
          Associatedlist = item.Reader.ReadUInt32();
          break;
        // CNAM also writes Description, so when a record has both DESC and CNAM, the one read
        // later wins.
        case "CNAM":
          Description = item.Reader.ReadNullTerminatedString(0);
          break;
        default:
          ESMImporter.ReportMissingField(item.Signature, Signature);
          item.Reader.ReadBytes(item.Length);
          break;
      }

      // Check runs for every field, including the default branch.
      item.Check();
    }
  }
}
