using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.IO;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Defines a perk that can be acquired to gain a special bonus.
/// Each PERK record is a formId that can hold as many perk card effects as you want.
/// </summary>
public class PERK : TESForm
{
    /// <summary>
    /// The effect that receives perk-effect fields. It stays set after PRKF, so a later EPFT, EPFD
    /// or similar field with no PRKE before it is added to the last effect.
    /// </summary>
    private PRKE activeEffect;
    /// <summary>
    /// True from any perk-effect field until the next PRKF. It decides whether CTDA and DATA belong
    /// to the current effect or to the perk itself.
    /// </summary>
    private bool inPRKE;

    /// <summary>
    /// DURL: Null-terminated string.
    /// </summary>
    public string Durl { get; set; }

    /// <summary>
    /// VMAD: Information about attached Papyrus scripts.
    /// </summary>
    public VMAD Virtualmachineadapter { get; set; }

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
    /// ICON: Path to the mini-icon for this model.
    /// </summary>
    public string Image { get; set; }

    /// <summary>
    /// DATA (part 1): True if trait.
    /// </summary>
    public bool Trait { get; set; }

    /// <summary>
    /// DATA (part 2): Minimum level.
    /// </summary>
    public byte Level { get; set; }

    /// <summary>
    /// DATA (part 3): Number of ranks.
    /// </summary>
    public byte Numranks { get; set; }

    /// <summary>
    /// DATA (part 4): True if playable.
    /// </summary>
    public bool Playable { get; set; }

    /// <summary>
    /// DATA (part 5): True if hidden.
    /// </summary>
    public bool Hidden { get; set; }

    /// <summary>
    /// SNAM: FormID of a sound descriptor.
    /// </summary>
    public uint Sound { get; set; }

    /// <summary>
    /// PRFS: FormID of a sound descriptor.
    /// </summary>
    public uint Perkactivationsound { get; set; }

    /// <summary>
    /// NNAM: FormID of the next PERK record.
    /// </summary>
    public uint Nextperk { get; set; }

    /// <summary>
    /// FNAM: Pathname for the SWF file.
    /// </summary>
    public string Swfspritename { get; set; }

    /// <summary>
    /// PRFI: Path to icon.
    /// </summary>
    public string Perkactivationicon { get; set; }

    /// <summary>
    /// PFAC: FormID of the FACT field to add.
    /// </summary>
    public uint Perkaddedfaction { get; set; }

    /// <summary>
    /// CTDA: Tests conditions before the item is applied.
    /// </summary>
    public System.Collections.Generic.List<CTDA.ConditionsStruct> Conditions { get; set; } = new();

    /// <summary>
    /// PRKE, PRKC, EPFT, EPFD, EPFB, EPF2, EPF3, PRKF: 
    /// </summary>
    public System.Collections.Generic.List<PRKE> Perkeffects { get; set; } = new();

    public PERK()
    {
    }

    public PERK(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }

    /// <summary>
    /// Walks fields by index instead of foreach because the CTDA parser, the DATA branch and the
    /// effect loader all take ref fieldIndex and may consume the fields after the current one.
    /// </summary>
    public override void Load()
    {
        var fields = GetFields();
        for (int fieldIndex = 0; fieldIndex < fields.Count; fieldIndex++)
        {
            var field = fields[fieldIndex];
            switch (field.Signature)
            {
                case "EDID":
                    {
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    }
                case "DURL":
                    {
                        Durl = field.Reader.ReadNullTerminatedString();
                        break;
                    }
                case "VMAD":
                    {
                        Virtualmachineadapter = field.ReadVMAD();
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
                case "ICON":
                    {
                        Image = field.Reader.ReadNullTerminatedString();
                        break;
                    }
                case "CTDA":
                    {
                        // Inside an open effect group, each condition is paired with the effect's
                        // current run-on value. The two lists then stay index-aligned: condition n
                        // goes with tab n.
                        if (inPRKE && activeEffect != null)
                        {
                            if (CTDA.TryParseOneCondition(fields, ref fieldIndex, out var c))
                            {
                                activeEffect.PerkconditionsConditions.Add(c);
                                activeEffect.ConditionTabs.Add(activeEffect.PerkconditionsRunon);
                            }
                        }
                        else if (CTDA.TryParseOneCondition(fields, ref fieldIndex, out var c))
                        {
                            Conditions.Add(c);
                        }
                        break;
                    }
                case "DATA":
                    {
                        // Inside an effect group, DATA is the effect's payload and is handed to
                        // the effect loader instead of being read as the perk's flags.
                        if (inPRKE)
                        {
                            activeEffect.Load(field.Reader, field.Signature, this, fields, ref fieldIndex);
                            break;
                        }
                        if (field.Length >= 5) Trait = field.Reader.ReadByte() > 0;
                        if (field.Length >= 5) Level = field.Reader.ReadByte();
                        if (field.Length >= 5) Numranks = field.Reader.ReadByte();
                        Playable = field.Reader.ReadByte() > 0;
                        Hidden = field.Reader.ReadByte() > 0;
                        if (field.Length >= 7)
                        {
                            field.Reader.ReadByte(); // Skip 1 byte (u8)
                        }
                        if (field.Length >= 6)
                        {
                            field.Reader.ReadByte(); // Skip 1 byte (u8)
                        }
                        break;
                    }
                case "SNAM":
                    {
                        Sound = field.Reader.ReadUInt32();
                        break;
                    }
                case "PRFS":
                    {
                        Perkactivationsound = field.Reader.ReadUInt32();
                        break;
                    }
                case "NNAM":
                    {
                        Nextperk = field.Reader.ReadUInt32();
                        break;
                    }
                case "FNAM":
                    {
                        Swfspritename = field.Reader.ReadNullTerminatedString();
                        break;
                    }
                case "PRFI":
                    {
                        Perkactivationicon = field.Reader.ReadNullTerminatedString();
                        break;
                    }
                case "PFAC":
                    {
                        Perkaddedfaction = field.Reader.ReadUInt32();
                        break;
                    }
                case "EPFD":
                case "PRKC":
                case "PRKE":
                case "EPFT":
                case "EPFB":
                case "EPF2":
                case "EPF3":
                case "PRKF":
                    {
                        // A PRKE always opens a new effect. The other group fields open one only
                        // when none exists yet, so a group that starts without PRKE still gets an
                        // owner.
                        if (field.Signature == "PRKE" || activeEffect == null)
                        {
                            inPRKE = true;
                            activeEffect = new PRKE();
                            Perkeffects.Add(activeEffect);
                        }

                        activeEffect.Load(field.Reader, field.Signature, this, fields, ref fieldIndex);

                        // PRKF is passed to the effect first and only then closes the group. Later
                        // CTDA and DATA fields go back to the perk.
                        if (field.Signature == "PRKF")
                        {
                            inPRKE = false;
                        }
                        break;
                    }
                default:
                    {
                        // Unknown fields are reported and their bytes are skipped, so the check
                        // below still sees the field fully consumed.
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                    }
            }
            field.Check();
        }
    }
}
