/*
 * Parses an instance-naming record into ruleset names and a list of naming rulesets, each holding
 * a list of names. Subrecord order drives the structure: VNAM opens a ruleset and WNAM opens a
 * name inside the current ruleset. Keyword, property and priority subrecords then attach to the
 * most recent name through the activeRuleset and activeName fields. ZNAM strings go into a
 * separate list and are not linked to a ruleset by this code.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using static Server76.Logic.ESM.ESMProcessor.FieldReadExtensions;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Instance Naming (INNR)
/// </summary>
public class INNR : TESForm
{
    public string Instancenamingfilter { get; set; }
    public int Target { get; set; }
    public List<string> Rulesetnames { get; set; } = new List<string>();
    public List<NamingrulesStruct> Namingrules { get; set; } = new List<NamingrulesStruct>();
    /// <summary>
    /// activeRuleset and activeName track the current targets while Load runs.
    /// </summary>
    NamingrulesStruct activeRuleset;
    NamesStruct activeName;

    public INNR() { }
    public INNR(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

    public override void Load()
    {
        var fields = GetFields();
        foreach (var field in fields)
        {
            switch (field.Signature)
            {
                case "EDID":
                    EditorId = field.Reader.ReadNullTerminatedString();
                    break;

                case "INRF":
                    Instancenamingfilter = field.Reader.ReadNullTerminatedString(4);
                    break;

                case "UNAM":
                    Target = field.Reader.ReadInt32();
                    break;

                case "ZNAM":
                    // Each ZNAM appends one string; duplicates are kept.
                    Rulesetnames.Add(field.Reader.ReadNullTerminatedString());
                    break;

                case "VNAM":
                    // Opens a new ruleset with its count and makes it current; names from later
                    // WNAMs go into it.
                    activeRuleset = new NamingrulesStruct
                    {
                        Count = field.Reader.ReadUInt32(),
                    };
                    Namingrules.Add(activeRuleset);
                    break;

                case "WNAM":
                    activeName = new NamesStruct();
                    (activeRuleset ??= AddRuleset()).Names.Add(activeName);

                    activeName.Text = field.ReadDisplayString();
                    break;

                case "KSIZ":
                    // KSIZ, KWDA, XNAM and YNAM modify activeName, so a WNAM must come before
                    // them.
                    activeName.Keywordslist.Load(field.Reader, field.Signature, this);
                    break;
                case "KWDA":
                    activeName.Keywordslist.Load(field.Reader, field.Signature, this);
                    break;

                case "XNAM":
                    // XNAM is a float value followed by a 32-bit target.
                    activeName.Property = new InnrPropertyStruct
                    {
                        Value = field.Reader.ReadSingle(),
                        Target = field.Reader.ReadInt32()
                    };
                    break;

                case "YNAM":
                    activeName.Priority = field.Reader.ReadUInt16();
                    break;

                default:
                    ESMImporter.ReportMissingField(field.Signature, Signature);
                    field.Reader.ReadBytes(field.Length);
                    break;
            }

            field.Check();
        }
    }

    /// <summary>
    /// Adds an empty ruleset to Namingrules and returns it, so a WNAM without a preceding VNAM
    /// still has a ruleset to join.
    /// </summary>
    private NamingrulesStruct AddRuleset()
    {
        var newRuleset = new NamingrulesStruct();
        Namingrules.Add(newRuleset);
        return newRuleset;
    }

    #region Nested Types

    public class InnrPropertyStruct
    {
        [Key]
        public uint FormID { get; set; }
        public float Value { get; set; }
        public int Target { get; set; }
    }

    public class NamesStruct
    {
        [Key]
        public uint FormID { get; set; }
        public string Text { get; set; }
        public KSIZ Keywordslist { get; set; } = new KSIZ();
        public InnrPropertyStruct Property { get; set; }
        public ushort Priority { get; set; }
    }

    /// <summary>
    /// Count is read from VNAM; Names grows with each WNAM and is not checked against Count.
    /// </summary>
    public class NamingrulesStruct
    {
        [Key]
        public uint FormID { get; set; }
        public uint Count { get; set; }
        public List<NamesStruct> Names { get; set; } = new List<NamesStruct>();
    }

    #endregion
}
