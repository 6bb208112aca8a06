/*
 * Reads a navigation-index record by walking its fields in order. It keeps only the editor ID and
 * a 32-bit version, and steps past every other field.
 */
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;
using System;
using System.IO;
using System.Numerics;


namespace Server76.Logic.ESM.Signatures
{
    public class NAVI : TESForm
    {
        public uint Version { get; set; }
        public NAVI() { }

        public NAVI(string signature, BinaryReader reader, long baseOffset)
            : base(signature, reader, baseOffset) { }

        public override void Load()
        {
            foreach (var field in GetFields())
            {
                switch (field.Signature)
                {
                    case "NVMI":
                        field.Reader.Skip(); break;
                    case "NVPP":
                        field.Reader.Skip(); break;
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    case "NVER":
                        Version = field.Reader.ReadUInt32();
                        break;

                    // Unmatched signatures are reported to the importer and their full length is
                    // consumed, so the reader stays aligned for the next field.
                    default:
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                }

                field.Check();
            }
        }
    }
}
