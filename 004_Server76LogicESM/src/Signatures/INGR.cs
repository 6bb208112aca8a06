/*
 * Parses an ingredient record from an ESM stream. Simple subrecords become scalar properties.
 * Keywords, model, destructible and effect data go to helper objects that load themselves from the
 * field reader and signature. Switch cases with guards are tested in source order, so a CTDA is
 * routed to the destructible data only when DEST.OwnsCondition accepts it and otherwise to the
 * effects list. Helpers that take the field list and the index by reference can consume several
 * consecutive subrecords in one iteration.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;
using System.IO;
using static Server76.Logic.ESM.ESMProcessor.FieldReadExtensions;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Ingredient (INGR)
/// </summary>
public class INGR : TESForm
{
    public VMAD Virtualmachineadapter { get; set; }
    public ObjectboundsStruct Objectbounds { get; set; }
    public OPDSStruct Objectplacementdefaults { get; set; }
    public string Name { get; set; }
    public KSIZ Keywordslist { get; set; } = new();
    public string Inventoryimage { get; set; }
    public string Messageicon { get; set; }
    public MODL Modelgroup { get; set; } = new();
    public uint Equipmenttype { get; set; }
    public uint Pickupsound { get; set; }
    public uint Putdownsound { get; set; }
    public uint Virtualcurrency { get; set; }
    public IngrDataStruct Data { get; set; }
    public IngrEffectdataStruct Effectdata { get; set; }
    public EFID Effects { get; set; } = new();
    public uint Maxitemid { get; set; }
    /// <summary>
    /// Reinterprets the record's FormFlags as the shared flag enum each time it is read; nothing is
    /// stored.
    /// </summary>
    public ALCH_BOOK_SCRL_AMMO_ARMO_INGR_KEYM_MISC_FURN_WEAPFlags IngrFlags => (ALCH_BOOK_SCRL_AMMO_ARMO_INGR_KEYM_MISC_FURN_WEAPFlags)FormFlags;

    /// <summary>
    /// Created empty so DEST subrecords can be loaded into it without a null check.
    /// </summary>
    public DEST Destructible { get; set; } = new DEST();

    public INGR() { }
    public INGR(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

    public override void Load()
    {
        var fields = GetFields();
        // Iterates by index because the DEST, CTDA and EFID branches receive i by reference and
        // can move it past the subrecords they consume.
        for (int i = 0; i < fields.Count; i++)
        {
            var field = fields[i];

            switch (field.Signature)
            {
                case "EDID":
                    EditorId = field.Reader.ReadNullTerminatedString();
                    break;

                case "VMAD":
                    Virtualmachineadapter = field.ReadVMAD();
                    break;

                case "OBND":
                    Objectbounds = field.ReadObjectBounds();
                    break;

                case "OPDS":
                    Objectplacementdefaults = new OPDSStruct(field.Reader);
                    break;

                case "FULL":
                    Name = field.ReadDisplayString();
                    break;

                case "KSIZ":
                // Both KSIZ and KWDA go to the same KSIZ object; the signature tells it which one
                // it is reading.
                case "KWDA":
                    Keywordslist.Load(field.Reader, field.Signature, this);
                    break;

                // Guarded cases are tested in source order, so any tag in MODL.Tags is handled by
                // Modelgroup before any later case.
                case var s when MODL.Tags.Contains(s):
                    Modelgroup.Load(field.Reader, field.Signature, this);
                    break;

                case "ICON":
                    Inventoryimage = field.Reader.ReadNullTerminatedString();
                    break;

                case "MICO":
                    Messageicon = field.Reader.ReadNullTerminatedString();
                    break;

                case var s when DEST.Tags.Contains(s) &&
                                (s != "CTDA" || DEST.OwnsCondition(fields, i)):
                    Destructible.Load(field.Reader, field.Signature, this, fields, ref i);
                    break;

                case "ETYP":
                    Equipmenttype = field.Reader.ReadUInt32();
                    break;

                case "YNAM":
                    Pickupsound = field.Reader.ReadUInt32();
                    break;

                case "ZNAM":
                    Putdownsound = field.Reader.ReadUInt32();
                    break;

                case "VCRY":
                    Virtualcurrency = field.Reader.ReadUInt32();
                    break;

                case "DATA":
                    // DATA is a 32-bit integer value followed by a float weight (8 bytes).
                    Data = new IngrDataStruct();
                    Data.Value = field.Reader.ReadInt32();
                    Data.Weight = field.Reader.ReadSingle();
                    break;

                case "ENIT":
                    // ENIT reads a signed 32-bit ingredient value, then 32-bit flags.
                    Effectdata = new IngrEffectdataStruct();
                    Effectdata.Ingredientvalue = field.Reader.ReadInt32();
                    Effectdata.Flags = field.Reader.ReadUInt32();
                    break;

                case "CTDA":
                    // Conditions DEST did not claim are offered to the effects list.
                    Effects.TryAddCondition(fields, ref i);
                    break;
                case var s when EFID.Tags.Contains(s):
                    Effects.Load(field.Reader, field.Signature, this, fields, ref i);
                    break;

                case "MIID":
                    Maxitemid = field.Reader.ReadUInt32();
                    break;

                default:
                    // Unknown signatures are reported, then their Length is read so the payload is
                    // consumed.
                    ESMImporter.ReportMissingField(field.Signature, Signature);
                    field.Reader.ReadBytes(field.Length);
                    break;
            }

            // Runs on the field captured at the top of the iteration, even if a helper moved i.
            field.Check();
        }
    }

    #region Nested Types

    public class IngrDataStruct
    {
        [Key]
        public uint FormID { get; set; }
        public int Value { get; set; }
        public float Weight { get; set; }
    }

    public class IngrEffectdataStruct
    {
        [Key]
        public uint FormID { get; set; }
        public float Magnitude { get; set; }
        public uint Area { get; set; }
        public uint Duration { get; set; }
        public uint Effectid { get; set; }
        public int Ingredientvalue { get; set; }
        public uint Flags { get; set; }
    }

    #endregion
}
