/*
 * Reads a workshop-permission record. Load loops over the subrecords, storing the editor id,
 * display name and description, and from DATA it keeps the first UInt32 as the permission value.
 * Any other subrecord is reported to ESMImporter and its payload is read past.
 */
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;
using System.IO;

namespace Server76.Logic.ESM.Signatures
{
    public class WSPR : TESForm
    {
        public WSPR() { }
        public WSPR(string signature, BinaryReader reader, long baseOffset)
        : base(signature, reader, baseOffset)
        { }

        public string Name { get; set; }
        public string Description { get; set; }

        public uint Workshoppermissions { get; set; }

        public override void Load()
        {
            foreach (var field in GetFields())
            {
                switch (field.Signature) {
                    case "EDID": EditorId = field.Reader.ReadNullTerminatedString(); break;
                    case "FULL": Name = field.ReadDisplayString(); break;
                    case "DESC": Description = field.ReadDisplayString(); break;
                    case "DATA":
                        // DATA spans eight bytes here: the first four are kept, and the next four
                        // are read only to move past them.
                        Workshoppermissions = field.Reader.ReadUInt32();
                        field.Reader.ReadBytes(4); // No used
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
}
