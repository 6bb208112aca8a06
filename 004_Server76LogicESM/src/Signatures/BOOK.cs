/*
 * Reads one BOOK form, the widest of these loaders. Load walks the subfield list by index and
 * sends each signature to a property, to a nested struct built in place, or to a shared loader.
 * KSIZ and KWDA go to Keywordslist, MODL tags to Modelgroup, and DEST tags to Destructible, which
 * receives the list and the loop index by reference. Signatures that match none of these are
 * reported and read past, and Check follows every field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

public class BOOK : ESMProcessor.TESForm
{
  /// <summary>
  /// Worked out from base.FormFlags on each access, so it has no storage of its own. It always
  /// shows FormFlags as they currently stand, read as the shared item flag enum.
  /// </summary>
  public ALCH_BOOK_SCRL_AMMO_ARMO_INGR_KEYM_MISC_FURN_WEAPFlags BookFlags => (ALCH_BOOK_SCRL_AMMO_ARMO_INGR_KEYM_MISC_FURN_WEAPFlags)base.FormFlags;

  public VMAD Virtualmachineadapter { get; set; }

  public ObjectboundsStruct Objectbounds { get; set; }

  public OPDSStruct Objectplacementdefaults { get; set; }

  public MODL Modelgroup { get; set; } = new MODL();

  public uint Previewtransform { get; set; }

  public uint Snaptemplate { get; set; }

  public DEST Destructible { get; set; } = new DEST();

  public KSIZ Keywordslist { get; set; } = new KSIZ();

  public uint Defaultlayer { get; set; }

  public ATXFLAG Atxflags { get; set; }

  public string Name { get; set; }

  public string Inventoryimage { get; set; }

  public string Messageicon { get; set; }

  public string Description { get; set; }

  public uint Pickupsound { get; set; }

  public uint Putdownsound { get; set; }

  public uint Featureditemmessage { get; set; }

  public uint Virtualcurrency { get; set; }

  public ValueWeightStruct Data { get; set; }

  public TypeTeachesStruct Data2 { get; set; }

  public string Cnamdescription { get; set; }

  public uint Inventoryart { get; set; }

  public uint Quest { get; set; }

  public uint Booktakeflags { get; set; }

  public uint Goldbullionvalue { get; set; }

  public BOOK()
  {
  }

  public BOOK(string signature, BinaryReader reader, long baseOffset)
    : base(signature, reader, baseOffset)
  {
  }

  public override void Load()
  {
    // An index loop is used instead of foreach because the DEST branch passes i by reference, and
    // a foreach iteration variable cannot be passed as ref.
    List<ESMProcessor.FieldData> list = GetFields();
    for (int i = 0; i < list.Count; i++)
    {
      ESMProcessor.FieldData fieldData = list[i];
      string signature = fieldData.Signature;
      switch (signature)
      {
        case "EDID":
          EditorId = fieldData.Reader.ReadNullTerminatedString(0);
          break;
        case "VMAD":
          Virtualmachineadapter = fieldData.ReadVMAD();
          break;
        case "OBND":
          Objectbounds = fieldData.ReadObjectBounds();
          break;
        case "OPDS":
          Objectplacementdefaults = new OPDSStruct(fieldData.Reader);
          break;
        case "PTRN":
          Previewtransform = fieldData.Reader.ReadUInt32();
          break;
        case "SNTP":
          Snaptemplate = fieldData.Reader.ReadUInt32();
          break;
        case "DEFL":
          Defaultlayer = fieldData.Reader.ReadUInt32();
          break;
        case "XALG":
          Atxflags = (ATXFLAG)fieldData.Reader.ReadULong(fieldData.Length);
          break;
        case "FULL":
          Name = fieldData.ReadDisplayString();
          break;
        case "ICON":
          Inventoryimage = fieldData.Reader.ReadNullTerminatedString(0);
          break;
        case "MICO":
          Messageicon = fieldData.Reader.ReadNullTerminatedString(0);
          break;
        case "DESC":
          Description = fieldData.ReadDisplayString();
          break;
        case "YNAM":
          Pickupsound = fieldData.Reader.ReadUInt32();
          break;
        case "ZNAM":
          Putdownsound = fieldData.Reader.ReadUInt32();
          break;
        case "KSIZ":
          Keywordslist.Load(fieldData.Reader, fieldData.Signature, this);
          break;
        case "KWDA":
          Keywordslist.Load(fieldData.Reader, fieldData.Signature, this);
          break;
        case "FIMD":
          Featureditemmessage = fieldData.Reader.ReadUInt32();
          break;
        case "VCRY":
          Virtualcurrency = fieldData.Reader.ReadUInt32();
          break;
        // DATA holds eight bytes in order: a four-byte unsigned Value, then a four-byte float
        // Weight.
        case "DATA":
          Data = new ValueWeightStruct();
          Data.Value = fieldData.Reader.ReadUInt32();
          Data.Weight = fieldData.Reader.ReadSingle();
          break;
        case "DNAM":
          Data2 = new TypeTeachesStruct();
          // One byte is widened to the int Type, then comes a four-byte Teaches value, then two
          // four-byte ints converted to floats for Textoffset, so a stored 12 becomes 12f;
          // thirteen bytes in all.
          Data2.Type = fieldData.Reader.ReadByte();
          Data2.Teaches = fieldData.Reader.ReadUInt32();
          Data2.Textoffset = new float[2]
          {
            fieldData.Reader.ReadInt32(),
            fieldData.Reader.ReadInt32()
          };
          break;
        case "CNAM":
          Cnamdescription = fieldData.ReadDisplayString();
          break;
        case "INAM":
          Inventoryart = fieldData.Reader.ReadUInt32();
          break;
        case "DIQO":
          Quest = fieldData.Reader.ReadUInt32();
          break;
        case "BTOF":
          Booktakeflags = fieldData.Reader.ReadUInt32();
          break;
        case "BVGO":
          Goldbullionvalue = fieldData.Reader.ReadUInt32();
          break;
        default:
          // The MODL tag set is tested before the DEST tag set, so a signature in both would go to
          // Modelgroup.
          if (signature != null && MODL.Tags.Contains(signature))
          {
            Modelgroup.Load(fieldData.Reader, fieldData.Signature, this);
          }
          else if (signature != null && DEST.Tags.Contains(signature))
          {
            // Because i is passed by ref, the DEST loader can move it; the loop's i++ then carries
            // on from whatever index it leaves. fieldData.Check still runs for the field fetched
            // at the start of this iteration.
            Destructible.Load(fieldData.Reader, fieldData.Signature, this, list, ref i);
          }
          else
          {
            ESMImporter.ReportMissingField(fieldData.Signature, Signature);
            fieldData.Reader.ReadBytes(fieldData.Length);
          }

          break;
      }

      fieldData.Check();
    }
  }

  public class TypeTeachesStruct
  {
    /// <summary>
    /// Filled from a single byte in DNAM, so it ranges from 0 to 255 even though it is an int.
    /// </summary>
    public int Type { get; set; }

    public uint Teaches { get; set; }

    /// <summary>
    /// Always two elements when set by Load, built from integer data.
    /// </summary>
    public float[] Textoffset { get; set; }

    public TypeTeachesStruct()
    {
    }
  }
}
