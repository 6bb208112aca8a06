/*
 * Reads a leveled list base object record by walking its fields in order and storing each by its
 * four-letter tag. An LVLO field opens a new entry in Leveledlistentries, and the LVOV, LVIV and
 * LVLV fields that come after it fill in that same entry until the next LVLO. Model tags are
 * passed to Modelgroup. Any other unhandled tag is reported and its bytes are skipped, and every
 * field is checked once its branch finishes.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Leveled List Base Object
/// </summary>
public class LVLP : TESForm
{
    /// <summary>
    /// Structure representing a list of leveled list entries.
    /// </summary>
    public class LeveledlistentriesStruct
    {
        [Key]
        public uint FormID { get; set; }

        /// <summary>
        /// Reference
        /// </summary>
        public uint Reference { get; set; }

        /// <summary>
        /// ChanceNone Value
        /// </summary>
        public float Chancenonevalue { get; set; }

        /// <summary>
        /// Quantity Value
        /// </summary>
        public float Quantity { get; set; }

        /// <summary>
        /// Minimum Level
        /// </summary>
        public float Minimumlevel { get; set; }
    }

    /// <summary>
    /// Object Bounds
    /// </summary>
    public ObjectboundsStruct Objectbounds { get; set; }

    /// <summary>
    /// Chance none
    /// </summary>
    public byte Chancenone { get; set; }

    /// <summary>
    /// Max value
    /// </summary>
    public float Maxvalue { get; set; }

    /// <summary>
    /// ChanceNone Value
    /// </summary>
    public float Chancenonevalue { get; set; }

    /// <summary>
    /// Flags
    /// </summary>
    public uint Flags { get; set; }

    /// <summary>
    /// Count
    /// </summary>
    public byte Count { get; set; }

    /// <summary>
    /// Leveled lists
    /// </summary>
    public List<LeveledlistentriesStruct> Leveledlistentries { get; set; } = [];

    /// <summary>
    /// The entry most recently opened by LVLO. The per-entry fields write to it, so they must
    /// follow an LVLO in the record.
    /// </summary>
    private LeveledlistentriesStruct activeLeveledList;
    public MODL Modelgroup { get; set; } = new();


    public LVLP()
    {
    }

    public LVLP(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }

    /// <summary>
    /// Fields are handled in the order GetFields returns them, because the per-entry fields depend
    /// on which LVLO came before them.
    /// </summary>
    public override void Load()
    {
        foreach (FieldData subSignature in GetFields())
        {
            switch (subSignature.Signature)
            {
                case "EDID":
                    EditorId = subSignature.Reader.ReadNullTerminatedString();
                    break;
                case "OBND":
                    Objectbounds = subSignature.ReadObjectBounds();
                    break;
                case "LVLD":
                    // A zero-length LVLD is not read, so Chancenone keeps its default of 0.
                    if (FormVersion >= 0 && subSignature.Length > 0)
                    {
                        Chancenone = subSignature.Reader.ReadByte();
                    }

                    break;
                case "LVMV":
                    Maxvalue = subSignature.Reader.ReadSingle();
                    break;
                case "LVCV":
                    Chancenonevalue = subSignature.Reader.ReadSingle();
                    break;
                case "LVLF":
                    // Flags is read as two bytes for FormVersion 185, otherwise as a single byte.
                    if (FormVersion == 185)
                    {
                        Flags = subSignature.Reader.ReadUInt16();
                    }
                    else if (FormVersion >= 0)
                    {
                        Flags = subSignature.Reader.ReadByte();
                    }

                    break;
                case "LLCT":
                    Count = subSignature.Reader.ReadByte();
                    break;
                case "LVLO":
                    // The entry is made current before it is added, so LVOV, LVIV and LVLV fields
                    // that follow land on it. For example, LVLO, LVOV, LVLO, LVIV sets the first
                    // entry's chance-none value and the second entry's quantity.
                    activeLeveledList = new LeveledlistentriesStruct();
                    activeLeveledList.Reference = subSignature.Reader.ReadUInt32();
                    Leveledlistentries.Add(activeLeveledList);
                    break;
                case "LVOV":
                    activeLeveledList.Chancenonevalue = subSignature.Reader.ReadSingle();
                    break;
                case "LVIV":
                    activeLeveledList.Quantity = subSignature.Reader.ReadSingle();
                    break;
                case "LVLV":
                    activeLeveledList.Minimumlevel = subSignature.Reader.ReadSingle();
                    break;
                default:
                    // Model fields are read by Modelgroup itself, which is passed this form as the
                    // owner.
                    if (MODL.Tags.Contains(subSignature.Signature))
                    {
                        Modelgroup.Load(subSignature.Reader, subSignature.Signature, this);

                        break;
                    }

                    // The field is reported, and its whole Length is read so the reader lines up
                    // with the next field.
                    ESMImporter.ReportMissingField(subSignature.Signature, Signature);
                    subSignature.Reader.ReadBytes(subSignature.Length);
                    break;
            }

            // Check runs after every field, whichever branch handled it, including skipped and
            // model fields.
            subSignature.Check();
        }
    }
}
