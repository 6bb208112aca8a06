using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Pack-in. Used by workshop mode.
/// </summary>
public class PKIN : TESForm
{
    /// <summary>
    /// The entry opened by the last GNAM. HNAM and INAM write into it, so they rely on a GNAM
    /// coming before them.
    /// </summary>
    ChildpackinStruct activeChildPack;

    /// <summary>
    /// OBND: 
    /// </summary>
    public ObjectboundsStruct Objectbounds { get; set; } = new();

    /// <summary>
    /// OPDS: Placement of each object before snapping to a line. Relative to center of the object. (type: ObjectPlacementDefaults)
    /// </summary>
    public OPDSStruct Objectplacementdefaults { get; set; }

    /// <summary>
    /// VMAD: Information about attached Papyrus scripts.
    /// </summary>
    public VMAD Virtualmachineadapter { get; set; } = new();

    /// <summary>
    /// PTRN: FormID for preview transforms.
    /// </summary>
    public uint Previewtransform { get; set; }

    /// <summary>
    /// SNTP: FormID for snap templates.
    /// </summary>
    public uint Snaptemplate { get; set; }

    /// <summary>
    /// XALG: Possible flags are: 0x01: Snap Start, 0x02: Snap End, 0x04: Snap Center, 0x08: Randomize Angle Z.
    /// </summary>
    public ATXFLAG Atxflags { get; set; }

    /// <summary>
    /// FLTR: A string for Crafting UI filtering, used similar to keywords.
    /// </summary>
    public string Fltr { get; set; }

    /// <summary>
    /// CNAM: FormID for the cell they are associated with.
    /// </summary>
    public uint Cell { get; set; }

    /// <summary>
    /// VNAM: Version numbers for the object. It is unclear what this is used for.A copy of the same value can be found in data0 ini files as a global value used by scripts.
    /// </summary>
    public uint Version { get; set; }

    /// <summary>
    /// GNAM: (4 bytes each) Count.Knock off 0x80000000 (0x10 in the second byte) to be the object's actual count.
    ///HNAM: (4 bytes each) FormID of a ACTI, MSTT, FLOR, TACT or something else with REFR.Need further subrecords (INAM - list of FormIDs of REFRs) (can be multiple, only first GNAM,HNAM,INAM pair is loaded in-game)
    /// </summary>
    public System.Collections.Generic.List<ChildpackinStruct> Childpackin { get; set; } = new();

    /// <summary>
    /// FULL: The name of something (such as NorthRiverStreetName).This item is a null-terminated STRING(or four bytes of zeros if there is no string).
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// KSIZ: Number of Keywords[4 bytes] and a KeywordNames list[null terminated strings]Stands for keyword array size
    /// </summary>
    public KSIZ Keywordslist { get; set; } = new();  // Array of keywords for a form

    /// <summary>
    /// PRPS: List of Actor Values and lookup float values. (ActorCurveStruct)
    /// </summary>
    public List<ActorCurveStruct> Properties { get; set; } = new();

    public PKIN()
    {
    }

    public PKIN(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }

    /// <summary>
    /// A plain foreach is enough here because no branch reads beyond its own field.
    /// </summary>
    public override void Load()
    {
        foreach (var field in GetFields())
        {
            switch (field.Signature)
            {
                case "EDID":
                    {
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    }
                case "OBND":
                    {
                        Objectbounds = field.ReadObjectBounds();
                        break;
                    }
                case "OPDS":
                    {
                        Objectplacementdefaults = new OPDSStruct(field.Reader);
                        break;
                    }
                case "VMAD":
                    {
                        Virtualmachineadapter = field.ReadVMAD();
                        break;
                    }
                case "PTRN":
                    {
                        Previewtransform = field.Reader.ReadUInt32();
                        break;
                    }
                case "SNTP":
                    {
                        Snaptemplate = field.Reader.ReadUInt32();
                        break;
                    }
                case "XALG":
                    {
                        // The flag value is read using the field's own length, so XALG fields of
                        // different widths all land in the same enum.
                        Atxflags = (ATXFLAG)field.Reader.ReadULong(field.Length);
                        break;
                    }
                case "FLTR":
                    {
                        Fltr = field.Reader.ReadNullTerminatedString();
                        break;
                    }
                case "CNAM":
                    {
                        Cell = field.Reader.ReadUInt32();
                        break;
                    }
                case "VNAM":
                    {
                        Version = field.Reader.ReadUInt32();
                        break;
                    }
                // Each GNAM starts a new child pack-in. For example, GNAM, HNAM, INAM, GNAM, HNAM
                // gives two entries, and the second has References left null.
                case "GNAM":
                    {
                        activeChildPack = new();
                        Childpackin.Add(activeChildPack);
                        activeChildPack.Count = field.Reader.ReadUInt32();
                        break;
                    }
                case "HNAM":
                    {
                        activeChildPack.Packin = field.Reader.ReadUInt32();

                        break;
                    }
                case "INAM":
                    {
                        // A new list replaces any earlier INAM for the same entry rather than
                        // adding to it.
                        activeChildPack.References = new System.Collections.Generic.List<uint>();
                        while (field.Reader.BaseStream.Position < field.Length)
                        {
                            activeChildPack.References.Add(field.Reader.ReadUInt32());
                        }
                        break;
                    }
                // KSIZ and KWDA feed the same keyword object, which keeps the count from one and
                // the entries from the other.
                case "KSIZ":
                    {
                        Keywordslist.Load(field.Reader, field.Signature, this);
                        break;
                    }
                case "KWDA":
                    {
                        Keywordslist.Load(field.Reader, field.Signature, this);
                        break;
                    }
                case "PRPS":
                    {
                        // A repeated PRPS replaces the earlier list. Each entry is 12 bytes (actor
                        // value FormID, float, curve table FormID), so a 36-byte field gives three
                        // entries.
                        Properties = new System.Collections.Generic.List<ActorCurveStruct>();
                        // This is the absolute stream offset of the field's end, taken before any
                        // read moves the position.
                        var prpsEnd = field.Reader.BaseStream.Position + field.Length;
                        while (field.Reader.BaseStream.Position < prpsEnd)
                        {
                            var actorCurveStruct = new ActorCurveStruct();
                            actorCurveStruct.Actorvalue = field.Reader.ReadUInt32();
                            actorCurveStruct.Value = field.Reader.ReadSingle();
                            actorCurveStruct.Curvetable = field.Reader.ReadUInt32();
                            Properties.Add(actorCurveStruct);
                        }
                        break;
                    }
                case "FULL":
                    {
                        Name = field.ReadDisplayString();
                        break;
                    }
                default:
                    {
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                    }
            }
            field.Check();
        }
    }

    /// <summary>
    /// One child pack-in. FormID is the storage key and is not filled by the parser.
    /// </summary>
    public class ChildpackinStruct
    {
        [Key]
        public uint FormID { get; set; }
        public uint Count { get; set; }
        public uint Packin { get; set; }
        public System.Collections.Generic.List<uint> References { get; set; }
    }
}
