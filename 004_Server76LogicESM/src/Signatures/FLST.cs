/*
 * Reads a form list. Load visits each subrecord from GetFields once and appends every LNAM form id
 * to Formids in record order, keeping duplicates. It also stores the editor id, the XALG flags and
 * the display name. Any other signature is reported to ESMImporter and skipped, and field.Check()
 * follows each subrecord.
 */
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Common;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Formlist
/// </summary>
public class FLST : TESForm
{
    /// <summary>
    /// Atxflags
    /// </summary>
    public ATXFLAG Atxflags { get; set; }
    
    /// <summary>
    /// Name
    /// </summary>
    public string Name { get; set; }
    
    /// <summary>
    /// Formids
    /// </summary>
    public List<uint> Formids { get; set; } = new List<uint>();
    public FLST()
    {
    }

    public FLST(string signature, BinaryReader reader, long baseOffset)
        : base(signature, reader, baseOffset)
    {
    }

        public override void Load()
        {
            // foreach is enough here, because no case needs to advance past other subrecords.
            foreach (var field in GetFields())
            {
                switch (field.Signature)
                {
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    case "XALG":
                        // Reads a fixed 8-byte value and casts it to ATXFLAG.
                        Atxflags = (ATXFLAG)field.Reader.ReadUInt64();
                        break;
                    case "FULL":
                        Name = field.ReadDisplayString();
                        break;
                    // One form id per LNAM subrecord; the list only grows, and an empty record
                    // leaves it empty.
                    case "LNAM":
                        Formids.Add(field.Reader.ReadUInt32());
                        break;
                    default:
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                }
                field.Check();
            }
        }


}
