/*
 * Decodes a location record: Load walks the subfields returned by GetFields and dispatches on each
 * four-character signature, either setting a property or appending entries to a list. Single-value
 * subfields such as PNAM or RNAM overwrite their property, so the last occurrence wins. List
 * subfields append once per occurrence, and several (ACSR, LCSR, ACEC, LCEC, RCEC, RCUN, PRPS)
 * pack repeated fixed-size entries that are read in a loop. Unrecognised signatures are reported
 * and their bytes skipped, and every subfield goes through Check once its case finishes.
 */
using System.ComponentModel.DataAnnotations;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Common;
using Server76.Logic.Services.ServiceClasses;
using System.Runtime.CompilerServices;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// LOCATION
/// Fallout 76 | FalloutNV Location
/// </summary>
public class LCTN : TESForm
{
    /// <summary>
    /// Byte position where the current RCUN payload ends, set just before its read loop; no other
    /// case uses it.
    /// </summary>
    private long endpos;

    public LCTN ()
    {
    }

    /// <summary>
    /// The body is empty: the base class receives the signature, reader and offset, and the
    /// subfields are decoded only when Load runs.
    /// </summary>
    public LCTN (string signature, BinaryReader reader, long baseOffset) : base (signature, reader, baseOffset)
    {
    }

    public string? Durl { get; set; }

    /// <summary>
    /// Filled by RCPR, one form ID per subfield, unlike the ACPR and LCPR lists that hold
    /// structured entries.
    /// </summary>
    public List<uint> Referencecellpersistentreferences { get; set; } = new();

    public string? Name { get; set; }

    public uint Parentlocation { get; set; }

    public uint Music { get; set; }

    public uint Unreportedcrimefaction { get; set; }

    public uint Worldlocationmarkerref { get; set; }

    public float Worldlocationradius { get; set; }

    public float Actorfademult { get; set; }

    /// <summary>
    /// Stays null unless a CNAM subfield is present.
    /// </summary>
    public ColorStruct? Color { get; set; }

    public List<ChilddefinitionStruct> Actorcellpersistentreferences { get; set; } = new();

    public List<ChilddefinitionStruct> Locationcellpersistentreferences { get; set; } = new();

    public List<ChilddefinitionStruct> Actorcellunique { get; set; } = new();

    public List<ChilddefinitionStruct> Locationcellunique { get; set; } = new();

    public List<uint> Referencecellunique { get; set; } = new();

    public List<ChilddefinitionStruct> Actorcellstaticreferences { get; set; } = new();

    public List<ChilddefinitionStruct> Locationcellstaticreferences { get; set; } = new();

    public List<ChilddefinitionStruct> Referencecellstaticreferences { get; set; } = new();

    public List<ChilddefinitionStruct> Actorcellencountercell { get; set; } = new();

    public List<ChilddefinitionStruct> Locationcellencountercell { get; set; } = new();

    public List<ChilddefinitionStruct> Referencecellencountercell { get; set; } = new();

    public List<uint> Actorcellmarkerreference { get; set; } = new();

    public List<uint> Locationcellmarkerreference { get; set; } = new();

    public List<ChilddefinitionStruct> Actorcellenablepoint { get; set; } = new();

    public List<ChilddefinitionStruct> Locationcellenablepoint { get; set; } = new();

    /// <summary>
    /// KSIZ and KWDA subfields both go to this one instance, so it builds up across both
    /// signatures.
    /// </summary>
    public KSIZ Keywordslist { get; set; } = new();

    public List<LctnPropertyStruct>? Properties { get; set; } = new();

    /// <summary>
    /// Starts as a non-null instance with zeroed fields, so a record without DATA still exposes
    /// one; each DATA subfield replaces it.
    /// </summary>
    public LocationdataStruct? Locationdata { get; set; } = new();

    public override void Load ()
    {
        foreach (var subfield in GetFields ()) {
            // Cases only read their payload; the shared Check call after the switch runs for every
            // branch, including the default and the early exit in LCEC.
            switch (subfield.Signature) {
                case "EDID":
                    {
                        EditorId = subfield.Reader.ReadNullTerminatedString ();
                        break;
                    }
                case "DURL":
                    {
                        Durl = subfield.Reader.ReadNullTerminatedString ();
                        break;
                    }
                case "ACPR":
                    {
                        // ACPR and LCPR entries are 12 bytes: two 32-bit form IDs, then the grid Y
                        // before the grid X as signed 16-bit values.
                        var svalue = new ChilddefinitionStruct ();
                        svalue.Actor = subfield.Reader.ReadUInt32 ();
                        svalue.Location = subfield.Reader.ReadUInt32 ();
                        svalue.Gridy = subfield.Reader.ReadInt16();
                        svalue.Gridx = subfield.Reader.ReadInt16();
                        Actorcellpersistentreferences.Add (svalue);
                        break;
                    }
                case "LCPR":
                    {
                        var svalue = new ChilddefinitionStruct ();
                        svalue.Actor = subfield.Reader.ReadUInt32 ();
                        svalue.Location = subfield.Reader.ReadUInt32 ();
                        svalue.Gridy = subfield.Reader.ReadInt16();
                        svalue.Gridx = subfield.Reader.ReadInt16();
                        Locationcellpersistentreferences.Add (svalue);
                        break;
                    }
                case "RCPR":
                    {
                        Referencecellpersistentreferences.Add (subfield.Reader.ReadUInt32 ());
                        break;
                    }
                case "ACUN":
                    {
                        // ACUN and LCUN entries are 12 bytes with no grid: actor, reference, then
                        // location.
                        var svalue = new ChilddefinitionStruct ();
                        svalue.Actor = subfield.Reader.ReadUInt32 ();
                        svalue.Reference = subfield.Reader.ReadUInt32 ();
                        svalue.Location = subfield.Reader.ReadUInt32 ();
                        Actorcellunique.Add (svalue);
                        break;
                    }
                case "LCUN":
                    {
                        var svalue = new ChilddefinitionStruct ();
                        svalue.Actor = subfield.Reader.ReadUInt32 ();
                        svalue.Reference = subfield.Reader.ReadUInt32 ();
                        svalue.Location = subfield.Reader.ReadUInt32 ();
                        Locationcellunique.Add (svalue);
                        break;
                    }
                case "RCUN":
                    {
                        // A fresh list is created here, so the values kept are those of the last
                        // RCUN subfield read.
                        Referencecellunique = new List<uint> ();
                        // For example, at position 100 with a 12-byte payload, endpos is 112 and
                        // the loop reads three form IDs.
                        endpos = subfield.Reader.BaseStream.Position + subfield.Length;
                        while (subfield.Reader.BaseStream.Position < endpos) {
                            Referencecellunique.Add (subfield.Reader.ReadUInt32 ());
                        }
                        break;
                    }
                case "ACSR":
                    {
                        // Reads 16-byte entries (three 32-bit values and two 16-bit grid values)
                        // until the reader reaches its stream's end, so a 48-byte payload yields
                        // three entries.
                        while (subfield.Reader.BaseStream.Position < subfield.Reader.BaseStream.Length) {
                            var svalue = new ChilddefinitionStruct ();
                            svalue.Locationreferencetype = subfield.Reader.ReadUInt32 ();
                            svalue.Marker = subfield.Reader.ReadUInt32 ();
                            svalue.Location = subfield.Reader.ReadUInt32 ();
                            svalue.Gridy = subfield.Reader.ReadInt16();
                            svalue.Gridx = subfield.Reader.ReadInt16();
                            Actorcellstaticreferences.Add (svalue);
                        }
                        break;
                    }
                case "LCSR":
                    {
                        // Same 16-byte layout as ACSR, written to the location list.
                        while (subfield.Reader.BaseStream.Position < subfield.Reader.BaseStream.Length) {
                            var svalue = new ChilddefinitionStruct ();
                            svalue.Locationreferencetype = subfield.Reader.ReadUInt32 ();
                            svalue.Marker = subfield.Reader.ReadUInt32 ();
                            svalue.Location = subfield.Reader.ReadUInt32 ();
                            svalue.Gridy = subfield.Reader.ReadInt16();
                            svalue.Gridx = subfield.Reader.ReadInt16();
                            Locationcellstaticreferences.Add (svalue);
                        }
                        break;
                    }
                case "ACEC":
                    {
                        // Each entry here is 8 bytes: a location form ID followed by grid Y and
                        // grid X, so 24 bytes give three entries.
                        while (subfield.Reader.BaseStream.Position < subfield.Reader.BaseStream.Length) {
                            var svalue = new ChilddefinitionStruct ();
                            svalue.Location = subfield.Reader.ReadUInt32 ();
                            svalue.Gridy = subfield.Reader.ReadInt16();
                            svalue.Gridx = subfield.Reader.ReadInt16();
                            Actorcellencountercell.Add (svalue);
                        }
                        break;
                    }
                case "LCEC":
                    {
                        // Fewer than 8 bytes cannot hold the location plus one grid pair, so
                        // nothing is read and the list is left unchanged; the break leaves the
                        // switch, not the loop.
                        if (subfield.Reader.BaseStream.Length - subfield.Reader.BaseStream.Position < 8) {
                            break; // Guard against undersized subrecord
                        }
                        // One location form ID leads the payload and is copied into every grid
                        // entry that follows.
                        var remotelocation = subfield.Reader.ReadUInt32 ();
                        // Continues while a whole 4-byte grid pair remains: a 12-byte payload
                        // gives the location and two entries, and 1 to 3 trailing bytes are left
                        // unread.
                        while ((subfield.Reader.BaseStream.Position + 4) <= subfield.Reader.BaseStream.Length) {
                            var svalue = new ChilddefinitionStruct ();
                            svalue.Location = remotelocation;
                            svalue.Gridy = subfield.Reader.ReadInt16();
                            svalue.Gridx = subfield.Reader.ReadInt16();
                            Locationcellencountercell.Add (svalue);
                        }
                        break;
                    }
                case "RCEC":
                    {
                        // Same 8-byte entry layout as ACEC.
                        while (subfield.Reader.BaseStream.Position < subfield.Reader.BaseStream.Length) {
                            var svalue = new ChilddefinitionStruct ();
                            svalue.Location = subfield.Reader.ReadUInt32 ();
                            svalue.Gridy = subfield.Reader.ReadInt16();
                            svalue.Gridx = subfield.Reader.ReadInt16();
                            Referencecellencountercell.Add (svalue);
                        }
                        break;
                    }
                case "ACID":
                    {
                        // ACID and LCID carry one form ID per subfield, so each occurrence adds
                        // one element.
                        Actorcellmarkerreference.Add (subfield.Reader.ReadUInt32 ());
                        break;
                    }
                case "LCID":
                    {
                        Locationcellmarkerreference.Add (subfield.Reader.ReadUInt32 ());
                        break;
                    }
                case "ACEP":
                    {
                        // ACEP and LCEP entries are 12 bytes: actor, reference, then grid Y and
                        // grid X; Location stays zero.
                        var svalue = new ChilddefinitionStruct ();
                        svalue.Actor = subfield.Reader.ReadUInt32 ();
                        svalue.Reference = subfield.Reader.ReadUInt32 ();
                        svalue.Gridy = subfield.Reader.ReadInt16();
                        svalue.Gridx = subfield.Reader.ReadInt16();
                        Actorcellenablepoint.Add (svalue);
                        break;
                    }
                case "LCEP":
                    {
                        var svalue = new ChilddefinitionStruct ();
                        svalue.Actor = subfield.Reader.ReadUInt32 ();
                        svalue.Reference = subfield.Reader.ReadUInt32 ();
                        svalue.Gridy = subfield.Reader.ReadInt16();
                        svalue.Gridx = subfield.Reader.ReadInt16();
                        Locationcellenablepoint.Add (svalue);
                        break;
                    }
                case "FULL":
                    {
                        // FULL goes through the subfield's display-string reader rather than the
                        // null-terminated read used for EDID and DURL.
                        Name = subfield.ReadDisplayString ();
                        break;
                    }
                case "KSIZ":
                case "KWDA":
                    {
                        // The signature is passed along so the keyword list can tell the count
                        // subfield from the data subfield.
                        Keywordslist.Load (subfield.Reader, subfield.Signature, this);
                        break;
                    }
                case "PRPS":
                    {
                        // Each property entry is 12 bytes: a 32-bit actor value ID, a 32-bit float
                        // and a 32-bit curve table ID, repeated until the stream ends.
                        while (subfield.Reader.BaseStream.Position < subfield.Reader.BaseStream.Length) {
                            var svalue = new LctnPropertyStruct ();
                            svalue.Actorvalue = subfield.Reader.ReadUInt32 ();
                            svalue.Value = subfield.Reader.ReadSingle ();
                            svalue.Curvetable = subfield.Reader.ReadUInt32 ();
                            Properties.Add (svalue);
                        }
                        break;
                    }
                case "DATA":
                    {
                        // DATA is read as 8 bytes: a 32-bit value followed by four single bytes.
                        Locationdata = new LocationdataStruct ();
                        Locationdata.Unknownint = subfield.Reader.ReadUInt32 ();
                        Locationdata.Unknownbyte = subfield.Reader.ReadByte ();
                        Locationdata.Minlocationlevel = subfield.Reader.ReadByte ();
                        // A single byte is read and widened into the int-typed Locationtype, so
                        // its range is 0 to 255.
                        Locationdata.Locationtype = subfield.Reader.ReadByte ();
                        Locationdata.Maxlocationlevel = subfield.Reader.ReadByte ();
                        break;
                    }
                case "PNAM":
                    {
                        // This and the following scalar cases overwrite their property, so a
                        // repeated signature keeps only its last value.
                        Parentlocation = subfield.Reader.ReadUInt32 ();
                        break;
                    }
                case "NAM1":
                    {
                        Music = subfield.Reader.ReadUInt32 ();
                        break;
                    }
                case "FMAM":
                    {
                        Unreportedcrimefaction = subfield.Reader.ReadUInt32 ();
                        break;
                    }
                case "MNAM":
                    {
                        Worldlocationmarkerref = subfield.Reader.ReadUInt32 ();
                        break;
                    }
                case "RNAM":
                    {
                        Worldlocationradius = subfield.Reader.ReadSingle ();
                        break;
                    }
                case "ANAM":
                    {
                        Actorfademult = subfield.Reader.ReadSingle ();
                        break;
                    }
                case "CNAM":
                    {
                        Color = subfield.ReadColor ();
                        break;
                    }
                default:
                    {
                        // Unknown subfields are reported together with the record's own signature,
                        // then skipped so reading stays aligned.
                        ESMImporter.ReportMissingField (subfield.Signature, Signature);
                        // Advancing by the declared length lets the next subfield start at the
                        // right offset even though its content is ignored.
                        subfield.Reader.ReadBytes (subfield.Length);
                        break;
                    }
            }
            // Runs after every subfield, whichever case handled it.
            subfield.Check ();
        }
    }

    /// <summary>
    /// One shape serves many subfield kinds; each case fills only the members its layout carries
    /// and leaves the rest at zero, for example ACEC sets only Location, Gridy and Gridx.
    /// </summary>
    public class ChilddefinitionStruct
    {
        /// <summary>
        /// Marked as the key through data annotations; Load never assigns it, so parsed entries
        /// keep zero here.
        /// </summary>
        [Key]
        public uint FormID { get; set; }

        public uint Actor { get; set; }

        public uint Location { get; set; }

        public short Gridy { get; set; }

        public short Gridx { get; set; }

        public uint Locationreferencetype { get; set; }

        public uint Marker { get; set; }

        public uint Reference { get; set; }
    }

    /// <summary>
    /// Holds one 12-byte PRPS entry; Load sets every member except FormID.
    /// </summary>
    public class LctnPropertyStruct
    {
        [Key]
        public uint FormID { get; set; }

        public uint Actorvalue { get; set; }

        public float Value { get; set; }

        public uint Curvetable { get; set; }
    }

    /// <summary>DATA</summary>
    public class LocationdataStruct
    {
        /// <summary>
        /// Load never sets this key, so it stays zero after parsing.
        /// </summary>
        [Key]
        public uint FormID { get; set; }

        public uint Unknownint { get; set; }

        public byte Unknownbyte { get; set; }

        public byte Minlocationlevel { get; set; }

        /// <summary>
        /// Declared as int although DATA stores it in one byte.
        /// </summary>
        public int Locationtype { get; set; }

        public byte Maxlocationlevel { get; set; }
    }
}
