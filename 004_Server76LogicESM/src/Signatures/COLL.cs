/*
 * Decodes one COLL record. Each field from GetFields is matched on its signature, read into the
 * matching property and then passed to Check. A plain foreach is enough because no case reads past
 * its own field, and unmatched signatures are reported and skipped by length.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.ESM.Signatures;

public class COLL : TESForm
{
    public string Description { get; set; }
    public uint Index { get; set; }
    public ColorStruct Debugcolor { get; set; }
    public uint Flags { get; set; }
    public string Name { get; set; }
    public uint Interactablescount { get; set; }
    /// <summary>
    /// Collideswith stays null when the record has no CNAM field.
    /// </summary>
    public List<uint> Collideswith { get; set; }


    public COLL() { }

    public COLL(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

    public override void Load()
    {
        foreach (FieldData field in GetFields())
        {
            switch (field.Signature)
            {
                case "EDID":
                    EditorId = field.Reader.ReadNullTerminatedString();
                    break;
                case "DESC":
                    Description = field.ReadDisplayString();
                    break;
                case "BNAM":
                    Index = field.Reader.ReadUInt32();
                    break;
                case "FNAM":
                    // The debug color is built by ReadColor into a ColorStruct.
                    Debugcolor = field.ReadColor();
                    break;
                case "GNAM":
                    Flags = field.Reader.ReadUInt32();
                    break;
                case "MNAM":
                    Name = field.Reader.ReadNullTerminatedString();
                    break;
                case "INTV":
                    Interactablescount = field.Reader.ReadUInt32();
                    break;
                case "CNAM":
                    // The list is recreated for each CNAM, so only the last CNAM field is kept.
                    Collideswith = new List<uint>();
                    // Entries are 4-byte IDs read until the precomputed end, so a 16-byte CNAM
                    // gives 4 entries.
                    long cnamEnd = field.Reader.BaseStream.Position + field.Length;
                    while (field.Reader.BaseStream.Position < cnamEnd)
                    {
                        Collideswith.Add(field.Reader.ReadUInt32());
                    }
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
