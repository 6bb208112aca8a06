using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;

namespace Server76.Logic.ESM.Signatures;

/* Perk Card Pack. This is a form that spawns when playing a perk card loot box. It describes the perk cards it will contain.
 * Subrecords:
 * PPAD: Unknown – seems to always be blank
    EDID: The internal engine identifier for this game object (such as PlayerRace). Editor ID field, null-terminated string.
    OBND: Not documented.
    PTRN: FormID used for previewing item transforms.
    DATA: Value and weight.
 * FULL: The name of something (such as NorthRiverStreetName). This item is a null-terminated STRING (or four bytes of zeros if there is no string).
 * DESC: Descriptive text associated with the object.Description.
 * KSIZ: Number of Keywords[4 bytes] and a KeywordNames list[null terminated strings]Stands for keyword array size
 * PPFC: FormID of how many random cards will be granted if the perk pack grants gold bullion. Gold Rolls
 * PPRL: FormID of how many random cards the pack grants.Card Rolls
 * PPCL: FormID of Card Level Chance Table script property value.
 * PPLO: FormID of Reward Chance Level Mod Table script property value.
 * PRKE: Starts a perk card entry.
 * PCDP: FormID of the perk card that cannot be picked.Forbidden Card
 * PRKF: Ends a perk card entry.
 * VCRY: FormID of a CAPS form to spawn when not enough individual cards are generated.Currency
 * Modl MODL group
 */

/// <summary>
/// Defines a perk card pack
/// </summary>
public class PPAK : TESForm
{
    /// <summary>
    /// The entry opened by the last PRKE. PCDP and PRKF write into it, so each needs a PRKE before
    /// it.
    /// </summary>
    PerkcardsStruct activePerkcard;

    /// <summary>
    /// OBND: Special Object Bounds for Placed Objects.
    /// </summary>
    public ObjectboundsStruct Objectbounds { get; set; }

    /// <summary>
    /// PTRN: [IS USED BY: TERM, FURN] FormID of Transform to use for object previews. e.g. for previewing upgrades and for organizing furniture display cases in ui mode
    /// </summary>
    public uint Previewtransform { get; set; }

    /// <summary>
    /// DATA: Value/Weight structure.
    /// </summary>
    public PpakDataStruct Data { get; set; }

    /// <summary>
    /// FULL: The name of something (such as NorthRiverStreetName).
    /// This item is a null-terminated STRING (or four bytes of zeros if there is no string).
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// DESC: Descriptive text associated with the object.Description.
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// VCRY: The FormID of the CAPS001 CAPS + X form.
    /// </summary>
    public uint Virtualcurrency { get; set; }

    /// <summary>
    /// PPRL: FormID of LVLI (Card Rolls).
    /// </summary>
    public uint Rollchances { get; set; }

    /// <summary>
    /// PPFC: FormID of LVLI (Gold Rolls).
    /// </summary>
    public uint Goldrollchances { get; set; }

    /// <summary>
    /// PPCL: FormID of LVLN. Rolls added cards may be replaced with lower-tier versions when rolling rarities
    /// </summary>
    public uint Raritytables { get; set; }

    /// <summary>
    /// PPLO: FormID of LVLN. Chance for specific cards to be added at higher ranks
    /// </summary>
    public uint Leveloffsets { get; set; }

    /// <summary>
    /// KSIZ: Number of Keywords[4 bytes] and a KeywordNames list[null terminated strings]
    /// </summary>
    public KSIZ Keywordslist { get; set; } = new KSIZ();

    /// <summary>
    /// MODL: Model group.
    /// </summary>
    public MODL Modelgroup { get; set; } = new MODL();

    /// <summary>
    /// PRKE: Perk entries list.
    /// </summary>
    public System.Collections.Generic.List<PerkcardsStruct> Perkcards { get; set; } = new();

    public PPAK()
    {
    }

    public PPAK(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }

    public override void Load()
    {
        var fields = GetFields();
        foreach (var field in fields)
        {
            switch (field.Signature)
            {
                case "PPAD":
                    {
                        // PPAD content is not kept, only skipped.
                        field.Reader.Skip();
                        break;
                    }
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
                case "PTRN":
                    {
                        Previewtransform = field.Reader.ReadUInt32();
                        break;
                    }
                case "DATA":
                    {
                        // DATA is 8 bytes: a uint32 value followed by a float weight. The object
                        // initializer reads them in that order.
                        Data = new PpakDataStruct { Value = field.Reader.ReadUInt32(), Weight = field.Reader.ReadSingle() };
                        break;
                    }
                case "FULL":
                    {
                        Name = field.ReadDisplayString();
                        break;
                    }
                case "DESC":
                    {
                        Description = field.ReadDisplayString();
                        break;
                    }
                // KSIZ and KWDA feed the same keyword object.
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
                // PRKE carries no data and only opens a new entry. For example, PRKE, PCDP, PRKF,
                // PRKE, PCDP, PRKF gives two entries.
                case "PRKE":
                    {
                        activePerkcard = new();
                        Perkcards.Add(activePerkcard);
                        break;
                    }
                case "PCDP":
                    {
                        activePerkcard.Perkcard = field.Reader.ReadUInt32();
                        break;
                    }
                case "PRKF":
                    {
                        // PRKF's four bytes are stored as Perkcardend. The entry does not close
                        // here; it is the next PRKE that starts another one.
                        activePerkcard.Perkcardend = field.Reader.ReadUInt32();
                        break;
                    }
                case "VCRY":
                    {
                        Virtualcurrency = field.Reader.ReadUInt32();
                        break;
                    }
                case "PPRL":
                    {
                        Rollchances = field.Reader.ReadUInt32();
                        break;
                    }
                case "PPFC":
                    {
                        Goldrollchances = field.Reader.ReadUInt32();
                        break;
                    }
                case "PPCL":
                    {
                        Raritytables = field.Reader.ReadUInt32();
                        break;
                    }
                case "PPLO":
                    {
                        Leveloffsets = field.Reader.ReadUInt32();
                        break;
                    }
                default:
                    {
                        // Any signature listed in MODL.Tags goes to the model group. Only
                        // signatures outside that list are reported as unknown.
                        if (MODL.Tags.Contains(field.Signature))
                        {
                            Modelgroup.Load(field.Reader, field.Signature, this);
                            break;
                        }
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                    }
            }

            field.Check();
        }
    }

    /// <summary>
    /// PPAK.Data - Negative values (for Weight) are converted to 0 and just result in a class of 1
    /// </summary>
    public class PpakDataStruct
    {
        /// <summary>
        /// FormID is the storage key and is not filled by the parser.
        /// </summary>
        [Key]
        public uint FormID { get; set; }
        public uint Value { get; set; }
        public float Weight { get; set; }
    }

    /// <summary>
    /// PPAK.Perkcard - Perk card entry, either PCDP (FormID of the perk card that can be selected to remove from the pool) to end the list, or PRKF to end the perk card definition and use the next PRKE.
    /// </summary>
    public class PerkcardsStruct
    {
        [Key]
        public uint FormID { get; set; }
        public uint Perkcard { get; set; }
        public uint Perkcardend { get; set; }
        public bool Perkcardstart { get; internal set; }
    }
}
