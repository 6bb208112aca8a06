/*
 * Loads a footstep set. XCNT gives five 4-byte counts, and DATA gives a run of 4-byte form ids
 * read until the field ends. Load visits each subrecord from GetFields once, reports and skips any
 * other signature, and calls field.Check() after each one.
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
/// Footstepset
/// </summary>
public class FSTS : TESForm
{
    /// <summary>
    /// Count
    /// </summary>
    public CountStruct Count { get; set; }
    
    /// <summary>
    /// Footstepsets
    /// </summary>
    public List<uint> Footstepsets { get; set; }
    /// <summary>
    /// CountStruct
    /// </summary>
    /// <remarks>
    /// Size: 20
    /// </remarks>
    public class CountStruct
    {
        /// <summary>
        /// Entity key, which Load leaves unset. The 20 bytes are the five 4-byte counts, read in
        /// order from Walking through Swimming.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        public uint FormID { get; set; }
        /// <summary>
        /// Walking
        /// </summary>
         public uint Walking { get; set; }
        
        /// <summary>
        /// Running
        /// </summary>
         public uint Running { get; set; }
        
        /// <summary>
        /// Sprinting
        /// </summary>
         public uint Sprinting { get; set; }
        
        /// <summary>
        /// Sneaking
        /// </summary>
         public uint Sneaking { get; set; }
        
        /// <summary>
        /// Swimming
        /// </summary>
         public uint Swimming { get; set; }
    }
    /// <summary>
    /// Count and Footstepsets stay null until XCNT and DATA are read.
    /// </summary>
    public FSTS()
    {
    }

    public FSTS(string signature, BinaryReader reader, long baseOffset)
        : base(signature, reader, baseOffset)
    {
    }

        public override void Load()
        {
            foreach (var field in GetFields())
            {
                switch (field.Signature)
                {
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    // A new CountStruct replaces any earlier one. The initializer assigns its
                    // members in source order, so the five reads follow the byte layout.
                    case "XCNT":
                        Count = new CountStruct()
                        {
                            Walking = field.Reader.ReadUInt32(),
                            Running = field.Reader.ReadUInt32(),
                            Sprinting = field.Reader.ReadUInt32(),
                            Sneaking = field.Reader.ReadUInt32(),
                            Swimming = field.Reader.ReadUInt32()
                        };
                        break;
                    // Each DATA replaces the list and reads 4-byte ids up to the end position
                    // computed from Length. Example: a Length of 20 yields five ids, and a Length
                    // of 0 leaves an empty list.
                    case "DATA":
                        Footstepsets = new List<uint>();
                        var footstepsetsEnd = field.Reader.BaseStream.Position + field.Length;
                        while (field.Reader.BaseStream.Position < footstepsetsEnd)
                        {
                            Footstepsets.Add(field.Reader.ReadUInt32());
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
