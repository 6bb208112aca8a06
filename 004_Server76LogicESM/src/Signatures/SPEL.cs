/*
 * Reads a spell form by walking its subrecords in file order and filling the matching properties:
 * bounds, placement defaults, layer, display name and description, keywords, menu object, equip
 * type, the fixed SPIT data block, item id, spell-level conditions and the effect list. Keywords
 * and effects are built up across several subrecords by the KSIZ and EFID helpers, which keep
 * state between calls, so those two properties start as empty instances. An index loop is used
 * because the condition and effect helpers take the index by reference and can consume subrecords
 * after the current one.
 */
namespace Server76.Logic.ESM.Signatures
{
    using Common;
    using ESM;
    using ESM.SubSignatures;
    using Newtonsoft.Json;
    using Server76.Logic.ESM;
    using Services.ServiceClasses;
    using System.ComponentModel.DataAnnotations;
    using System.Reflection.Metadata;
    using Server76.Common;
    using Server76.Logic.ESM.ESMProcessor;

    /// <summary>
    /// Spell
    /// </summary>
    public class SPEL : ESMProcessor.TESForm
    {
        public SPEL()
        {
        }

        public SPEL(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
        {
        }

        public ObjectboundsStruct Objectbounds { get; set; }
        public OPDSStruct Objectplacementdefaults { get; set; }
        public uint Defaultlayer { get; set; }

        public string Name {get; set;}

        public uint Menudisplayobject {get; set;}

        public uint Equipmenttype {get; set;}

        public string Description {get; set;}

        public SpelDataStruct Data {get; set;}

        /// <summary>
        /// Holds the nine 4-byte values of the SPIT subrecord, 36 bytes in all; FormID is not set
        /// by Load.
        /// </summary>
        public class SpelDataStruct
        {
            [Key]
            public uint FormID { get; set; }

            public uint Basecost {get; set;}
            
            public uint Flags {get; set;}
            
            public int Type {get; set;}
            
            public float Chargetime {get; set;}
            
            public int Casttype {get; set;}
            
            public int Targettype {get; set;}
            
            public float Castduration {get; set;}
            
            public float Range {get; set;}
            
            public uint Castingperk {get; set;}
        }

        public uint Maxitemid {get; set;}

        /// <summary>
        /// Starts empty so that KSIZ and KWDA can both feed the same instance; Load never replaces
        /// it.
        /// </summary>
        public KSIZ Keywordslist {get; set;} = new KSIZ();

        /// <summary>
        /// Holds only the CTDA conditions that Effects.TryAddCondition declined; stays empty when
        /// there are none.
        /// </summary>
        public List<SubSignatures.CTDA.ConditionsStruct> Conditions {get; set;} = [];

        public EFID Effects {get; set;} = new();

        public override void Load()
        {
            var subrecords = GetFields();
            // A for loop rather than foreach because helpers called below receive i by reference;
            // whatever index they leave is then advanced by the loop's i++.
            for (var i = 0; i < subrecords.Count; i++)
            {
                var subrecord = subrecords[i];
                switch (subrecord.Signature)
                {
                    case "EDID":
                    {
                        EditorId = subrecord.Reader.ReadNullTerminatedString(0);
                        break;
                    }
                    case "OBND":
                    {
                        Objectbounds = subrecord.ReadObjectBounds();
                        break;
                    }
                    // CIS2 content is discarded through Reader.Skip.
                    case "CIS2":
                    {
                        subrecord.Reader.Skip();
                        break;
                    } 
                    case "OPDS":
                    {
                        Objectplacementdefaults = new OPDSStruct(subrecord.Reader);
                        break;
                    }
                    case "DEFL":
                    {
                        Defaultlayer = subrecord.Reader.ReadUInt32();
                        break;
                    }
                    case "FULL":
                    {
                        Name = subrecord.ReadDisplayString();
                        break;
                    }
                    // The keyword count and the keyword array arrive as separate subrecords; both
                    // go to the same Load, which tells them apart by the signature passed in.
                    case "KSIZ":
                    {
                        Keywordslist.Load(subrecord.Reader, subrecord.Signature, this);
                        break;
                    }
                    case "KWDA":
                    {
                        Keywordslist.Load(subrecord.Reader, subrecord.Signature, this);
                        break;
                    }
                    case "MDOB":
                    {
                        Menudisplayobject = subrecord.Reader.ReadUInt32();
                        break;
                    }
                    case "ETYP":
                    {
                        Equipmenttype = subrecord.Reader.ReadUInt32();
                        break;
                    }
                    case "DESC":
                    {
                        Description = subrecord.ReadDisplayString();
                        break;
                    }
                    case "SPIT":
                    {
                        // Object initializers run in textual order, so the reads follow the file
                        // layout: base cost, flags, type, charge time, cast type, target type,
                        // cast duration, range and the perk id, 4 bytes each for 36 bytes.
                        Data = new SpelDataStruct
                        {
                            Basecost = subrecord.Reader.ReadUInt32(),
                            Flags = subrecord.Reader.ReadUInt32(),
                            Type = subrecord.Reader.ReadInt32(),
                            Chargetime = subrecord.Reader.ReadSingle(),
                            Casttype = subrecord.Reader.ReadInt32(),
                            Targettype = subrecord.Reader.ReadInt32(),
                            Castduration = subrecord.Reader.ReadSingle(),
                            Range = subrecord.Reader.ReadSingle(),
                            Castingperk = subrecord.Reader.ReadUInt32()
                        };
                       break;
                    }
                    // A condition is first offered to the effect list; only if TryAddCondition
                    // returns false is it parsed as a spell-level condition, and if that parse
                    // also fails nothing is added and the loop moves on.
                    case "CTDA":
                    {
                        if (Effects.TryAddCondition(subrecords, ref i))
                        {
                            break;
                        }

                        if (!SubSignatures.CTDA.TryParseOneCondition(subrecords, ref i, out var c))
                        {
                            break;
                        }

                        Conditions.Add(c);
                        break;
                    }
                    case "MIID":
                    {
                        Maxitemid = subrecord.Reader.ReadUInt32();
                        break;
                    }
                    default:
                    {
                        // Effect subrecords are recognised by EFID.Tags rather than by named
                        // cases; any other signature is reported through
                        // ESMImporter.ReportMissingField and its Length bytes read past so the
                        // next subrecord starts at the right place.
                        if (EFID.Tags.Contains(subrecord.Signature))
                        {
                            Effects.Load(subrecord.Reader, subrecord.Signature, this, subrecords, ref i);
                        }
                        else
                        {
                            ESMImporter.ReportMissingField(subrecord.Signature, Signature);
                            subrecord.Reader.ReadBytes(subrecord.Length);
                        }
                        break;
                    }
                }
                // Runs for every subrecord, whichever branch handled it, including the default
                // skip path.
                subrecord.Check();
            }
        }
    }
}
