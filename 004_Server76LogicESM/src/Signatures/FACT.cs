/*
 * Reads a faction record from an ESM file into typed properties. The constructor passes the
 * signature, reader and offset to the TESForm base, and Load then walks the subfields from
 * GetFields in order, switching on each subfield's signature. Depending on the signature, Load
 * sets a scalar property, adds to the Relations, Ranks or Conditions list, or builds one of the
 * nested value classes. Rank subfields depend on order, because MNAM, FNAM and INAM attach to the
 * most recently added rank. Condition parsing goes to TryParseOneCondition, which gets the loop
 * index by reference, and unknown subfields that have content are reported and skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Common;
using Server76.Logic.Services.ServiceClasses;
using static Server76.Logic.ESM.SubSignatures.CTDA;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Faction
/// </summary>
public class FACT : TESForm
{
    /// <summary>
    /// Name
    /// </summary>
    public string Name { get; set; }
    
    /// <summary>
    /// Relations
    /// </summary>
    public List<RelationsStruct> Relations { get; set; } = new List<RelationsStruct>();
    
    /// <summary>
    /// Flags
    /// </summary>
    public ulong Flags { get; set; }
    
    /// <summary>
    /// Exteriorjailmarker
    /// </summary>
    public uint Exteriorjailmarker { get; set; }
    
    /// <summary>
    /// Followerwaitmarker
    /// </summary>
    public uint Followerwaitmarker { get; set; }
    
    /// <summary>
    /// Stolengoodcontainer
    /// </summary>
    public uint Stolengoodcontainer { get; set; }
    
    /// <summary>
    /// Playerinventorycontainer
    /// </summary>
    public uint Playerinventorycontainer { get; set; }
    
    /// <summary>
    /// Sharedcrimefactionlist
    /// </summary>
    public uint Sharedcrimefactionlist { get; set; }
    
    /// <summary>
    /// Jailoutfit
    /// </summary>
    public uint Jailoutfit { get; set; }
    
    /// <summary>
    /// Quest
    /// </summary>
    public uint Quest { get; set; }
    
    /// <summary>
    /// Crimevalues
    /// </summary>
    public CrimevaluesStruct Crimevalues { get; set; }
    
    /// <summary>
    /// Ranks
    /// </summary>
    public List<RanksStruct> Ranks { get; set; } = new List<RanksStruct>();
    
    /// <summary>
    /// Vendorbuyselllist
    /// </summary>
    public uint Vendorbuyselllist { get; set; }
    
    /// <summary>
    /// Merchentcontainer
    /// </summary>
    public uint Merchentcontainer { get; set; }
    
    /// <summary>
    /// Vendorreset
    /// </summary>
    public uint Vendorreset { get; set; }
    
    /// <summary>
    /// Vendorcapsbalance
    /// </summary>
    public uint Vendorcapsbalance { get; set; }
    
    /// <summary>
    /// Vendorbuycurrency
    /// </summary>
    public uint Vendorbuycurrency { get; set; }
    
    /// <summary>
    /// Venpvendorvalues
    /// </summary>
    public VenpvendorvaluesStruct Venpvendorvalues { get; set; }
    
    /// <summary>
    /// Location
    /// </summary>
    public LocationStruct Location { get; set; }
    
    /// <summary>
    /// Conditioncount
    /// </summary>
    public uint Conditioncount { get; set; }
    
    /// <summary>
    /// Conditions
    /// </summary>
    public List<CTDA.ConditionsStruct> Conditions { get; set; } = new List<CTDA.ConditionsStruct>();
    
    /// <summary>
    /// Venvvendorvalues
    /// </summary>
    public VenpvendorvaluesStruct Venvvendorvalues { get; set; }
    /// <summary>
    /// RelationsStruct
    /// </summary>
    /// <remarks>
    /// Size: 12
    /// </remarks>
    public class RelationsStruct
    {
        /// <summary>
        /// One entry per XNAM subfield, read as 12 bytes: an unsigned 4-byte faction, then a signed
        /// 4-byte modifier, then a signed 4-byte reaction. FormID is marked as the data-annotations
        /// key, but it is not read from the subfield, so Load leaves it at 0.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        public uint FormID { get; set; }
        /// <summary>
        /// Faction
        /// </summary>
         public uint Faction { get; set; }
        
        /// <summary>
        /// Modifier
        /// </summary>
         public int Modifier { get; set; }
        
        /// <summary>
        /// Groupcombatreaction
        /// </summary>
         public int Groupcombatreaction { get; set; }
    }
    /// <summary>
    /// CrimevaluesStruct
    /// </summary>
    /// <remarks>
    /// Size: 20
    /// </remarks>
    public class CrimevaluesStruct
    {
        /// <summary>
        /// Built from one CRVA subfield of 20 bytes. Its layout is two single bytes (any nonzero
        /// byte becomes true), five 2-byte values, a 4-byte float and two more 2-byte values: 1 + 1
        /// + 10 + 4 + 4 = 20. The Crimevalues property stays null until a CRVA subfield is read.
        /// Load does not set FormID.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        public uint FormID { get; set; }
        /// <summary>
        /// Arrest
        /// </summary>
         public bool Arrest { get; set; }
        
        /// <summary>
        /// Attackonsight
        /// </summary>
         public bool Attackonsight { get; set; }
        
        /// <summary>
        /// Murder
        /// </summary>
         public ushort Murder { get; set; }
        
        /// <summary>
        /// Assault
        /// </summary>
         public ushort Assault { get; set; }
        
        /// <summary>
        /// Trespass
        /// </summary>
         public ushort Trespass { get; set; }
        
        /// <summary>
        /// Pickpocket
        /// </summary>
         public ushort Pickpocket { get; set; }
        
        /// <summary>
        /// Unknown
        /// </summary>
         public ushort Unknown { get; set; }
        
        /// <summary>
        /// Stealmultiplier
        /// </summary>
         public float Stealmultiplier { get; set; }
        
        /// <summary>
        /// Escape
        /// </summary>
         public ushort Escape { get; set; }
        
        /// <summary>
        /// Werewolf
        /// </summary>
         public ushort Werewolf { get; set; }
    }
    /// <summary>
    /// RanksStruct
    /// </summary>
    /// <remarks>
    /// Size: Unknown
    /// </remarks>
    public class RanksStruct
    {
        /// <summary>
        /// Each RNAM creates one of these, and the following title subfields fill it in. Titles are
        /// read as display strings and Insignia as a null-terminated string. Any of the three that
        /// never arrives stays null.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        public uint FormID { get; set; }
        /// <summary>
        /// Ranknum
        /// </summary>
         public uint Ranknum { get; set; }
        
        /// <summary>
        /// Maletitle
        /// </summary>
         public string Maletitle { get; set; }
        
        /// <summary>
        /// Femaletitle
        /// </summary>
         public string Femaletitle { get; set; }
        
        /// <summary>
        /// Insignia
        /// </summary>
         public string Insignia { get; set; }
    }
    /// <summary>
    /// VenpvendorvaluesStruct
    /// </summary>
    /// <remarks>
    /// Size: 12
    /// </remarks>
    public class VenpvendorvaluesStruct
    {
        /// <summary>
        /// Holds the layout shared by the VENP and VENV subfields. Load reads 2 + 2 + 4 + 1 + 1 + 1
        /// = 11 bytes and then skips one more byte to reach the 12 bytes in the size remark. Each
        /// flag is true when its byte is nonzero.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        public uint FormID { get; set; }
        /// <summary>
        /// Starthour
        /// </summary>
         public ushort Starthour { get; set; }
        
        /// <summary>
        /// Endhour
        /// </summary>
         public ushort Endhour { get; set; }
        
        /// <summary>
        /// Radius
        /// </summary>
         public uint Radius { get; set; }
        
        /// <summary>
        /// Buysstolenitems
        /// </summary>
         public bool Buysstolenitems { get; set; }
        
        /// <summary>
        /// Buyselleverythingnotinlist
        /// </summary>
         public bool Buyselleverythingnotinlist { get; set; }
        
        /// <summary>
        /// Buysnonstolenitems
        /// </summary>
         public bool Buysnonstolenitems { get; set; }
    }
    /// <summary>
    /// LocationStruct
    /// </summary>
    public class LocationStruct
    {
        /// <summary>
        /// Filled from one PLVD subfield. Type decides which one of the internal-set properties
        /// gets a value, and every other property keeps 0. Radius and CollectionIndex are read for
        /// any Type. Load does not set Locationvalue or FormID.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        public uint FormID { get; set; }
        /// <summary>
        /// Type
        /// </summary>
         public int Type { get; set; }
        
        /// <summary>
        /// Locationvalue
        /// </summary>
         public uint Locationvalue { get; set; }
        
        /// <summary>
        /// Refcollectionalias
        /// </summary>
        public int Refcollectionalias { get; internal set; }
        
        /// <summary>
        /// Packdatatarget
        /// </summary>
        public uint Packdatatarget { get; internal set; }
        
        /// <summary>
        /// Interruptdata
        /// </summary>
        public uint Interruptdata { get; internal set; }
        
        /// <summary>
        /// Localias
        /// </summary>
        public int Localias { get; internal set; }
        
        /// <summary>
        /// Refalias
        /// </summary>
        public int Refalias { get; internal set; }
        
        /// <summary>
        /// Keyword
        /// </summary>
        public uint Keyword { get; internal set; }
        
        /// <summary>
        /// Objecttype
        /// </summary>
        public int Objecttype { get; internal set; }
        
        /// <summary>
        /// Objectid
        /// </summary>
        public uint Objectid { get; internal set; }
        
        /// <summary>
        /// Cell
        /// </summary>
        public uint Cell { get; internal set; }
        
        /// <summary>
        /// Reference
        /// </summary>
        public uint Reference { get; internal set; }
        
        /// <summary>
        /// Radius
        /// </summary>
        public float Radius { get; internal set; }
        
        /// <summary>
        /// CollectionIndex
        /// </summary>
        public uint CollectionIndex { get; internal set; }
    }
    /// <summary>
    /// Leaves every property at its default: the three lists start empty, and Crimevalues, the
    /// vendor values and Location stay null.
    /// </summary>
    public FACT()
    {
    }

    /// <summary>
    /// Only passes its arguments to TESForm. No subfield is parsed here, so every property keeps
    /// its default until Load runs.
    /// </summary>
    public FACT(string signature, BinaryReader reader, long baseOffset)
        : base(signature, reader, baseOffset)
    {
    }

        /// <summary>
        /// Makes one pass over the record's subfields. When a single-value signature appears more
        /// than once, the later value replaces the earlier one, while XNAM, RNAM and CTDA add
        /// entries instead.
        /// </summary>
        public override void Load()
        {
            var fields = GetFields();
            // An index loop is used because the CTDA branch passes i by reference, so condition
            // parsing can move the loop position past subfields it has consumed.
            for (var i = 0; i < fields.Count; i++)
            {
                var field = fields[i];
                switch (field.Signature)
                {
                    case "EDID":
                        // EditorId belongs to the base form and is read as a plain null-terminated
                        // string, unlike Name below.
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    case "FULL":
                        Name = field.ReadDisplayString();
                        break;
                    case "XNAM":
                        // Relations keep the order of their XNAM subfields, and a repeated faction
                        // gives a second entry rather than replacing the first.
                        Relations.Add(new RelationsStruct()
                        {
                            Faction = field.Reader.ReadUInt32(),
                            Modifier = field.Reader.ReadInt32(),
                            Groupcombatreaction = field.Reader.ReadInt32()
                        });
                        break;
                    case "DATA":
                        // Only four bytes are read and widened into the 64-bit Flags, so the upper
                        // 32 bits are always 0.
                        Flags = field.Reader.ReadUInt32();
                        break;
                    case "JAIL":
                        // From JAIL through QSTI, each subfield is read as a single unsigned
                        // 4-byte value into its own property.
                        Exteriorjailmarker = field.Reader.ReadUInt32();
                        break;
                    case "WAIT":
                        Followerwaitmarker = field.Reader.ReadUInt32();
                        break;
                    case "STOL":
                        Stolengoodcontainer = field.Reader.ReadUInt32();
                        break;
                    case "PLCN":
                        Playerinventorycontainer = field.Reader.ReadUInt32();
                        break;
                    case "CRGR":
                        Sharedcrimefactionlist = field.Reader.ReadUInt32();
                        break;
                    case "JOUT":
                        Jailoutfit = field.Reader.ReadUInt32();
                        break;
                    case "QSTI":
                        Quest = field.Reader.ReadUInt32();
                        break;
                    case "CRVA":
                        // A later CRVA builds a new object and drops the earlier one instead of
                        // merging into it. The object initializer reads the members in the order
                        // written, which must match the byte layout.
                        Crimevalues = new CrimevaluesStruct()
                        {
                            Arrest = field.Reader.ReadByte() > 0,
                            Attackonsight = field.Reader.ReadByte() > 0,
                            Murder = field.Reader.ReadUInt16(),
                            Assault = field.Reader.ReadUInt16(),
                            Trespass = field.Reader.ReadUInt16(),
                            Pickpocket = field.Reader.ReadUInt16(),
                            Unknown = field.Reader.ReadUInt16(),
                            Stealmultiplier = field.Reader.ReadSingle(),
                            Escape = field.Reader.ReadUInt16(),
                            Werewolf = field.Reader.ReadUInt16()
                        };
                        break;
                    case "RNAM":
                        // Each RNAM adds one rank; MNAM, FNAM and INAM set the latest rank's
                        // titles. A title before any RNAM gets a rank of its own with number 0.
                        Ranks.Add(new RanksStruct() { Ranknum = field.Reader.ReadUInt32() });
                        break;
                    case "MNAM":
                        if (Ranks.Count == 0) Ranks.Add(new RanksStruct());
                        // The index ^1 picks the last rank in the list, which is the one the most
                        // recent RNAM (or the placeholder above) added.
                        Ranks[^1].Maletitle = field.ReadDisplayString();
                        break;
                    case "FNAM":
                        if (Ranks.Count == 0) Ranks.Add(new RanksStruct());
                        Ranks[^1].Femaletitle = field.ReadDisplayString();
                        break;
                    case "INAM":
                        if (Ranks.Count == 0) Ranks.Add(new RanksStruct());
                        // Insignia is read as a raw null-terminated string, not through
                        // ReadDisplayString as the titles are.
                        Ranks[^1].Insignia = field.Reader.ReadNullTerminatedString();
                        break;
                    case "VEND":
                        Vendorbuyselllist = field.Reader.ReadUInt32();
                        break;
                    case "VENC":
                        Merchentcontainer = field.Reader.ReadUInt32();
                        break;
                    case "VENR":
                        Vendorreset = field.Reader.ReadUInt32();
                        break;
                    case "VREN":
                        // VREN content is not stored. Exactly field.Length bytes are consumed so
                        // that the reader ends at the subfield's end.
                        field.Reader.ReadBytes(field.Length);
                        break;
                    case "VENG":
                        Vendorcapsbalance = field.Reader.ReadUInt32();
                        break;
                    case "VBCY":
                        Vendorbuycurrency = field.Reader.ReadUInt32();
                        break;
                    case "VENP":
                        // The property named Venpvendorvalues comes from VENP, and a second VENP
                        // replaces it.
                        Venpvendorvalues = new VenpvendorvaluesStruct()
                        {
                            Starthour = field.Reader.ReadUInt16(),
                            Endhour = field.Reader.ReadUInt16(),
                            Radius = field.Reader.ReadUInt32(),
                            Buysstolenitems = field.Reader.ReadByte() > 0,
                            Buyselleverythingnotinlist = field.Reader.ReadByte() > 0,
                            Buysnonstolenitems = field.Reader.ReadByte() > 0
                        };
                        // Skips the 12th byte left after the 11 bytes read above.
                        field.Reader.ReadBytes(1);
                        break;
                    case "VENV":
                        // VENV uses the same 12-byte layout and class as VENP, but is stored in
                        // its own property, so the two do not overwrite each other.
                        Venvvendorvalues = new VenpvendorvaluesStruct()
                        {
                            Starthour = field.Reader.ReadUInt16(),
                            Endhour = field.Reader.ReadUInt16(),
                            Radius = field.Reader.ReadUInt32(),
                            Buysstolenitems = field.Reader.ReadByte() > 0,
                            Buyselleverythingnotinlist = field.Reader.ReadByte() > 0,
                            Buysnonstolenitems = field.Reader.ReadByte() > 0
                        };
                        field.Reader.ReadBytes(1);
                        break;
                    case "PLVD":
                        // A new Location replaces any earlier one, so only the last PLVD subfield
                        // is kept.
                        Location = new LocationStruct();
                        Location.Type = field.Reader.ReadInt32();

                        // Type selects which single four-byte value follows, if any. Types 2, 3,
                        // 7, 12 and 13 have that value read and discarded. A type with no branch
                        // here reads none. Example: Type 0 gives 4 + 4 + 4 + 4 = 16
                        // bytes, and Type 2 also gives 16.
                        if (Location.Type == 0)
                        {
                            Location.Reference = field.Reader.ReadUInt32();
                        }
                        else if (Location.Type == 1)
                        {
                            Location.Cell = field.Reader.ReadUInt32();
                        }
                        else if (Location.Type == 4)
                        {
                            Location.Objectid = field.Reader.ReadUInt32();
                        }
                        else if (Location.Type == 5)
                        {
                            Location.Objecttype = field.Reader.ReadInt32();
                        }
                        else if (Location.Type == 6)
                        {
                            Location.Keyword = field.Reader.ReadUInt32();
                        }
                        else if (Location.Type == 8)
                        {
                            Location.Refalias = field.Reader.ReadInt32();
                        }
                        else if (Location.Type == 9)
                        {
                            Location.Localias = field.Reader.ReadInt32();
                        }
                        else if (Location.Type == 10)
                        {
                            Location.Interruptdata = field.Reader.ReadUInt32();
                        }
                        else if (Location.Type == 11)
                        {
                            Location.Packdatatarget = field.Reader.ReadUInt32();
                        }
                        else if (Location.Type == 2 || Location.Type == 3 || Location.Type == 7 || Location.Type == 12 || Location.Type == 13)
                        {
                            field.Reader.ReadUInt32();
                        }
                        else if (Location.Type == 14)
                        {
                            Location.Refcollectionalias = field.Reader.ReadInt32();
                        }
                        // Radius and CollectionIndex follow the optional value for every Type. For
                        // example, Type 15 has no branch, so these two are read straight after
                        // Type, for 12 bytes in all.
                        Location.Radius = field.Reader.ReadSingle();
                        Location.CollectionIndex = field.Reader.ReadUInt32();
                        break;
                    case "CITC":
                        // The count is only stored. Conditions grows by one for each CTDA that
                        // TryParseOneCondition accepts, independently of this number.
                        Conditioncount = field.Reader.ReadUInt32();
                        break;
                    case "CTDA":
                        // A condition is added only when the helper returns true. After the call,
                        // field still refers to this CTDA subfield even if i has moved on.
                        if (TryParseOneCondition(fields, ref i, out var cond))
                            Conditions.Add(cond);
                        break;
                    default:
                        // A subfield with an unknown signature and zero length needs nothing read.
                        // One with content is reported and its bytes are consumed so that parsing
                        // stays aligned.
                        if (field.Length > 0)
                        {
                            // Passes both the subfield's signature and this record's Signature, so
                            // the report can tell which record type held the unknown subfield.
                            ESMImporter.ReportMissingField(field.Signature, Signature);
                            field.Reader.ReadBytes(field.Length);
                        }
                        break;
                }
                // Runs after every subfield, including skipped and unknown ones, once its branch
                // has finished reading.
                field.Check();
            }
        }


}
