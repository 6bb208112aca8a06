/*
 * Reads a land texture record by iterating its subfields and storing a texture path, material and
 * ground cover form IDs, and a two-byte Havok block. Specular exponent, specular texture and glow
 * texture fields are skipped. Unknown signatures are reported and their bytes consumed, and Check
 * runs on each field at the end of its pass.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Land Texture
/// </summary>
public class LTEX : TESForm
{
    /// <summary>
    /// Structure representing Havok data.
    /// </summary>
    public class HavokdataStruct
    {
        /// <summary>
        /// Key marks FormID for DataAnnotations consumers; Load never assigns it, so it stays 0
        /// after parsing.
        /// </summary>
        [Key]
        public uint FormID { get; set; }

        /// <summary>
        /// Friction
        /// </summary>
        public byte Friction { get; set; }

        /// <summary>
        /// Restitution
        /// </summary>
        public byte Restitution { get; set; }
    }

    /// <summary>
    /// Texture File Name
    /// </summary>
    public string Texture { get; set; }

    /// <summary>
    /// Pointer to the Material Type formid. (MATT)
    /// </summary>
    public uint Materialtype { get; set; }

    /// <summary>
    /// Grass/Object types to spawn on this landscape texture
    /// </summary>
    public uint Groundcover { get; set; }

    /// <summary>
    /// Havok Data
    /// </summary>
    public HavokdataStruct Havokdata { get; set; }

    public LTEX()
    {
    }

    public LTEX(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }

    public override void Load()
    {
        // A plain foreach is enough here, since no case needs to move the position in the field
        // list.
        foreach (FieldData subSignature in GetFields())
        {
            switch (subSignature.Signature)
            {
                case "EDID":
                    EditorId = subSignature.Reader.ReadNullTerminatedString();
                    break;
                case "BNAM":
                    Texture = subSignature.Reader.ReadNullTerminatedString();
                    break;
                case "MNAM":
                    Materialtype = subSignature.Reader.ReadUInt32();
                    break;
                case "ONAM":
                    Groundcover = subSignature.Reader.ReadUInt32();
                    break;
                case "HNAM":
                    // HNAM is two bytes: Friction first, then Restitution; each HNAM replaces the
                    // previous struct.
                    Havokdata = new HavokdataStruct();
                    Havokdata.Friction = subSignature.Reader.ReadByte();
                    Havokdata.Restitution = subSignature.Reader.ReadByte();
                    break;
                // TNAM, SNAM and GNAM are consumed through Skip and not kept on the object.
                case "TNAM":
                    subSignature.Reader.Skip(); //Texture Specular Exponent
                    break;
                case "SNAM":
                    subSignature.Reader.Skip(); //Specular Texture
                    break;
                case "GNAM":
                    subSignature.Reader.Skip(); //Glow Texture
                    break;
                default:
                    // Unknown fields are reported with this record's signature, and their Length
                    // bytes are read off.
                    ESMImporter.ReportMissingField(subSignature.Signature, Signature);
                    subSignature.Reader.ReadBytes(subSignature.Length);
                    break;
            }

            subSignature.Check();
        }
    }
}
