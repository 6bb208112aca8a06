/*
 * Parses a record of an editor ID and four 32-bit values (playlist enabled global, cooldown,
 * priority and quest list), each chosen by its field signature. A repeated signature overwrites
 * the earlier value. Unknown fields are reported to ESMImporter and skipped by their declared
 * length, and f.Check() runs after every field.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures
{
    public class PEPF : TESForm
    {
        public PEPF() { }

        public PEPF(string signature, BinaryReader reader, long baseOffset)
            : base(signature, reader, baseOffset) { }

        public uint Playlistenabledglobal { get; set; }
        public uint Cooldown { get; set; }
        public uint Priority { get; set; }
        public uint Questlist { get; set; }

        public override void Load()
        {
            var fields = GetFields();
            foreach (var f in fields)
            {
                switch (f.Signature)
                {
                    case "EDID":
                        EditorId = f.Reader.ReadNullTerminatedString();
                        break;
                    case "EPEG":
                        Playlistenabledglobal = f.Reader.ReadUInt32();
                        break;
                    case "EPCD":
                        Cooldown = f.Reader.ReadUInt32();
                        break;
                    case "EPPR":
                        Priority = f.Reader.ReadUInt32();
                        break;
                    case "EPQA":
                        Questlist = f.Reader.ReadUInt32();
                        break;
                    default:
                        ESMImporter.ReportMissingField(f.Signature, Signature);
                        // Reading all f.Length bytes consumes the unknown field fully before Check
                        // runs.
                        f.Reader.ReadBytes(f.Length);
                        break;
                }
                f.Check();
            }
        }
    }
}
